using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.OpayoPayment.Infrastructure.Cache;

/// <summary>
/// Model cache event consumer (used for caching presentation models)
/// </summary>
public class ModelCacheEventConsumer
{
    #region Constants

    /// <summary>
    /// Key for themes path caching
    /// </summary>
    /// <remarks>
    /// {0} : current theme name
    /// {1} : current language code (may be an empty string in case of legacy languages)
    /// </remarks>
    public const string THEMES_PATH = "MelveVo.Themes_Path-{0}-{1}";

    #endregion

    #region CacheKeys

    public static CacheKey THEMES_PATH_CacheKey => new(THEMES_PATH);

    #endregion
}
