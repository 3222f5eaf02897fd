/*
 * Mutable data record bundling an order number, amount, error text, test flag, drop-in settings, a
 * view path and two URLs.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.OpayoPayment.Models
{
    public record PayModel : BaseNopModel
    {
        public string OrderNumber { get; set; }

        /// <summary>
        /// Amount is text, not a numeric type.
        /// </summary>
        public string Amount { get; set; }

        public string Error { get; set; }

        public bool IsTest { get; set; }
        public DropInModel DropIn { get; set; }
        public string DropInViewPath { get; set; }
        public string OrderDetailsUrl { get; set; }
        public string PostUrl { get; set; }
    }
}
