using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.OpayoPayment.Models
{
    /// <summary>
    /// Represents a drop-in model
    /// </summary>
    public record DropInModel : BaseNopModel
    {
        #region Properties

        /// <summary>
        /// Gets or sets the config json
        /// </summary>
        public string ConfigJson { get; set; }

        /// <summary>
        /// Gets or sets the plugin script URL
        /// </summary>
        public string PluginScriptUrl { get; set; }

        #endregion
    }
}
