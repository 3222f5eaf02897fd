/*
 * Adds an entry to the admin system warnings list whenever the TestDataPlugin service returns a
 * licence message.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.OpayoPayment
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly TestDataPlugin _licensingService;

        public SystemWarningCreatedEventConsumer(TestDataPlugin licensingService)
        {
            _licensingService = licensingService;
        }

        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var license = await _licensingService.GetMessageAboutLicenceAsync();
            // A null or empty message means nothing is added.
            if (string.IsNullOrEmpty(license))
                return;

            // DontEncode lets the message be shown without HTML encoding, and the plugin's system
            // name is put in front of it so the warning shows its source.
            eventMessage.SystemWarnings.Add(
                new SystemWarningModel
                {
                    Level = SystemWarningLevel.CopyrightRemovalKey,
                    Text = PluginLog.SystemName + ": " + license,
                    DontEncode = true
                });
        }
    }
}
