/*
 * Turns a theme name into a Wpf.Ui theme and applies it with the Mica backdrop; IsDark reads back
 * the applied theme.
 */
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace AgentJobVisibility.App.Services;

/// <summary>Applies Windows 11 Fluent theme (Mica) following the OS preference.</summary>
public static class ThemeService
{
    public static void Apply(string? theme)
    {
        // Null or any other name follows the system, and high-contrast HC2 counts as dark.
        var t = theme switch
        {
            "Light" => ApplicationTheme.Light,
            "Dark" => ApplicationTheme.Dark,
            _ => ApplicationThemeManager.GetSystemTheme() is SystemTheme.Dark or SystemTheme.HC2
                ? ApplicationTheme.Dark
                : ApplicationTheme.Light,
        };
        ApplicationThemeManager.Apply(t, WindowBackdropType.Mica, updateAccent: true);
    }

    public static bool IsDark => ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark;
}
