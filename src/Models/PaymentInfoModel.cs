/*
 * Data record of warnings, form and test flags, and drop-in settings with their view path.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.OpayoPayment.Models;

public record PaymentInfoModel : BaseNopModel
{
    #region Ctor

    public PaymentInfoModel()
    {
        // Each instance starts with an empty list, so adding warnings needs no null check.
        Warnings = new List<string>();
    }

    #endregion

    #region Properties

    public IList<string> Warnings { get; set; }

    public bool ShowForm { get; set; }

    public bool IsTest { get; set; }

    public DropInModel DropIn { get; set; }

    public string DropInViewPath { get; set; }

    #endregion
}
