/*
 * Carries the three values needed to post a 3-D Secure challenge: the ACS address, the CReq and
 * the session data.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.OpayoPayment.Models;

public record ChallengeModel : BaseNopModel
{
    public string AcsUrl { get; set; }

    public string CReq { get; set; }

    public string ThreeDSSessionData { get; set; }
}
