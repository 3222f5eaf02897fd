/*
 * Resolves a view file to the first location that exists: the working theme's Views folder, then
 * the site Views folder, then the theme and plain Views folders under PluginLog.Folder. The chosen
 * path is cached per theme and file through the static cache manager, so the file checks run once
 * per key.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.OpayoPayment.Infrastructure.Cache;
using Microsoft.Extensions.Primitives;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Themes;

namespace MelveVo.Plugin.Payments.OpayoPayment.Helpers;

public class ResolveViewPathHelper
{
    /// <summary>
    /// Gets current theme, and file path
    /// </summary>
    public static async Task<string> GetViewPathAsync(string viewname)
    {
        // The extension check ignores case, so "Info" and "Info.cshtml" give the same path and
        // cache key.
        if (!viewname.EndsWith(".cshtml", System.StringComparison.InvariantCultureIgnoreCase)) viewname += ".cshtml";
        return await GetThemesPathAsync(viewname);
    }

    /// <summary>
    /// Gets current theme, and file path
    /// </summary>
    public static async Task<string> GetThemesPathAsync(string file)
    {
        var currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();

        var staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();

        // The theme name is part of the key, so after a theme switch each theme gets its own
        // cached path.
        var cacheKey = staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);

        return await staticCacheManager.GetAsync(cacheKey, () =>
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();

            //find theme file
            var fileName = "~/Themes/" + currentThemeName + "/Views/" + file;

            if (!fileProvider.FileExists(fileProvider.MapPath(fileName)))
            {
                fileName = "~/Views/" + file;

                if (!fileProvider.FileExists(fileProvider.MapPath(fileName)))
                {
                    fileName = PluginLog.Folder + "/Themes/" + currentThemeName + "/Views/" + file;

                    if (!fileProvider.FileExists(fileProvider.MapPath(fileName)))
                        fileName = PluginLog.Folder + "/Views/" + file;
                }
            }

            return fileName;
        });
    }
}
