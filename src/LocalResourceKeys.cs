namespace MelveVo.Plugin.Payments.OpayoPayment;

/// <summary>
/// Resource keys of the customer messages for a failed payment result
/// </summary>
public static class LocalResourceKeys
{
    public const string StaleChallenge = "MelveVo.Plugin.Payments.OpayoPayment.Result.StaleChallenge";
    public const string PaymentFailed = "MelveVo.Plugin.Payments.OpayoPayment.Result.PaymentFailed";
    public const string Rejected = "MelveVo.Plugin.Payments.OpayoPayment.Result.Rejected";
    public const string Malformed = "MelveVo.Plugin.Payments.OpayoPayment.Result.Malformed";
}
