/*
 * Builds Opayo transaction requests and looks up the records that payment handling depends on.
 * CreateTransactionRequestAsync turns a nop address, customer, stored card identifier and
 * transaction row into a request with billing data and browser details for 3D Secure. It prefers
 * address fields and falls back to the customer's. The lookup helpers find an order's authorised
 * or paid transaction with matching credentials, resolve an order from a transaction by id or
 * GUID, and supply the primary currency, store names and messages for repeated payment attempts.
 */
using System.Security.Cryptography;
using System.Collections.Concurrent;

using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Domain.Api;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;

using LinqToDB;

using Microsoft.AspNetCore.Http;

using Newtonsoft.Json;

using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services
{
	/// <summary>
	/// Coordinates settings, Opayo transaction records and order lookups.
	/// </summary>
	public partial class OpayoPaymentManager : IOpayoPaymentManager
	{
		/// <summary>
		/// Creates an authenticated transaction request for a stored 3D Secure V2 card identifier.
		/// </summary>
		private async Task<OpayoTransactionRequest> CreateTransactionRequestAsync(Nop.Core.Domain.Common.Address address, Nop.Core.Domain.Customers.Customer customer, OpayoCardData card, OpayoTransaction row, string description, OpayoPaymentSettings settings)
		{
			// The country is looked up only when there is an address; a null address leaves
			// country and state empty in the billing block.
			var country = address != null ? await _countryService.GetCountryByAddressAsync(address) : null;
			var countryCode = country?.TwoLetterIsoCode?.Trim().ToUpperInvariant();
			string stateCode = null;
			// State is sent only for US addresses and only as a two-letter abbreviation; anything
			// else leaves it null. The address is non-null here because a country code requires
			// one.
			if (countryCode == "US")
			{
				var state = await _stateProvinceService.GetStateProvinceByAddressAsync(address);
				var stateAbbreviation = state?.Abbreviation?.Trim().ToUpperInvariant();
				if (!string.IsNullOrWhiteSpace(stateAbbreviation) && stateAbbreviation.Length == 2)
					stateCode = stateAbbreviation;
			}

			// Names prefer the billing address and fall back to the customer record. Empty results
			// become an empty string, unlike the email below, which may stay null.
			var firstName = OpayoTextHelper.Clean(
				!string.IsNullOrWhiteSpace(address?.FirstName) ? address.FirstName : customer?.FirstName,
				OpayoDefaults.NameMaxLength) ?? "";

			var lastName = OpayoTextHelper.Clean(
				!string.IsNullOrWhiteSpace(address?.LastName) ? address.LastName : customer?.LastName,
				OpayoDefaults.NameMaxLength) ?? "";

			var email = OpayoTextHelper.Clean(
				!string.IsNullOrWhiteSpace(address?.Email) ? address.Email : customer?.Email,
				OpayoDefaults.EmailMaxLength);

			var phone = OpayoTextHelper.Phone(
				!string.IsNullOrWhiteSpace(address?.PhoneNumber) ? address.PhoneNumber : customer?.Phone);

			// Browser screen, language, time zone and Java values come from the JSON stored with
			// the card, not from the server request.
			var browserData = OpayoBrowserDataHelper.Parse(card.BrowserDataJson, GetRequestHeader("Payment.MelveVo.OpayoPayment.ThreeDSecureBrowserMissing"));
			// 39 characters is the longest textual IPv6 address, and an empty result is sent as
			// OpayoDefaults.DefaultBrowserIpAddress.
			var ipAddress = OpayoTextHelper.Cut(_webHelper.GetCurrentIpAddress()?.Trim(), 39);

			var billingAddress = new OpayoBillingAddress
			{
				Address1 = OpayoTextHelper.Clean(address?.Address1, OpayoDefaults.AddressMaxLength),
				Address2 = OpayoTextHelper.Clean(address?.Address2, OpayoDefaults.AddressMaxLength),
				City = OpayoTextHelper.Clean(address?.City, OpayoDefaults.CityMaxLength),
				PostalCode = OpayoTextHelper.PostalCode(address?.ZipPostalCode),
				Country = countryCode,
				State = stateCode
			};

			// Amount, currency, type and vendor code come from the stored row, with Amount in
			// minor units. A description that cleans to null is sent as "Order", and header values
			// are capped at 2048 characters with OpayoDefaults fallbacks when missing.
			return new OpayoTransactionRequest
			{
				TransactionType = row.TransactionType,
				PaymentMethod = new OpayoRequestPaymentMethod
				{
					Card = new OpayoRequestCard
					{
						MerchantSessionKey = card.MerchantSessionKey,
						CardIdentifier = card.CardIdentifier
					}
				},
				VendorTxCode = row.VendorTxCode,
				Amount = row.AmountMinor,
				Currency = row.CurrencyCode,
				Description = OpayoTextHelper.Clean(description, OpayoDefaults.DescriptionMaxLength) ?? "Order",
				Apply3DSecure = settings.Apply3DSecure.ToString(),
				ApplyAvsCvcCheck = settings.ApplyAvsCvcCheck.ToString(),
				EntryMethod = OpayoDefaults.EcommerceEntryMethod,
				CustomerFirstName = firstName,
				CustomerLastName = lastName,
				CustomerEmail = email,
				CustomerPhone = phone,
				BillingAddress = billingAddress,
				StrongCustomerAuthentication = new OpayoStrongCustomerAuthentication
				{
					NotificationUrl = BuildNotificationUrl(row),
					BrowserIp = string.IsNullOrEmpty(ipAddress) ? OpayoDefaults.DefaultBrowserIpAddress : ipAddress,
					BrowserAcceptHeader = OpayoTextHelper.Cut(GetRequestHeader("Payment.MelveVo.OpayoPayment.ThreeDSecureAcceptHeaderMissing"), 2048) ?? OpayoDefaults.DefaultBrowserAcceptHeader,
					BrowserJavascriptEnabled = true,
					BrowserJavaEnabled = browserData.JavaEnabled,
					BrowserLanguage = browserData.Language,
					BrowserColorDepth = browserData.ColorDepth,
					BrowserScreenHeight = browserData.ScreenHeight,
					BrowserScreenWidth = browserData.ScreenWidth,
					BrowserTz = browserData.TimeZone,
					BrowserUserAgent = OpayoTextHelper.Cut(GetRequestHeader("Payment.MelveVo.OpayoPayment.ThreeDSecureUserAgentMissing"), 2048) ?? OpayoDefaults.DefaultBrowserUserAgent,
					ChallengeWindowSize = OpayoDefaults.ChallengeWindowSize,
					TransType = OpayoDefaults.TransactionTypeGoodsAndServices
				}
			};
		}

		/// <summary>
		/// Loads the Opayo transaction linked to a nop order and resolves settings plus API credentials.
		/// </summary>
		private async Task<(OpayoPaymentContext Data, string Error)> GetOrderTransactionCredentialsAsync(Nop.Core.Domain.Orders.Order order)
		{
			// The first row that is authorised or paid is used, in the order
			// GetOrderTransactionsAsync returns them; an order with no such row reports
			// TransactionNotFound.
			var rows = await GetOrderTransactionsAsync(order);
			var row = rows.FirstOrDefault(IsAuthorisedOrPaid);

			// A row without a provider transaction id cannot be acted on, so it counts as not
			// found.
			if (row == null || string.IsNullOrWhiteSpace(row.TransactionId))
				return (null, await GetLocalizedAsync("Payment.MelveVo.OpayoPayment.Messages.TransactionNotFound"));

			// Settings and credentials follow the row's own store and test flag, so a test
			// transaction keeps using test credentials after the store switches mode.
			var settings = await LoadSettingsAsync(row.StoreId);
			var credentials = GetCredentials(settings, row.IsTest);

			// Incomplete credentials return a message naming the mode from GetModeLabel, and the
			// provider is not called.
			if (!credentials.IsComplete)
				return (null, string.Format(await GetLocalizedAsync("Payment.MelveVo.OpayoPayment.Payment.CredentialsMissingAdminRefund"), GetModeLabel(row)));

			return (new OpayoPaymentContext
			{
				Transaction = row,
				Credentials = credentials
			}, null);
		}

		/// <summary>
		/// Loads an order by nop id or by its public order GUID when an explicit link is unavailable.
		/// </summary>
		private async Task<Nop.Core.Domain.Orders.Order> LoadOrderForTransactionAsync(OpayoTransaction row)
		{
			// Order id 0 means no explicit link, and then, or when the id finds nothing, the order
			// GUID is tried. The method returns null when neither matches or the GUID is empty.
			var order = row.OrderId > 0 ? await _orderService.GetOrderByIdAsync(row.OrderId) : null;

			if (order == null && row.OrderGuid != Guid.Empty)
				order = await _orderService.GetOrderByGuidAsync(row.OrderGuid);

			return order;
		}

		/// <summary>
		/// Resolves the primary store currency.
		/// </summary>
		private async Task<Nop.Core.Domain.Directory.Currency> GetDefaultCurrencyAsync()
		{
			// The result may be null if the configured currency is missing, and BuildChargeAsync
			// throws on a null primary currency.
			return await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
		}

		/// <summary>
		/// Returns the message for an existing transaction, depending on whether it already ended unsuccessfully.
		/// </summary>
		private async Task<string> GetExistingTransactionMessageAsync(OpayoTransaction existing)
		{
			// Only Failed, Abandoned and Aborted count as unsuccessful; every other status gets
			// the already-started message.
			if (existing.Status == OpayoTransactionStatus.Failed || existing.Status == OpayoTransactionStatus.Abandoned || existing.Status == OpayoTransactionStatus.Aborted)
				return await GetLocalizedAsync("Payment.MelveVo.OpayoPayment.Messages.PreviousAttemptUnsuccessful");

			return await GetLocalizedAsync("Payment.MelveVo.OpayoPayment.Messages.TransactionAlreadyStarted");
		}

		/// <summary>
		/// Returns the name of a store, or an empty string when the store is not found.
		/// </summary>
		private async Task<string> GetStoreNameAsync(int storeId)
		{
			var store = await _storeService.GetStoreByIdAsync(storeId);
			return store?.Name ?? "";
		}
	}
}
