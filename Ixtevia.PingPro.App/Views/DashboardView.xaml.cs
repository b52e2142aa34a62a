namespace Ixtevia.PingPro.App.Views;

public partial class DashboardView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Only loads the XAML; this view has no handlers of its own.
    /// </summary>
    public DashboardView() => InitializeComponent();
}
