/*
 * Code-behind for the settings screen: saving preferences, checking for an update and downloading
 * the verified installer. Every handler runs through RunAsync, which ignores clicks while another
 * action is in progress, disables the control during the work, and logs any exception and shows
 * its message in StatusText. CheckUpdate stores the manifest that DownloadUpdate then requires,
 * and enables the download button only when an update is reported available.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Ixtevia.PingPro.App.ViewModels;
using Ixtevia.PingPro.Infrastructure.Diagnostics;
using Ixtevia.PingPro.Infrastructure.Updates;
using Ixtevia.PingPro.Infrastructure.Windows;
using Microsoft.Win32;

namespace Ixtevia.PingPro.App.Views;

public partial class SettingsView : System.Windows.Controls.UserControl
{
    private UpdateManifest? _manifest;
    /// <summary>
    /// Set for the duration of one RunAsync call to block re-entry from repeated clicks.
    /// </summary>
    private bool _busy;

    public SettingsView()
    {
        InitializeComponent();
    }

    private async Task RunAsync(Func<Task> work)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        // Disabling the whole control blocks input to every field and button while the work runs.
        IsEnabled = false;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            LoggingBootstrapper.Report("Settings", ex);
            StatusText.Text = "Não foi possível concluir: " + ex.Message;
        }
        finally
        {
            _busy = false;
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Depth-first walk of the visual tree that returns true at the first element with a validation
    /// error, e.g. a numeric field holding text that failed conversion.
    /// </summary>
    private static bool Invalid(DependencyObject node)
    {
        if (System.Windows.Controls.Validation.GetHasError(node))
        {
            return true;
        }

        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
        {
            if (Invalid(System.Windows.Media.VisualTreeHelper.GetChild(node, i)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Handlers are async void; RunAsync catches exceptions so none escapes to the dispatcher.
    /// </summary>
    private async void SaveSettings(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            // Checked before saving, so a field whose input failed validation blocks the whole
            // save.
            if (Invalid(this))
            {
                throw new ArgumentException("Corrija os campos numéricos inválidos.");
            }

            var vm = (SettingsViewModel)DataContext;
            await vm.SaveAsync();
            var startup = new StartupRegistrationService();
            // Startup registration is applied only after the view model saved without throwing.
            startup.SetEnabled(vm.StartWithWindows, Environment.ProcessPath, vm.StartMinimized);
            if (Window.GetWindow(this) is MainWindow main)
            {
                // History may be null; awaiting a completed task then makes this a no-op.
                await (main.ViewModel.History?.ApplyRetentionAsync() ?? Task.CompletedTask);
            }

            StatusText.Text = "Configurações salvas.";
        });
    }

    private async void CheckUpdate(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            // Cleared first so a failed or disabled check leaves no stale manifest for the
            // download button.
            _manifest = null;
            DownloadButton.IsEnabled = false;
            if (!((SettingsViewModel)DataContext).UpdateChecksEnabled)
            {
                UpdateText.Text = "Consulta manual desativada nas preferências.";
                return;
            }

            using var service = new UpdateCheckService();
            var result = await service.CheckAsync();
            _manifest = result.Manifest;
            UpdateText.Text = result.Status switch
            {
                UpdateCheckStatus.UpToDate => "Você está na versão mais recente.",
                UpdateCheckStatus.Available =>
                    $"Versão {_manifest!.Version} disponível.\n" +
                    string.Join("\n", _manifest.ReleaseNotes),
                _ => "Atualização indisponível. Continue usando o aplicativo e tente novamente mais tarde."
            };
            DownloadButton.IsEnabled = result.Status == UpdateCheckStatus.Available;
        });
    }

    private async void DownloadUpdate(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            // Nothing to download until a check has produced a manifest.
            if (_manifest is null)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "Instalador Windows|*.exe",
                FileName = $"LorvaDexSetup-{_manifest.Version}.exe",
                OverwritePrompt = false
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            if (File.Exists(dialog.FileName))
            {
                throw new ArgumentException("Escolha um nome de arquivo que ainda não exista.");
            }

            using var service = new UpdateCheckService();
            UpdateText.Text = "Baixando e verificando SHA-256…";
            // The success message after this is reached only if download and hash check finish
            // without throwing.
            await service.DownloadVerifiedAsync(_manifest, dialog.FileName);
            UpdateText.Text = "Instalador baixado e SHA-256 conferido.";
            // No is the default answer, so dismissing with Enter does not launch the installer.
            if (MessageBox.Show(
                    Window.GetWindow(this),
                    "O instalador foi verificado. Deseja abri-lo agora?",
                    "Atualização",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                // Shell execution lets Windows open the downloaded executable.
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
        });
    }
}
