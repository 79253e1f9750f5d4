/*
 * Code-behind for a user control whose only work is loading XAML.
 */
using System.Windows.Controls;

namespace AgentJobVisibility.App.Views;

public partial class RhythmView : System.Windows.Controls.UserControl
{
    public RhythmView()
    {
        this.InitializeComponent();
    }
}
