/*
 * Code-behind for a user control; its constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace AgentJobVisibility.App.Views;

public partial class ProblemsView : System.Windows.Controls.UserControl
{
    public ProblemsView()
    {
        this.InitializeComponent();
    }
}
