/*
 * Data record pairing a refresh URL and interval in seconds with a finished flag and a back link
 * with its text.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.OpayoPayment.Models
{
    public record PendingModel : BaseNopModel
    {
        public string RefreshUrl { get; set; }
        public int RefreshSeconds { get; set; }
        public bool Finished { get; set; }
        public string BackUrl { get; set; }
        public string BackText { get; set; }
    }
}
