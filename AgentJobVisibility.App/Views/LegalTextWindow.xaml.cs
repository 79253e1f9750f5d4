/*
 * Shows a title and body text in a non-modal window, optionally in a monospaced font and wider,
 * sized to fit the screen's work area, with buttons to copy the text or close.
 */
using System.Windows;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace AgentJobVisibility.App.Views;

public partial class LegalTextWindow : FluentWindow
{
    public LegalTextWindow(string title, string text, bool monospace)
    {
        this.InitializeComponent();
        this.Title = title;
        this.Bar.Title = title;
        this.Body.Text = text;
        if (monospace)
        {
            this.Body.FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas, Courier New");
            this.Body.FontSize = 12;
            this.Width = 1000;
        }

        // Keep the window within the visible work area.
        System.Windows.Rect work = SystemParameters.WorkArea;
        // The size is kept 24 units inside the work area but never below the minimum: a 900-high
        // window on a 700-high work area becomes 676.
        this.Height = Math.Max(this.MinHeight, Math.Min(this.Height, work.Height - 24));
        this.Width = Math.Max(this.MinWidth, Math.Min(this.Width, work.Width - 24));
    }

    public static void Show(string title, string text, Window? owner, bool monospace = false)
    {
        LegalTextWindow window = new(title, text, monospace);

        // Attach to a loaded owner; otherwise center on the screen.
        if (owner?.IsLoaded == true)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        window.Show();
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // Any clipboard failure is swallowed, so a failed copy changes nothing.
        try
        {
            System.Windows.Clipboard.SetText(this.Body.Text);
        }
        catch
        {
        }
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
