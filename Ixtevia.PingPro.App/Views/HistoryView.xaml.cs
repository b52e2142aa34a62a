using System.Windows;
using Ixtevia.PingPro.App.ViewModels;
using Ixtevia.PingPro.Infrastructure.Diagnostics;

namespace Ixtevia.PingPro.App.Views;

public partial class HistoryView : System.Windows.Controls.UserControl
{
    private bool _busy;

    public HistoryView() => InitializeComponent();

    private async void Query(object sender, RoutedEventArgs e) =>
        await RunAsync(vm => vm.LoadAsync());

    private async void ClearHistory(object sender, RoutedEventArgs e)
    {
        // Defaults to No, so Enter alone does not erase the history.
        if (MessageBox.Show(Window.GetWindow(this),
                "Excluir todo o histórico de quedas? Os pontos cadastrados são preservados.", "Limpar histórico",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await RunAsync(vm => vm.ClearAsync());
    }

    /// <summary>
    /// One query at a time; LoadAsync throws for an invalid period, so every error is shown here
    /// instead of escaping the async void handler.
    /// </summary>
    private async Task RunAsync(Func<HistoryViewModel, Task> work)
    {
        if (_busy || DataContext is not HistoryViewModel vm) return;
        _busy = true;
        ErrorText.Text = "";
        try
        {
            await work(vm);
        }
        catch (Exception exception)
        {
            LoggingBootstrapper.Report("History", exception);
            ErrorText.Text = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
