/*
 * Renders the card payment form at checkout for the current store. It loads that store's Opayo
 * settings through the payment manager and shows the form only when the manager finds them
 * configured. Only then does it build the drop-in model, using the credentials of the mode that
 * the sandbox flag picks. Both the form view and the drop-in partial are found through the view
 * path helper.
 */
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using MelveVo.Plugin.Payments.OpayoPayment.Models;
using MelveVo.Plugin.Payments.OpayoPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Localization;
using Nop.Web.Framework.Components;

namespace MelveVo.Plugin.Payments.OpayoPayment.Components;

/// <summary>
/// The checkout payment form
/// </summary>
public class OpayoPaymentViewComponent : NopViewComponent
{
    private readonly IOpayoPaymentManager _opayoPaymentManager;
    private readonly ILocalizationService _localizationService;
    private readonly IStoreContext _storeContext;

    public OpayoPaymentViewComponent(IOpayoPaymentManager opayoPaymentManager,
        ILocalizationService localizationService,
        IStoreContext storeContext)
    {
        _opayoPaymentManager = opayoPaymentManager;
        _localizationService = localizationService;
        _storeContext = storeContext;
    }

    /// <summary>
    /// Settings are loaded for the current store's id on each call, so each store shows its own
    /// form and mode.
    /// </summary>
    public async Task<IViewComponentResult> InvokeAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _opayoPaymentManager.LoadSettingsAsync(store.Id);
        var model = new PaymentInfoModel
        {
            ShowForm = _opayoPaymentManager.IsConfigured(settings),
            IsTest = settings.UseSandbox
        };

        // When the settings are not configured, DropIn and DropInViewPath stay unset, so the
        // PaymentInfo view must cope with ShowForm being false.
        if (model.ShowForm)
        {
            // The credentials follow settings.UseSandbox, the same flag copied into IsTest, so a
            // sandbox store gets its test account.
            model.DropIn = await OpayoDropInHelper.BuildAsync(_localizationService, Url, settings,
                _opayoPaymentManager.GetCredentials(settings, settings.UseSandbox),
                OpayoDropInHelper.ModeCheckout, "Checkout", null);
            model.DropInViewPath = await ResolveViewPathHelper.GetViewPathAsync("DropIn");
        }

        return View(await ResolveViewPathHelper.GetViewPathAsync("PaymentInfo"), model);
    }
}
