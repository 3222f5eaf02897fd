/*
 * Runs the plugin's scheduled reconciliation. When the scheduler calls ExecuteAsync, it looks up
 * this plugin's descriptor among installed plugins and stops unless one is found and marked
 * installed. Otherwise it hands the work to the payment manager's ReconcileAsync. Errors from
 * either stage are logged with the plugin's log prefix and are not rethrown.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.OpayoPayment.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Payments.OpayoPayment;

/// <summary>
/// Scheduled reconciliation. Runs every five minutes. Gated on the plugin being installed.
/// </summary>
public class OpayoCheckPaymentsTask : IScheduleTask
{
    #region Fields

    private readonly IPluginService _pluginService;
    private readonly IOpayoPaymentManager _opayoPaymentManager;
    private readonly ILogger _logger;

    #endregion

    #region Ctor

    public OpayoCheckPaymentsTask(IPluginService pluginService,
        IOpayoPaymentManager opayoPaymentManager,
        ILogger logger)
    {
        _pluginService = pluginService;
        _opayoPaymentManager = opayoPaymentManager;
        _logger = logger;
    }

    #endregion

    #region Methods

    public async Task ExecuteAsync()
    {
        try
        {
            var plugin = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName,
                LoadPluginsMode.InstalledOnly);

            // The property pattern fails both for a null descriptor and for one whose Installed
            // flag is false, so either case skips reconciliation without logging.
            if (plugin is not { Installed: true })
                return;
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{PluginLog.LogPrefix} Task: Reconciliation run failed.", ex);
            return;
        }

        // A separate try block keeps a failed lookup from reaching reconciliation, because the
        // first catch returns before this point.
        try
        {
            await _opayoPaymentManager.ReconcileAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{PluginLog.LogPrefix} Task: Reconciliation run failed.", ex);
        }
    }

    #endregion
}
