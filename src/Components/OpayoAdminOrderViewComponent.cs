/*
 * Renders an admin order-page block that lists the Opayo payment transactions and refunds recorded
 * for one order. InvokeAsync runs a chain of guard checks: a positive order id, the view
 * permission, a non-vendor user, an existing undeleted order, and either stored transactions or a
 * payment method matching PluginLog.SystemName. Any failed check returns empty content. Otherwise
 * it fills an OrderDetailsBlockModel from the payment manager's transaction and refund rows,
 * localizing statuses and converting UTC times to the user's time zone, then renders
 * OrderDetailsBlock.cshtml. Any exception is logged and turned into empty content, so the order
 * page still loads.
 */
using MelveVo.Plugin.Payments.OpayoPayment;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using MelveVo.Plugin.Payments.OpayoPayment.Models;
using MelveVo.Plugin.Payments.OpayoPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework;
using Nop.Web.Framework.Components;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Constants = MelveVo.Plugin.Payments.OpayoPayment.Services.Constants;

namespace MelveVo.Plugin.Payments.OpayoPayment.Components
{
    [ViewComponent(Name = "OpayoAdminOrder")]
    public class OpayoAdminOrderViewComponent : NopViewComponent
    {
        /// <summary>
        /// Every key passed to GetResourceAsync gets this prefix, so "Statuses.{Status}" is looked
        /// up as "Admin.MelveVo.Plugin.Payments.OpayoPayment.Statuses.{Status}".
        /// </summary>
        private const string PREFIX = "Admin.MelveVo.Plugin.Payments.OpayoPayment.";
        /// <summary>
        /// Per-customer generic attribute name. It is read below for HideBlock and also handed to
        /// the view as HideBlockAttributeName, so both sides use the same key.
        /// </summary>
        private const string HIDE_OPAYO_BLOCK_KEY = "OpayoPayment.OrderPage.HideOpayoBlock";
        private readonly IDateTimeHelper _dateTimeHelper;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger _logger;
        private readonly IOrderService _orderService;
        private readonly IPermissionService _permissionService;
        private readonly IOpayoPaymentManager _opayoPaymentManager;
        private readonly IWorkContext _workContext;

        public OpayoAdminOrderViewComponent(IDateTimeHelper dateTimeHelper,
            IGenericAttributeService genericAttributeService,
            ILocalizationService localizationService,
            ILogger logger,
            IOrderService orderService,
            IPermissionService permissionService,
            IOpayoPaymentManager opayoPaymentManager,
            IWorkContext workContext)
        {
            _dateTimeHelper = dateTimeHelper;
            _genericAttributeService = genericAttributeService;
            _localizationService = localizationService;
            _logger = logger;
            _orderService = orderService;
            _permissionService = permissionService;
            _opayoPaymentManager = opayoPaymentManager;
            _workContext = workContext;
        }
        async Task<string> GetResourceAsync(string key)
        {
            return await _localizationService.GetResourceAsync($"{PREFIX}{key}");
        }
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            try
            {
                // The pattern rejects null, any non-OrderModel data, and an Id of zero or below,
                // such as an order not yet saved.
                if (additionalData is not OrderModel { Id: > 0 } model)
                    return Content("");
                if (!await _permissionService.AuthorizeAsync(Constants.Permissions.View))
                    return Content("");
                // Vendor accounts never see the block; only users with no current vendor get past
                // this point.
                if (await _workContext.GetCurrentVendorAsync() != null)
                    return Content("");
                var order = await _orderService.GetOrderByIdAsync(model.Id);
                if (order == null || order.Deleted == true)
                    return Content("");
                var transactions = await _opayoPaymentManager.GetOrderTransactionsAsync(order);
                // With no stored rows, the block is still shown when the order's payment method
                // system name equals PluginLog.SystemName, ignoring case. Orders paid by other
                // methods with no rows render nothing.
                if (!transactions.Any() && !string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, System.StringComparison.InvariantCultureIgnoreCase))
                    return Content("");
                var customer = await _workContext.GetCurrentCustomerAsync();
                var orderDetailsBlockModel = new OrderDetailsBlockModel
                {
                    OrderId = order.Id,
                    CanRefresh = transactions.Any() && await _permissionService.AuthorizeAsync(Constants.Permissions.Refund),
                    RefreshUrl = Url.Action(nameof(Controllers.OpayoPaymentSettingsController.RefreshOrder), "OpayoPaymentSettings", new { area = AreaNames.ADMIN, id = order.Id }),
                    HideBlockAttributeName = HIDE_OPAYO_BLOCK_KEY,
                    HideBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, HIDE_OPAYO_BLOCK_KEY),
                };
                foreach (var row in transactions)
                {
                    var amount = OpayoTextHelper.Amount(row.AmountMinor, row.Exponent, row.CurrencyCode);
                    // The refunded total uses the row's own exponent and currency, so both figures
                    // are formatted alike.
                    if (row.RefundedAmountMinor > 0)
                        amount += $" (Refunded {OpayoTextHelper.Amount(row.RefundedAmountMinor, row.Exponent, row.CurrencyCode)})";
                    // Card joins card type, masked last four digits and expiry, dropping blank
                    // parts. An expiry of exactly four characters such as "1225" becomes "12/25",
                    // and any other length is omitted. IsOrderPayment is true only for a non-empty
                    // TransactionId equal, ignoring case, to the order's
                    // AuthorizationTransactionId.
                    orderDetailsBlockModel.Transactions.Add(new OrderDetailsTransactionModel
                    {
                        VendorTxCode = row.VendorTxCode,
                        TransactionId = row.TransactionId,
                        TransactionType = row.TransactionType,
                        Status = await GetResourceAsync($"Statuses.{row.Status}"),
                        OpayoStatus = OpayoTextHelper.StatusText(row),
                        Amount = amount,
                        Card = string.Join(", ", new[] {
                            row.CardType,
                            string.IsNullOrWhiteSpace(row.LastFourDigits) ? null : $"**** {row.LastFourDigits}",
                            string.IsNullOrWhiteSpace(row.ExpiryDate) || row.ExpiryDate.Length != 4 ? null : $"{row.ExpiryDate[..2]}/{row.ExpiryDate[2..]}",
                        }.Where(s => !string.IsNullOrWhiteSpace(s))),
                        ThreeDSecure = row.ThreeDSecureStatus,
                        AvsCvc = row.AvsCvcStatus,
                        BankAuthorisationCode = row.BankAuthorisationCode,
                        CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(row.CreatedOnUtc, System.DateTimeKind.Utc),
                        IsTest = row.IsTest,
                        FromPayPage = row.FromPayPage,
                        IsOrderPayment = !string.IsNullOrEmpty(row.TransactionId) && string.Equals(order.AuthorizationTransactionId, row.TransactionId, System.StringComparison.OrdinalIgnoreCase),
                        MyOpayoUrl = _opayoPaymentManager.GetMyOpayoUrl(row.IsTest),
                    });
                }
                // Maps payment row Id to VendorTxCode so each refund can show the payment it
                // belongs to. Duplicate Ids would make ToDictionary throw, and the catch below
                // would then hide the whole block.
                Dictionary<int, string> codes = transactions.ToDictionary(t => t.Id, t => t.VendorTxCode);
                foreach (var refund in await _opayoPaymentManager.GetOrderRefundsAsync(order))
                {
                    // Prefers the exponent of the refunded payment row. When no row on this order
                    // matches PaymentRowId, it falls back to the exponent derived from the
                    // refund's currency code.
                    var exponent = transactions.FirstOrDefault(t => t.Id == refund.PaymentRowId)?.Exponent ?? OpayoCurrencyHelper.GetExponent(refund.CurrencyCode);
                    // PaymentVendorTxCode is an empty string when the refund's PaymentRowId has no
                    // entry in codes. StatusDetail joins code and detail with blanks dropped, so a
                    // refund with only a code shows just that code.
                    orderDetailsBlockModel.Refunds.Add(new OrderDetailsRefundModel
                    {
                        VendorTxCode = refund.VendorTxCode,
                        RefundTransactionId = refund.RefundTransactionId,
                        PaymentVendorTxCode = codes.TryGetValue(refund.PaymentRowId, out string paymentVendorTxCode) ? paymentVendorTxCode : "",
                        CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(refund.CreatedOnUtc, System.DateTimeKind.Utc),
                        Amount = OpayoTextHelper.Amount(refund.AmountMinor, exponent, refund.CurrencyCode),
                        Status = await GetResourceAsync($"Refunds.{refund.Status}"),
                        StatusDetail = string.Join(", ", new[] {
                            refund.StatusCode,
                            refund.StatusDetail,
                        }.Where(s => !string.IsNullOrWhiteSpace(s))),
                    });
                }
                // The view path is built from the plugin folder, so the view file must sit under
                // Views in that folder.
                return View($"{PluginLog.Folder}/Views/OrderDetailsBlock.cshtml", orderDetailsBlockModel);
            }
            catch (System.Exception e)
            {
                // The log entry carries the widget zone for tracing. The empty content returned
                // next keeps a failure here from breaking the rest of the admin order page.
                await _logger.ErrorAsync($"{PluginLog.Message} a-{widgetZone}-cmp: {e.Message}", e);
                return Content("");
            }
        }
    }
}
