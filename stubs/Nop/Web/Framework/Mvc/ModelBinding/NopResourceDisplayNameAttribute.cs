// Stand-in of nopCommerce's Nop.Web.Framework.Mvc.ModelBinding display name attribute, written from the plugin's calls.
using System.ComponentModel;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>
/// Display name read from the locale resources (the key itself when there is no text)
/// </summary>
public sealed class NopResourceDisplayNameAttribute : DisplayNameAttribute
{
    public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
    {
        ResourceKey = resourceKey;
    }

    public string ResourceKey { get; }

    public override string DisplayName
    {
        get
        {
            var text = EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
            return string.IsNullOrEmpty(text) ? ResourceKey : text;
        }
    }
}
