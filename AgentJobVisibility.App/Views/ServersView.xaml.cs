/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace AgentJobVisibility.App.Views;

public partial class ServersView : System.Windows.Controls.UserControl
{
    public ServersView()
    {
        this.InitializeComponent();
    }
}
