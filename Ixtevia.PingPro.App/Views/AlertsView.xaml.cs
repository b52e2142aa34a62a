using System.Windows;
using Ixtevia.PingPro.App.ViewModels;

namespace Ixtevia.PingPro.App.Views;

public partial class AlertsView : System.Windows.Controls.UserControl
{
    private bool _busy;

    public AlertsView() => InitializeComponent();

    private async void Save(object sender, RoutedEventArgs e)
    {
        // The password is read from the box at the click, never bound, so it stays out of the
        // view model's properties.
        var password = PasswordBox.Password;
        if (await RunAsync(vm => vm.SaveAsync(password))) PasswordBox.Clear();
    }

    private async void SendTest(object sender, RoutedEventArgs e) => await RunAsync(vm => vm.TestAsync());

    /// <summary>
    /// One action at a time; validation and sending errors go to the page's status line.
    /// </summary>
    private async Task<bool> RunAsync(Func<AlertsViewModel, Task> work)
    {
        if (_busy || DataContext is not AlertsViewModel vm) return false;
        _busy = true;
        IsEnabled = false;
        try
        {
            await work(vm);
            return true;
        }
        catch (Exception exception)
        {
            vm.StatusMessage = "Não foi possível concluir: " + exception.Message;
            return false;
        }
        finally
        {
            _busy = false;
            IsEnabled = true;
        }
    }
}
