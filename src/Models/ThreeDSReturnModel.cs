/*
 * Data record carrying a single result URL and nothing else.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.OpayoPayment.Models;

public record ThreeDSReturnModel : BaseNopModel
{
    public string ResultUrl { get; set; }
}
