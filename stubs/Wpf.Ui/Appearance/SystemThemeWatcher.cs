// Stand-in for WPF-UI's SystemThemeWatcher: follows the OS light or dark setting while a window lives.
using System.Windows;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

/// <summary>Re-applies the OS theme when the user changes it.</summary>
public static class SystemThemeWatcher
{
    public static void Watch(Window window, WindowBackdropType backdrop = WindowBackdropType.Mica, bool updateAccents = true)
    {
        UserPreferenceChangedEventHandler handler = (_, e) =>
        {
            if (e.Category != UserPreferenceCategory.General) return;
            window.Dispatcher.Invoke(() => ApplicationThemeManager.Apply(
                ApplicationThemeManager.GetSystemTheme() is SystemTheme.Dark or SystemTheme.HC2 ? ApplicationTheme.Dark : ApplicationTheme.Light,
                backdrop, updateAccents));
        };
        SystemEvents.UserPreferenceChanged += handler;
        window.Closed += (_, _) => SystemEvents.UserPreferenceChanged -= handler;
    }
}
