// Stand-in for WPF-UI's FluentWindow: a plain WPF window that keeps the OS title bar.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>The app's windows derive from it; only inherited <see cref="Window"/> members are used.</summary>
public class FluentWindow : Window
{
}
