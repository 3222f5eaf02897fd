using System.Globalization;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Domain.Api;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services;

public partial class OpayoPaymentManager
{
    /// <summary>
    /// Sends a new transaction to Opayo and records its answer; a lost answer leaves the row Unknown for the reconciler.
    /// </summary>
    private async Task<OpayoProcessOutcome> ProcessTransactionAsync(OpayoCredentials credentials, OpayoTransactionRequest request, OpayoTransaction row)
    {
        try
        {
            return await ProcessResponseAsync(await _apiClient.CreateTransactionAsync(credentials, request), row, false);
        }
        catch (OpayoApiException exc)
        {
            row.StatusCode = exc.Code;
            row.StatusDetail = OpayoTextHelper.Cut(exc.ToShortText(), 500);
            row.Status = exc.IsTransport ? OpayoTransactionStatus.Unknown : OpayoTransactionStatus.Failed;
            row.NextCheckOnUtc = exc.IsTransport ? DateTime.UtcNow.AddMinutes(2) : null;
            await _transactionService.UpdateTransactionAsync(row);

            if (exc.IsTransport)
                return new OpayoProcessOutcome { Kind = OpayoOutcomeKind.Unknown, Row = row, CustomerMessage = await GetLocalizedAsync(OpayoTextHelper.ErrorNoAnswer) };

            return OpayoProcessOutcome.Failed(await GetErrorMessageAsync(OpayoTextHelper.MapError(exc.HttpStatus, exc.Code, exc.Property, null, exc.Description)), row);
        }
    }

    /// <summary>
    /// Stores a refund that Opayo has honoured, notes the order and gives the host the new payment status.
    /// </summary>
    private async Task ApplyRefundSettled(Order order, OpayoTransaction row, RefundPaymentResult result, decimal amount, bool partial, string date)
    {
        var amountMinor = OpayoMoney.ToMinorUnits(amount, row.Exponent);
        var settings = await LoadSettingsAsync(row.StoreId);
        await _transactionService.InsertRefundAsync(new OpayoRefund
        {
            OrderId = order.Id,
            PaymentRowId = row.Id,
            VendorTxCode = OpayoReference.ForRefund(settings.VendorTxCodePrefix, string.IsNullOrWhiteSpace(order.CustomOrderNumber) ? order.Id.ToString(CultureInfo.InvariantCulture) : order.CustomOrderNumber),
            RefundTransactionId = row.TransactionId,
            CurrencyCode = row.CurrencyCode,
            AmountMinor = amountMinor,
            Amount = amount,
            Status = OpayoRefundStatus.Refunded,
            CreatedOnUtc = ParseOpayoDate(date) ?? DateTime.UtcNow
        });

        row.RefundedAmountMinor += amountMinor;
        await _transactionService.UpdateTransactionAsync(row);
        result.NewPaymentStatus = row.RefundedAmountMinor >= row.ReleasedAmountMinor ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;

        await SaveOrderNoteAsync(order, $"Opayo refund {FormatAmount(amountMinor, row.Exponent, row.CurrencyCode)} for {row.VendorTxCode} ({row.TransactionId}).");
    }

    /// <summary>
    /// Reads a transaction back from Opayo and settles its order; true when Opayo answered.
    /// </summary>
    private async Task<(bool Resolved, OpayoProcessOutcome Outcome)> QueryThenConfirmAsync(OpayoTransaction row, Order order)
    {
        var (found, _) = await RefreshTransactionAsync(row, order);
        return (found, null);
    }

    /// <summary>
    /// Parses a date that Opayo returned, as UTC; null when absent or malformed.
    /// </summary>
    private static DateTime? ParseOpayoDate(string date)
    {
        return DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value) ? value : null;
    }
}
