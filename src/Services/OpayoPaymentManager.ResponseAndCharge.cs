/*
 * Applies a provider transaction response to the stored row and computes the amount to charge.
 * ProcessResponseAsync copies status, card, 3D Secure, AVS/CVC and bank fields onto the row. It
 * then maps the provider status to a local status, a next check time and a Challenge, Success or
 * Failed outcome, saving the row once at the end. The fromQuery flag separates a status query,
 * which may only wait on or abandon a challenge, from a live response, which may start one.
 * BuildChargeAsync chooses between the primary and customer currency and returns the amount in
 * minor units with its exponent.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Domain.Api;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services
{
    public partial class OpayoPaymentManager : IOpayoPaymentManager
    {
        #region Methods

        public async Task<OpayoProcessOutcome> ProcessResponseAsync(
            OpayoTransactionResponse response,
            OpayoTransaction row,
            bool fromQuery)
        {
            DateTime now = DateTime.UtcNow;
            // A missing status becomes an empty string so the case-insensitive comparisons below
            // never see null.
            string status = (response.Status ?? "").Trim();
            row.OpayoStatus = status;
            row.StatusCode = response.StatusCode;
            row.StatusDetail = OpayoTextHelper.Cut(response.StatusDetail, 500);

            // The fields below are overwritten only when the response carries a value, so a later
            // query that omits card or check data keeps what earlier responses stored.
            if (!string.IsNullOrWhiteSpace(response.TransactionId))
                row.TransactionId = response.TransactionId.Trim();

            var card = response.PaymentMethod?.Card;
            if (card != null)
            {
                if (!string.IsNullOrWhiteSpace(card.CardType))
                    row.CardType = card.CardType;
                if (!string.IsNullOrWhiteSpace(card.LastFourDigits))
                    row.LastFourDigits = card.LastFourDigits;
                if (!string.IsNullOrWhiteSpace(card.ExpiryDate))
                    row.ExpiryDate = card.ExpiryDate;
            }

            if (!string.IsNullOrWhiteSpace(response.ThreeDSecure?.Status))
                row.ThreeDSecureStatus = response.ThreeDSecure.Status;
            if (!string.IsNullOrWhiteSpace(response.AvsCvcCheck?.Status))
                row.AvsCvcStatus = response.AvsCvcCheck.Status;
            if (!string.IsNullOrWhiteSpace(response.BankAuthorisationCode))
                row.BankAuthorisationCode = response.BankAuthorisationCode;
            // The numeric reference is stored as invariant-culture text, so it does not vary with
            // server locale.
            if (response.RetrievalReference.HasValue)
                row.RetrievalReference = response.RetrievalReference.Value.ToString(CultureInfo.InvariantCulture);

            OpayoProcessOutcome outcome;

            if (string.Equals(status, OpayoStatus.ThreeDAuth, StringComparison.OrdinalIgnoreCase))
            {
                // A query that still reports a challenge cannot issue a new one, so it either
                // abandons or waits.
                if (fromQuery)
                {
                    // The challenge is stale when it, or the row if no issue time was recorded, is
                    // older than ChallengeAbandonMinutes at this call.
                    if ((row.ChallengeIssuedOnUtc ?? row.CreatedOnUtc) < now.AddMinutes(-OpayoDefaults.ChallengeAbandonMinutes))
                    {
                        // Stale - abandon rather than poll forever.
                        row.Status = OpayoTransactionStatus.Abandoned;
                        ClearChallengeData(row);
                        row.NextCheckOnUtc = null;
                        var abandonMessage = await GetLocalizedAsync(LocalResourceKeys.StaleChallenge);
                        outcome = OpayoProcessOutcome.Failed(abandonMessage, row);
                    }
                    else
                    {
                        // A challenge that is not yet stale is looked at again in five minutes,
                        // and the status stays as it was.
                        row.NextCheckOnUtc = now.AddMinutes(5);
                        outcome = new OpayoProcessOutcome
                        {
                            Kind = OpayoOutcomeKind.Challenge,
                            Row = row
                        };
                    }
                }
                else if (IsLinkSafe(response.AcsUrl) && !string.IsNullOrWhiteSpace(response.CReq))
                {
                    // Issue challenge params.
                    row.Status = OpayoTransactionStatus.ChallengePending;
                    // A challenge starts only for a live response with a URL accepted by
                    // IsLinkSafe and a non-empty CReq. Both are trimmed, and the issue time starts
                    // the abandon clock that the reconciler reads.
                    row.AcsUrl = response.AcsUrl.Trim();
                    row.CReq = response.CReq.Trim();
                    row.ChallengeIssuedOnUtc = now;
                    row.NextCheckOnUtc = now.AddMinutes(5);

                    outcome = new OpayoProcessOutcome
                    {
                        Kind = OpayoOutcomeKind.Challenge,
                        Row = row
                    };
                }
                else
                {
                    // A challenge without usable URL or CReq cannot be shown to the customer, so
                    // the payment fails instead of waiting; the provider's detail is kept after a
                    // prefix, still within 500 characters.
                    row.Status = OpayoTransactionStatus.Failed;
                    row.StatusDetail = OpayoTextHelper.Cut("Challenge data missing. " + row.StatusDetail, 500);
                    ClearChallengeData(row);
                    row.NextCheckOnUtc = null;
                    await _logger.ErrorAsync($"{OpayoDefaults.PluginShortName}: challenge without ACSURL/CReq (VendorTxCode {row.VendorTxCode}); failed for safety.");
                    var challengeMessage = await GetLocalizedAsync(LocalResourceKeys.PaymentFailed);
                    outcome = OpayoProcessOutcome.Failed(challengeMessage, row);
                }
            }
            else if (string.Equals(status, OpayoStatus.Ok, StringComparison.OrdinalIgnoreCase))
            {
                // Deferred transactions are only authorised, while any other type is paid at once,
                // so its released amount is the full amount. The type is matched
                // case-insensitively against the enum name.
                bool isDeferred = string.Equals(row.TransactionType, OpayoTransactionType.Deferred.ToString(), StringComparison.OrdinalIgnoreCase);
                row.Status = isDeferred ? OpayoTransactionStatus.Authorized : OpayoTransactionStatus.Paid;
                if (!isDeferred)
                    row.ReleasedAmountMinor = row.AmountMinor;

                ClearChallengeData(row);
                // A success without an order id is checked again after OrphanPaymentMinutes so the
                // reconciler can link or flag it; with an order id, checks stop.
                row.NextCheckOnUtc = row.OrderId == 0 ? now.AddMinutes(OpayoDefaults.OrphanPaymentMinutes) : null;

                outcome = new OpayoProcessOutcome
                {
                    Kind = OpayoOutcomeKind.Success,
                    Row = row
                };
            }
            else
            {
                // Every other status ends the transaction: it is marked failed, its challenge data
                // is dropped and no further checks run, so only the message varies.
                row.Status = OpayoTransactionStatus.Failed;
                ClearChallengeData(row);
                row.NextCheckOnUtc = null;
                string message;

                if (string.Equals(status, OpayoStatus.Rejected, StringComparison.OrdinalIgnoreCase))
                {
                    message = await GetLocalizedAsync(LocalResourceKeys.Rejected);
                }
                else if (string.Equals(status, OpayoStatus.Malformed, StringComparison.OrdinalIgnoreCase))
                {
                    // Status code "4026" gets the stale-challenge message instead of the malformed
                    // one.
                    message = await GetLocalizedAsync(row.StatusCode == "4026" ? LocalResourceKeys.StaleChallenge : LocalResourceKeys.Malformed);
                }
                else
                {
                    // Unrecognised statuses pass HTTP status, code and detail through
                    // OpayoTextHelper.MapError to choose the message.
                    message = await GetErrorMessageAsync(OpayoTextHelper.MapError(response.HttpStatus, null, null, response.StatusCode, response.StatusDetail));
                }

                outcome = OpayoProcessOutcome.Failed(message, row);
            }

            // One save after all branches writes the row's fields and status together, and the
            // returned outcome refers to this same row object.
            await _transactionService.UpdateTransactionAsync(row);

            if (_showDebug)
                await InsertLogAsync($"{OpayoDefaults.PluginShortName}: result for {row.VendorTxCode} ({row.TransactionId}) fromQuery={fromQuery}: {status} {row.StatusCode} {row.StatusDetail} -> {row.Status} -> outcome {outcome.Kind}");

            return outcome;
        }

        #endregion

        #region Helpers

        private async Task<OpayoCharge> BuildChargeAsync(decimal amountPrimary, OpayoPaymentSettings settings, Currency customerCurrency, decimal rate, Currency primary)
        {
            // A missing primary currency throws rather than falling back.
            if (primary == null)
                throw new NopException("Primary store currency was not found.");

            Currency charge = primary;
            decimal amount = amountPrimary;

            // The customer's currency is used only when the setting is on, the currency exists,
            // the rate is positive and it is accepted; otherwise the primary amount is charged.
            if (settings.PayInCustomerCurrency && customerCurrency != null && rate > 0
                && OpayoCurrencyHelper.IsAccepted(customerCurrency.CurrencyCode, settings.AcceptedCurrencies))
            {
                // The same code as the primary currency means no conversion. Example: 10.00
                // primary at rate 1.17 becomes 11.70 in the customer currency.
                if (!string.Equals(customerCurrency.CurrencyCode?.Trim(), primary.CurrencyCode?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    charge = customerCurrency;
                    amount = amountPrimary * rate;
                }
            }

            // Rounding uses the charged currency, not the primary one, and applies only when the
            // cart setting rounds during calculation.
            if (_shoppingCartSettings.RoundPricesDuringCalculation)
                amount = await _priceCalculationService.RoundPriceAsync(amount, charge);

            string currencyCode = OpayoCurrencyHelper.Normalize(charge.CurrencyCode);
            int exponent = OpayoCurrencyHelper.GetExponent(currencyCode);
            // Minor units use the exponent of the normalised code, and Amount is rebuilt from
            // those minor units so the decimal kept matches the integer sent.
            long minor = OpayoCurrencyHelper.ToMinor(amount, exponent);

            return new OpayoCharge
            {
                AmountMinor = minor,
                CurrencyCode = currencyCode,
                Exponent = exponent,
                Amount = OpayoCurrencyHelper.FromMinor(minor, exponent)
            };
        }

        #endregion
    }
}
