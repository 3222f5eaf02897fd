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
        if (!viewname.EndsWith(".cshtml", System.StringComparison.InvariantCultureIgnoreCase)) viewname += ".cshtml";
        return await GetThemesPathAsync(viewname);
    }

    /// <summary>
    /// Gets current theme, and file path
    /// </summary>
    public static async Task<string> GetThemesPathAsync(string file)
    {
        var currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();

        var _staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();

        var cachekey = _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);

        var result = await _staticCacheManager.GetAsync(cachekey, () =>
        {
            var _nopFileProvider = EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>();

            //find theme file
            var fileName = "~/Themes/" + currentThemeName + "/Views/" + file;

            if (!_nopFileProvider.FileExists(_nopFileProvider.MapPath(fileName)))
            {
                fileName = "~/Views/" + file;

                if (!_nopFileProvider.FileExists(_nopFileProvider.MapPath(fileName)))
                {
                    fileName = PluginLog.Folder + "/Themes/" + currentThemeName + "/Views/" + file;

                    if (!_nopFileProvider.FileExists(_nopFileProvider.MapPath(fileName)))
                        fileName = PluginLog.Folder + "/Views/" + file;
                }
            }

            return fileName;
        });

        return result;
    }
}
