using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.OpayoPayment.Models
{
    /// <summary>
    /// Represents an error message model
    /// </summary>
    public record ErrorMessageModel : BaseNopModel
    {
        #region Ctor

        public ErrorMessageModel()
        {
            Warnings = new List<string>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the messages
        /// </summary>
        public IList<string> Warnings { get; set; }
        
        /// <summary>
        /// Gets or sets the order details URL
        /// </summary>
        public string ReturnUrl { get; set; }
        
        /// <summary>
        /// Gets or sets the order details URL text
        /// </summary>
        public string ReturnText { get; set; }
        
        /// <summary>
        /// Gets or sets the retry URL
        /// </summary>
        public string RetryUrl { get; set; } 
        
        /// <summary>
        /// Gets or sets the retry URL text
        /// </summary>
        public string RetryText { get; set; } 

        #endregion
    }
}
