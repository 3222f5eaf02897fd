// Stand-in of nopCommerce's Nop.Web.Areas.Admin.Models.Common system warnings, written from the plugin's calls.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Common;

public enum SystemWarningLevel
{
    CopyrightRemovalKey
}

public record SystemWarningModel : BaseNopModel
{
    public SystemWarningLevel Level { get; set; }

    public string Text { get; set; }

    /// <summary>
    /// Text is HTML to show as it is
    /// </summary>
    public bool DontEncode { get; set; }
}

/// <summary>
/// Published when the admin system warnings are made; consumers add their warnings
/// </summary>
public class SystemWarningCreatedEvent
{
    public SystemWarningCreatedEvent(IList<SystemWarningModel> systemWarnings)
    {
        SystemWarnings = systemWarnings;
    }

    public IList<SystemWarningModel> SystemWarnings { get; }
}
