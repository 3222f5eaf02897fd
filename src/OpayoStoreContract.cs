namespace MelveVo.Plugin.Payments.OpayoPayment;

/// <summary>
/// Defaults of the store's agreement with Opayo.
/// </summary>
public static class OpayoStoreContract
{
    /// <summary>
    /// The currencies accepted by default (comma separated ISO 4217 codes).
    /// </summary>
    public const string Currency = "GBP,EUR,USD";
}
