// Stand-in of nopCommerce's Nop.Web.Framework.Themes theme context, written from the plugin's calls.
namespace Nop.Web.Framework.Themes;

public interface IThemeContext
{
    Task<string> GetWorkingThemeNameAsync();
}

/// <summary>
/// The host has one theme
/// </summary>
public class ThemeContext : IThemeContext
{
    public const string DefaultTheme = "DefaultClean";

    public Task<string> GetWorkingThemeNameAsync()
    {
        return Task.FromResult(DefaultTheme);
    }
}
