/*
 * Code-behind for a user control; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace AgentJobVisibility.App.Views;

public partial class SettingsView : System.Windows.Controls.UserControl
{
    public SettingsView()
    {
        this.InitializeComponent();
    }
}
