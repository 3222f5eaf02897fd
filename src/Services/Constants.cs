namespace MelveVo.Plugin.Payments.OpayoPayment.Services;

/// <summary>
/// Constants of the plugin.
/// </summary>
public static class Constants
{
    /// <summary>
    /// System names of the permissions that the admin order panel checks.
    /// </summary>
    public static class Permissions
    {
        public const string View = "Payments.Opayo.View";

        public const string Refund = "Payments.Opayo.Refund";
    }
}
