/*
 * Lets the user pick a backup file and restore it. Choose adds the chosen file to the view model's
 * list and selects it. Restore asks for confirmation, then runs RestoreAsync while the shell's
 * DataOperationInProgress flag is set and this control is disabled. Failures are logged and shown
 * as a fixed message, and finally releases the flag and the control.
 */
using System.Windows;
using System.Windows.Controls;
using Ixtevia.PingPro.App.ViewModels;
using Ixtevia.PingPro.Infrastructure.Diagnostics;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace Ixtevia.PingPro.App.Views;

public partial class RecoveryView : System.Windows.Controls.UserControl
{
    public RecoveryView() => InitializeComponent();

    private void Choose(object sender, RoutedEventArgs e)
    {
        if (DataContext is not RecoveryViewModel vm) return;
        var dialog = new OpenFileDialog { Filter = "Backup SQLite|*.db" };
        // Only an explicit OK adds the path; a cancelled dialog returns false or null.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) { vm.Backups.Add(dialog.FileName); vm.SelectedBackup = dialog.FileName; }
    }

    private async void Restore(object sender, RoutedEventArgs e)
    {
        if (DataContext is not RecoveryViewModel vm || System.Windows.Window.GetWindow(this) is not MainWindow shell)
            return;
        // Returns without a message when the shell already marks a data operation as in progress.
        if (shell.DataOperationInProgress) return;
        if (MessageBox.Show(shell,
                "Restaurar o backup selecionado? O banco atual será preservado em arquivo separado.", "Recuperar dados",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        shell.DataOperationInProgress = true;
        IsEnabled = false;
        try
        {
            await vm.RestoreAsync();
        }
        catch (Exception exception)
        {
            LoggingBootstrapper.Report("Recovery", exception);
            vm.Message = "Não foi possível restaurar. Verifique o backup e as permissões da pasta de dados.";
        }
        finally
        {
            IsEnabled = true;
            shell.DataOperationInProgress = false;
        }
    }
}
