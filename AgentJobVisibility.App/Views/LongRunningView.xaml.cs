/*
 * Code-behind for a user control that does nothing beyond loading its XAML.
 */
using System.Windows.Controls;

namespace AgentJobVisibility.App.Views;

public partial class LongRunningView : System.Windows.Controls.UserControl
{
    public LongRunningView()
    {
        this.InitializeComponent();
    }
}
