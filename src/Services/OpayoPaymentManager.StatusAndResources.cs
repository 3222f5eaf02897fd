/*
 * Queries the provider for a stored transaction's current state, records card details on an order,
 * resolves localised strings and inserts transaction rows while tolerating a duplicate insert.
 * RefreshTransactionAsync fetches the transaction with credentials for the row's store and mode.
 * It then runs ProcessResponseAsync as a query and ProcessTransactionAsync with the given order,
 * in that order, so order handling works on the updated row.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Domain.Api;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services
{
    public partial class OpayoPaymentManager : IOpayoPaymentManager
    {
        // -------------------------------------------------------------
        //                     Transaction status
        // -------------------------------------------------------------

        private async Task<(bool Success, string Error)> RefreshTransactionAsync(OpayoTransaction row, Order order)
        {
            var settings = await LoadSettingsAsync(row.StoreId);
            var credentials = GetCredentials(settings, row.IsTest);

            OpayoTransactionResponse response;
            try
            {
                // Only OpayoApiException is caught, so other exceptions reach the caller.
                response = await _apiClient.GetTransactionAsync(credentials, row.TransactionId);
            }
            catch (OpayoApiException ex)
            {
                if (_showDebug)
                    await InsertLogAsync(string.Concat(global::a.bnc("", 61755), row.VendorTxCode, global::a.bnc("", 59529), ex.ToShortText()));

                // API errors return their short text as the error, while a null response below
                // returns failure with no error text.
                return (false, ex.ToShortText());
            }

            if (response == null)
                return (false, null);

            // Passing true as fromQuery means a still-open challenge is only waited on or
            // abandoned, never reissued.
            await ProcessResponseAsync(response, row, true);
            await ProcessTransactionAsync(row, order);

            return (true, null);
        }

        private async Task SaveCardCustomValueAsync(OpayoTransaction row, Order order)
        {
            // Nothing is written when there is no card text.
            var cardText = await GetCardTextAsync(row);
            if (string.IsNullOrWhiteSpace(cardText))
                return;

            var customValues = new CustomValues();
            // Existing custom values are loaded and the entry with the same name removed before
            // adding, so repeated calls replace it rather than duplicate it. Only CustomValuesXml
            // changes, so saving the order is left to the caller.
            customValues.FillByXml(order.CustomValuesXml, false);

            // The entry name comes from a plugin resource, with a fallback when that resource is
            // empty.
            var name = await GetPluginResourceAsync(global::a.bnc("", 63410));
            if (string.IsNullOrWhiteSpace(name))
                name = global::a.bnc("", 61954);

            customValues.Remove(name);
            customValues.Add(new CustomValue(name, cardText, (CustomValueDisplayLocation)2, true, null));
            order.CustomValuesXml = customValues.SerializeToXml();
        }

        // -------------------------------------------------------------
        //                         Resources
        // -------------------------------------------------------------

        private async Task<string> GetPluginResourceAsync(string key)
        {
            // The key is looked up after prefixing it with the a.bnc value, unlike
            // GetLocalizedAsync, which uses the key unchanged.
            return await _localizationService.GetResourceAsync(global::a.bnc("", 62821) + key);
        }

        private async Task<string> L(string key)
        {
            return await _localizationService.GetResourceAsync(global::a.bnc("", 58311) + key);
        }

        private async Task<string> GetLocalizedAsync(string resourceKey)
        {
            return await _localizationService.GetResourceAsync(resourceKey);
        }

        // -------------------------------------------------------------
        //                         Persistence
        // -------------------------------------------------------------

        private async Task<bool> TryInsertTransactionAsync(OpayoTransaction row)
        {
            try
            {
                await _transactionService.InsertTransactionAsync(row);
                return true;
            }
            catch (Exception)
            {
                // Any insert failure counts as a duplicate, returning false, when a row with the
                // same card identifier already exists; otherwise the original exception is
                // rethrown.
                if (await _transactionService.GetTransactionByCardIdentifierAsync(row.CardIdentifier) != null)
                    return false;

                throw;
            }
        }
    }
}
