namespace MelveVo.Plugin.Payments.OpayoPayment.Domain;

/// <summary>
/// How a payment is taken; sent to Opayo by name.
/// </summary>
public enum OpayoTransactionType
{
    /// <summary>Charged at once.</summary>
    Payment = 0,

    /// <summary>Authorised now, taken later from the order page.</summary>
    Deferred = 1
}

/// <summary>
/// The 3-D Secure rule for a transaction; sent to Opayo by name.
/// </summary>
public enum OpayoApply3DSecure
{
    UseMSPSetting,
    Force,
    Disable,
    ForceIgnoringRules
}

/// <summary>
/// The AVS/CVC check rule for a transaction; sent to Opayo by name.
/// </summary>
public enum OpayoApplyAvsCvcCheck
{
    UseMSPSetting,
    Force,
    Disable,
    ForceIgnoringRules
}

/// <summary>
/// What came of a payment attempt.
/// </summary>
public enum OpayoOutcomeKind
{
    Success,
    Challenge,
    Failed,
    Unknown
}
