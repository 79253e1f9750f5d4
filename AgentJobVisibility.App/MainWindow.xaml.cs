/*
 * Restores the main window's size, maximized state and system theme following from App.Settings
 * when it loads. When it closes, it writes the current state back and asks the view model to save
 * the settings.
 */
using System.ComponentModel;
using System.Windows;
using AgentJobVisibility.App.ViewModels;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace AgentJobVisibility.App;

public partial class MainWindow : FluentWindow
{
    public MainWindow()
    {
        this.InitializeComponent();
        this.Loaded += this.OnLoaded;
        this.Closing += this.OnClosing;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Restore window geometry if the saved values are sane.
        AgentJobVisibility.App.Models.AppSettings s = App.Settings;
        // Both values are nullable, and a null compares false, so missing or too-small saved sizes
        // leave the XAML defaults in place.
        if (s.WindowWidth > 400 && s.WindowHeight > 300)
        {
            this.Width = s.WindowWidth!.Value;
            this.Height = s.WindowHeight!.Value;
        }

        if (s.WindowMaximized)
        {
            this.WindowState = WindowState.Maximized;
        }

        // "System" theme: follow the OS theme and accent.
        if (s.Theme == "System")
        {
            SystemThemeWatcher.Watch(this, Wpf.Ui.Controls.WindowBackdropType.Mica, true);
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        AgentJobVisibility.App.Models.AppSettings s = App.Settings;
        s.WindowMaximized = this.WindowState == WindowState.Maximized;
        // Size is taken only in the Normal state, so closing while maximized keeps the last
        // restored size for the next launch.
        if (this.WindowState == WindowState.Normal)
        {
            s.WindowWidth = this.Width;
            s.WindowHeight = this.Height;
        }

        if (this.DataContext is MainViewModel vm)
        {
            vm.SaveSettings();
        }
    }
}
