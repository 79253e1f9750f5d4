// Stand-in for WPF-UI's FluentWindow: a plain WPF window that keeps the OS title bar.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>
/// The app's windows derive from it; only inherited <see cref="Window"/> members are used. Its
/// background and text colour follow the theme, as the package's window does.
/// </summary>
public class FluentWindow : Window
{
    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }
}
