/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace AgentJobVisibility.App.Views;

public partial class ReplicasView : System.Windows.Controls.UserControl
{
    public ReplicasView()
    {
        this.InitializeComponent();
    }
}
