/*
 * Holds the plugin's fixed names, its log prefix and the English texts of the messages for
 * capture, void, refund and the transaction list. The capture, void and refund code passes these
 * constant names through nameof to GetLocalizedAsync, so a member's name is its resource key.
 * Renaming a member changes the key it is looked up by.
 */
namespace MelveVo.Plugin.Payments.OpayoPayment;

/// <summary>
/// The plugin's system name, folder and log prefixes, and the English texts of the
/// capture, void and refund messages (read by name as resource keys).
/// </summary>
public static class PluginLog
{
    /// <summary>
    /// CanAcceptOrder compares this name, ignoring case, with the order's payment method system
    /// name, so orders paid by another method are refused.
    /// </summary>
    public const string SystemName = "Payments.Opayo";
    public const string Folder = "~/Plugins/Payments.Opayo";

    /// <summary>
    /// The order-note error log and the debug logs for capture, void and refund begin their lines
    /// with this prefix.
    /// </summary>
    public const string Prefix = "Opayo";
    public const string LogPrefix = "Opayo:";
    public const string Message = "Opayo";

    public static class CaptureMessages
    {
        /// <summary>
        /// Void and refund also report this text when they cannot enter the per-order lock.
        /// </summary>
        public const string ActionInProgress = "Another action is in progress for this order. Please try again shortly.";
        public const string NotDeferred = "Only an authorised deferred payment can be captured.";
        public const string NowAborted = "The authorisation was already released at Opayo; nothing was captured.";
        /// <summary>
        /// {0} is the row's VendorTxCode; the Failed texts take the short text of the Opayo
        /// exception instead.
        /// </summary>
        public const string CaptureUnknown = "The capture result is unknown (VendorTxCode {0}). Check it in MyOpayo before trying again.";
        public const string CaptureFailed = "Capture failed: {0}";
        public const string CapturedNote = "Opayo payment captured (VendorTxCode {0}).";
    }

    public static class VoidMessages
    {
        public const string VoidedNote = "Opayo authorisation released (VendorTxCode {0}).";
        public const string AlreadyCaptured = "The payment was already captured; refund it instead.";
        public const string NotAuthorised = "Only an authorised payment can be voided.";
        public const string VoidUnknown = "The void result is unknown (VendorTxCode {0}). Check it in MyOpayo before trying again.";
        public const string VoidFailed = "Void failed: {0}";
    }

    public static class RefundMessages
    {
        public const string NotCaptured = "The payment is only authorised; capture or void it instead.";
        public const string NothingCaptured = "There is no captured payment to refund.";
        /// <summary>
        /// {0} is the requested amount and {1} the order total, both formatted as "0.00".
        /// </summary>
        public const string InvalidAmount = "The refund amount {0} must be above zero and at most the order total {1}.";
        public const string RefundUnknown = "The refund result is unknown (VendorTxCode {0}). Check it in MyOpayo before trying again.";
        public const string RefundFailed = "Refund failed: {0}";
        public const string RefundedNote = "Opayo refund made (VendorTxCode {0}, amount {1}).";
    }

    public static class TransactionList
    {
        /// <summary>
        /// GetCardTextAsync shows this when Opayo reported last digits but no card type.
        /// </summary>
        public const string CardUnknown = "Card";
    }
}
