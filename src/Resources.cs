namespace MelveVo.Plugin.Payments.OpayoPayment;

/// <summary>
/// Texts of the order notes written when a transaction result is applied to its order
/// </summary>
public static class Resources
{
    public const string TransactionArrivedOnCancelledOrderMask = "Opayo transaction arrived for a cancelled order, review it manually";
    public const string TransactionOrderMarkedProcessedMask = "Opayo transaction applied to the order";
    public const string TransactionArrivedAfterOrderPaidMask = "Opayo transaction arrived for an order that was already paid, review it manually";
    public const string TransactionNotProcessed = "Opayo transaction ";
    public const string TransactionStatusIndicatedNotSure = " was not applied to the order: its status is not final.";
}
