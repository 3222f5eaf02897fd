using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Domain.Api;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services
{
    /// <summary>
    /// Coordinates the Opayo card steps: verify credentials, capture, void and refund.
    /// </summary>
    public partial class OpayoPaymentManager : IOpayoPaymentManager
    {
        #region Connection test

        /// <summary>
        /// Confirms that the saved credentials reach Opayo by requesting a merchant
        /// session key. Nothing is charged.
        /// </summary>
        public virtual async Task<(bool success, string errorMessage)> TestConnectionAsync(OpayoCredentials credentials)
        {
            if (credentials == null || !credentials.IsComplete)
                return (false, await GetLocalizedAsync("TestIncomplete"));

            try
            {
                OpayoMerchantSessionKeyResponse response = await _apiClient.CreateMerchantSessionKeyAsync(credentials);
                return (true, string.Format(await GetLocalizedAsync("TestOk"), credentials.Mode, response.Expiry));
            }
            catch (OpayoApiException exc)
            {
                return (false, string.Format(await GetLocalizedAsync("TestFailed"), credentials.Mode, exc.ToShortText()));
            }
        }

        #endregion

        #region General

        /// <summary>
        /// Records a note against the order so that history is intact.
        /// </summary>
        public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false)
        {
            if (order == null || string.IsNullOrWhiteSpace(note))
                return;

            if (error)
                await _logger.ErrorAsync($"{PluginLog.Prefix} order #{order.Id}: {note}");

            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Builds the short, merchant-facing card line for an Opayo transaction: the
        /// card brand and its last four digits, for example "Visa 4242". Returns null
        /// when Opayo did not report either, so the caller can simply leave the column
        /// blank for transactions that never reached the card step.
        /// </summary>
        public virtual async Task<string> GetCardTextAsync(OpayoTransaction row)
        {
            if (row == null || (string.IsNullOrWhiteSpace(row.CardType) && string.IsNullOrWhiteSpace(row.LastFourDigits)))
                return null;

            string cardType = string.IsNullOrWhiteSpace(row.CardType) ? await GetLocalizedAsync(nameof(PluginLog.TransactionList.CardUnknown)) : row.CardType.Trim();
            if (string.IsNullOrWhiteSpace(row.LastFourDigits))
                return cardType;

            return string.Format(await GetLocalizedAsync("CardFormat"), cardType, row.LastFourDigits.Trim());
        }

        #endregion

        #region Capture / void / refund

        /// <summary>
        /// Charges the card now, for a transaction that was stored without authorising
        /// it. <see cref="OpayoTransactionType.Deferred"/> leaves the payment to be
        /// taken later from the order page, which is the case this handles.
        /// </summary>
        public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            CapturePaymentResult result = new CapturePaymentResult();
            Order order = capturePaymentRequest.Order;

            try
            {
                using (OpayoOrderLock.Handle orderLock = await OpayoOrderLock.LockAsync(order.OrderGuid, 30000))
                {
                    if (!orderLock.Entered)
                    {
                        result.AddError(await GetLocalizedAsync(nameof(PluginLog.CaptureMessages.ActionInProgress)));
                        return result;
                    }

                    (OpayoPaymentContext context, string error) = await GetOrderTransactionCredentialsAsync(order);
                    if (context == null)
                    {
                        result.AddError(error);
                        return result;
                    }

                    OpayoTransaction row = context.Transaction;
                    if (row.Status != OpayoTransactionStatus.Authorized ||
                        !row.TransactionType.Equals(OpayoTransactionType.Deferred.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        result.AddError(await GetLocalizedAsync(nameof(PluginLog.CaptureMessages.NotDeferred)));
                        return result;
                    }

                    try
                    {
                        //PAYMENT sends the full authorised amount.
                        OpayoInstructionResponse response = await _apiClient.CreateInstructionAsync(context.Credentials, row.TransactionId, OpayoApi.InstructionPayment, row.AmountMinor);
                        await CompleteCaptureAsync(result, row, order, response?.Date);
                    }
                    catch (OpayoApiException exc) when (exc.IsTransport || exc.HttpStatus == 403 && exc.Code == OpayoApi.ErrorForbidden)
                    {
                        //The link can drop, or the instruction can be answered with a 403
                        //while Opayo goes on to do the thing it was asked to do. Probe Opayo
                        //instead of asking it to act a second time.
                        OpayoTransactionResponse actual = await TryGetActualAsync(context);
                        if (HasInstruction(actual, OpayoApi.InstructionPayment))
                        {
                            await CompleteCaptureAsync(result, row, order, GetInstructionDate(actual, OpayoApi.InstructionPayment));
                            return result;
                        }

                        if (HasInstruction(actual, OpayoApi.InstructionRelease))
                        {
                            result.AddError(await GetLocalizedAsync(nameof(PluginLog.CaptureMessages.NowAborted)));
                            return result;
                        }

                        result.AddError(exc.IsTransport && actual == null
                            ? string.Format(await GetLocalizedAsync(nameof(PluginLog.CaptureMessages.CaptureUnknown)), row.VendorTxCode)
                            : string.Format(await GetLocalizedAsync(nameof(PluginLog.CaptureMessages.CaptureFailed)), exc.ToShortText()));
                    }
                    catch (OpayoApiException exc)
                    {
                        result.AddError(string.Format(await GetLocalizedAsync(nameof(PluginLog.CaptureMessages.CaptureFailed)), exc.ToShortText()));
                    }
                }
            }
            catch (Exception exc)
            {
                if (_showDebug)
                    await InsertLogAsync($"{PluginLog.Prefix} capture #{order.Id}: {exc}");
                result.AddError(exc.InnerException?.Message ?? exc.Message);
            }

            return result;
        }

        /// <summary>
        /// Stores a capture that Opayo has honoured, ending any awaiting-completion
        /// state and noting the order.
        /// </summary>
        private async Task ApplyCaptureSettled(Order order, OpayoTransaction row, CapturePaymentResult result, string date)
        {
            row.Status = OpayoTransactionStatus.Paid;
            row.SettledOnUtc = ParseOpayoDate(date) ?? DateTime.UtcNow;
            row.ErrorMessage = null;

            ClearChallengeData(row);
            await _transactionService.UpdateTransactionAsync(row);
            result.NewPaymentStatus = PaymentStatus.Paid;
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = string.Format(await GetLocalizedAsync(nameof(PluginLog.CaptureMessages.CapturedNote)), row.VendorTxCode),
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Stores a release that Opayo has honoured and notes the order.
        /// </summary>
        private async Task ApplyVoidSettled(Order order, OpayoTransaction row, VoidPaymentResult result)
        {
            row.Status = OpayoTransactionStatus.Voided;
            row.VoidedOnUtc = DateTime.UtcNow;
            row.ErrorMessage = null;

            ClearChallengeData(row);
            await _transactionService.UpdateTransactionAsync(row);
            result.NewPaymentStatus = PaymentStatus.Voided;
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = string.Format(await GetLocalizedAsync(nameof(PluginLog.VoidMessages.VoidedNote)), row.VendorTxCode),
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Releases the authorisation so the held funds are freed on the cardholder's
        /// account. Nothing is charged.
        /// </summary>
        public virtual async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            VoidPaymentResult result = new VoidPaymentResult();
            Order order = voidPaymentRequest.Order;

            try
            {
                using (OpayoOrderLock.Handle orderLock = await OpayoOrderLock.LockAsync(order.OrderGuid, 30000))
                {
                    if (!orderLock.Entered)
                    {
                        result.AddError(await GetLocalizedAsync(nameof(PluginLog.CaptureMessages.ActionInProgress)));
                        return result;
                    }

                    (OpayoPaymentContext context, string error) = await GetOrderTransactionCredentialsAsync(order);
                    if (context == null)
                    {
                        result.AddError(error);
                        return result;
                    }

                    OpayoTransaction row = context.Transaction;
                    if (row.Status != OpayoTransactionStatus.Authorized)
                    {
                        result.AddError(await GetLocalizedAsync(row.Status == OpayoTransactionStatus.Paid
                            ? nameof(PluginLog.VoidMessages.AlreadyCaptured)
                            : nameof(PluginLog.VoidMessages.NotAuthorised)));
                        return result;
                    }

                    try
                    {
                        await _apiClient.CreateInstructionAsync(context.Credentials, row.TransactionId, OpayoApi.InstructionRelease);
                        await AbortTransactionAsync(result, row, order);
                    }
                    catch (OpayoApiException exc) when (exc.IsTransport || exc.HttpStatus == 403 && exc.Code == OpayoApi.ErrorInvalidPayload)
                    {
                        //Opayo may have acted asynchronously: 403 InvalidPayload on a ReleaseAuth
                        //it has already performed. Confirm the reality before reporting, and do
                        //not ask it to release the same authorisation a second time.
                        OpayoTransactionResponse actual = await TryGetActualAsync(context);
                        if (HasInstruction(actual, OpayoApi.InstructionRelease))
                        {
                            await AbortTransactionAsync(result, row, order);
                            return result;
                        }

                        if (HasInstruction(actual, OpayoApi.InstructionPayment))
                        {
                            result.AddError(await GetLocalizedAsync(nameof(PluginLog.VoidMessages.AlreadyCaptured)));
                            return result;
                        }

                        result.AddError(exc.IsTransport && actual == null
                            ? string.Format(await GetLocalizedAsync(nameof(PluginLog.VoidMessages.VoidUnknown)), row.VendorTxCode)
                            : string.Format(await GetLocalizedAsync(nameof(PluginLog.VoidMessages.VoidFailed)), exc.ToShortText()));
                    }
                    catch (OpayoApiException exc)
                    {
                        result.AddError(string.Format(await GetLocalizedAsync(nameof(PluginLog.VoidMessages.VoidFailed)), exc.ToShortText()));
                    }
                }
            }
            catch (Exception exc)
            {
                if (_showDebug)
                    await InsertLogAsync($"{PluginLog.Prefix} void #{order.Id}: {exc}");
                result.AddError(exc.InnerException?.Message ?? exc.Message);
            }

            return result;
        }

        /// <summary>
        /// Refunds all or part of a settled payment. Opayo refunds the card what was
        /// captured, so there is nothing to void first; partial refunds and refunds of
        /// a full captured amount can both be made.
        /// </summary>
        public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            RefundPaymentResult result = new RefundPaymentResult();
            Order order = refundPaymentRequest.Order;
            bool partial = refundPaymentRequest.IsPartialRefund;

            try
            {
                using (OpayoOrderLock.Handle orderLock = await OpayoOrderLock.LockAsync(order.OrderGuid))
                {
                    if (!orderLock.Entered)
                    {
                        result.AddError(await GetLocalizedAsync(nameof(PluginLog.CaptureMessages.ActionInProgress)));
                        return result;
                    }

                    (OpayoPaymentContext context, string error) = await GetOrderTransactionCredentialsAsync(order);
                    if (context == null)
                    {
                        result.AddError(error);
                        return result;
                    }

                    OpayoTransaction row = context.Transaction;
                    if (row.Status != OpayoTransactionStatus.Paid)
                    {
                        result.AddError(await GetLocalizedAsync(row.Status == OpayoTransactionStatus.Authorized
                            ? nameof(PluginLog.RefundMessages.NotCaptured)
                            : nameof(PluginLog.RefundMessages.NothingCaptured)));
                        return result;
                    }

                    decimal amount = refundPaymentRequest.AmountToRefund;
                    if (amount <= 0m || amount > order.OrderTotal)
                    {
                        result.AddError(string.Format(await GetLocalizedAsync(nameof(PluginLog.RefundMessages.InvalidAmount)),
                            amount.ToString("0.00"), order.OrderTotal.ToString("0.00")));
                        return result;
                    }

                    //the host asks in the primary store currency; Opayo refunds in the currency of the charge
                    if (string.Equals(row.CurrencyCode, order.CustomerCurrencyCode?.Trim(), StringComparison.OrdinalIgnoreCase))
                        amount *= order.CurrencyRate;

                    try
                    {
                        OpayoInstructionResponse response = await _apiClient.CreateInstructionAsync(context.Credentials, row.TransactionId, OpayoApi.InstructionRefund, OpayoMoney.ToMinorUnits(amount, row.Exponent));
                        await ApplyRefundSettled(order, row, result, amount, partial, response?.Date);
                    }
                    catch (OpayoApiException exc) when (exc.IsTransport || exc.HttpStatus == 403 && exc.Code == OpayoApi.ErrorForbidden)
                    {
                        //A dropped link or an instruction that acts asynchronously can land
                        //here while Opayo has in fact made the refund, so confirm the
                        //reality before reporting.
                        OpayoTransactionResponse actual = await TryGetActualAsync(context);
                        if (HasInstruction(actual, OpayoApi.InstructionRefund))
                        {
                            await ApplyRefundSettled(order, row, result, amount, partial, GetInstructionDate(actual, OpayoApi.InstructionRefund));
                            return result;
                        }

                        result.AddError(exc.IsTransport && actual == null
                            ? string.Format(await GetLocalizedAsync(nameof(PluginLog.RefundMessages.RefundUnknown)), row.VendorTxCode)
                            : string.Format(await GetLocalizedAsync(nameof(PluginLog.RefundMessages.RefundFailed)), exc.ToShortText()));
                    }
                    catch (OpayoApiException exc)
                    {
                        result.AddError(string.Format(await GetLocalizedAsync(nameof(PluginLog.RefundMessages.RefundFailed)), exc.ToShortText()));
                    }
                }
            }
            catch (Exception exc)
            {
                if (_showDebug)
                    await InsertLogAsync($"{PluginLog.Prefix} refund #{order.Id}: {exc}");
                result.AddError(exc.InnerException?.Message ?? exc.Message);
            }

            return result;
        }

        /// <summary>
        /// True when the transaction state, read back from Opayo, contains an
        /// instruction of the given type. That is how a call that timed out while Opayo
        /// did in fact act is recognised.
        /// </summary>
        private static bool HasInstruction(OpayoTransactionResponse response, string instructionType)
        {
            return response?.Instructions != null &&
                response.Instructions.Any(i => string.Equals(i.InstructionType, instructionType, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The moment Opayo completed the named instruction, read back from the
        /// transaction state when a call that timed out turns out to have succeeded.
        /// </summary>
        private static string GetInstructionDate(OpayoTransactionResponse response, string instructionType)
        {
            return response?.Instructions?.FirstOrDefault(i => string.Equals(i.InstructionType, instructionType, StringComparison.OrdinalIgnoreCase))?.Date;
        }

        /// <summary>
        /// Reads a transaction back from Opayo to establish the truth after its own
        /// instruction had no visible result. Null when the probe also fails.
        /// </summary>
        private async Task<OpayoTransactionResponse> TryGetActualAsync(OpayoPaymentContext context)
        {
            try
            {
                return await _apiClient.GetTransactionAsync(context.Credentials, context.Transaction.TransactionId);
            }
            catch (OpayoApiException)
            {
                return null;
            }
        }

        /// <summary>
        /// Every refund recorded against an order, oldest first.
        /// </summary>
        public virtual async Task<IList<OpayoRefund>> GetOrderRefundsAsync(Order order)
        {
            if (order == null)
                return new List<OpayoRefund>();

            return await _transactionService.GetRefundsByOrderIdAsync(order.Id);
        }

        #endregion

        #region Orders

        /// <summary>
        /// True when the transaction holds the cardholder's money: authorised or paid.
        /// </summary>
        private static bool IsAuthorisedOrPaid(OpayoTransaction row)
        {
            return
                row.Status == OpayoTransactionStatus.Paid ||
                row.Status == OpayoTransactionStatus.Authorized;
        }

        /// <summary>
        /// True while the transaction waits on a 3-D Secure challenge, on its
        /// completion, or on a result that was never read.
        /// </summary>
        private static bool IsAwaitingCompletion(OpayoTransaction row)
        {
            return
                row.Status == OpayoTransactionStatus.ChallengePending ||
                row.Status == OpayoTransactionStatus.Completing ||
                row.Status == OpayoTransactionStatus.Unknown;
        }

        /// <summary>
        /// Clears the 3-D Secure challenge data once its result has been recorded.
        /// </summary>
        private static void ClearChallengeData(OpayoTransaction row)
        {
            row.AcsUrl = null;
            row.CReq = null;
        }

        /// <summary>
        /// True only for an absolute HTTPS address.
        /// </summary>
        private static bool IsLinkSafe(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// True for an order that may take a card: still open, not deleted, not yet
        /// paid, and paid with this plugin. Orders can be cancelled, paid or refunded
        /// from the admin.
        /// </summary>
        private static bool CanAcceptOrder(Order order)
        {
            return
                order != null &&
                !order.Deleted &&
                order.OrderStatus != OrderStatus.Cancelled &&
                order.PaymentStatus == PaymentStatus.Pending &&
                string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads a stored transaction's order, or null once the order has been paid,
        /// cancelled or deleted, when attaching the charge to it would misrepresent it.
        /// </summary>
        private async Task<Order> GetPayableOrderAsync(OpayoTransaction row)
        {
            Order order = await _orderService.GetOrderByIdAsync(row.OrderId);
            return CanAcceptOrder(order) ? order : null;
        }

        /// <summary>
        /// True when a record may still be completed: awaiting a result and with no
        /// notification received for it yet.
        /// </summary>
        private async Task<bool> IsCompletableAsync(OpayoTransaction row)
        {
            return
                IsAwaitingCompletion(row) &&
                await _transactionService.GetNotificationCountAsync(row.Id) == 0;
        }

        /// <summary>
        /// Builds a new transaction record for a charge, before it is sent to Opayo.
        /// </summary>
        private OpayoTransaction CreateTransaction(OpayoPaymentSettings settings, OpayoCredentials credentials, OpayoCharge charge, OpayoCardData cardData)
        {
            DateTime now = DateTime.UtcNow;

            return new OpayoTransaction
            {
                Token = OpayoReference.BuildToken(),
                CardIdentifier = cardData.CardIdentifier,
                TransactionType = settings.TransactionType.ToString(),
                IsTest = credentials.IsTest,
                VendorName = credentials.VendorName,
                AmountMinor = charge.AmountMinor,
                CurrencyCode = charge.CurrencyCode,
                Exponent = charge.Exponent,
                Status = OpayoTransactionStatus.New,
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            };
        }

        #endregion
    }
}
