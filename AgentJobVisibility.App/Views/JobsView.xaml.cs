/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace AgentJobVisibility.App.Views;

public partial class JobsView : System.Windows.Controls.UserControl
{
    public JobsView()
    {
        this.InitializeComponent();
    }
}
