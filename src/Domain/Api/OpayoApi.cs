using MelveVo.Plugin.Payments.OpayoPayment.Helpers;

namespace MelveVo.Plugin.Payments.OpayoPayment.Domain.Api;

/// <summary>
/// Instruction types and error codes of the Opayo API.
/// </summary>
public static class OpayoApi
{
    /// <summary>Takes a deferred authorisation's money (with an amount).</summary>
    public const string InstructionPayment = "release";

    /// <summary>Frees a deferred authorisation.</summary>
    public const string InstructionRelease = "abort";

    /// <summary>Refunds a taken payment (with an amount).</summary>
    public const string InstructionRefund = "refund";

    /// <summary>The operation is not allowed in this state.</summary>
    public const string ErrorForbidden = "1018";

    public const string ErrorInvalidPayload = "1017";
}

/// <summary>
/// Transaction status texts of the Opayo API.
/// </summary>
public static class OpayoStatus
{
    public const string Ok = "Ok";
    public const string NotAuthed = "NotAuthed";
    public const string Rejected = "Rejected";
    public const string ThreeDAuth = "3DAuth";
    public const string Malformed = "Malformed";
    public const string Invalid = "Invalid";
    public const string Error = "Error";
}

/// <summary>
/// Money in Opayo's minor units.
/// </summary>
public static class OpayoMoney
{
    public static long ToMinorUnits(decimal amount, int exponent)
    {
        return OpayoCurrencyHelper.ToMinor(amount, exponent);
    }
}
