namespace MelveVo.Plugin.Payments.OpayoPayment;

/// <summary>
/// Plugin defaults
/// </summary>
public static class PluginDefaults
{
    /// <summary>
    /// Prefix of the drop-in form's message resources
    /// </summary>
    public const string ResourcePrefix = "MelveVo.Plugin.Payments.OpayoPayment.DropIn.";
}
