/*
 * Runs the application's startup and shutdown. It first takes an exclusive lease on the data
 * directory and exits with a message if the folder can't be reached or another instance holds it.
 * It then sets up logging and global fault handlers and shows the main window, unless
 * `--minimized` is passed. Next it checks database integrity and either opens a recovery page or
 * builds the composition root. Only when a composition exists does it apply the theme, the
 * first-run dialog or automatic monitoring, and the minimized preference. On exit it flushes
 * logging and releases the lease.
 */
using System.IO;
using System.Windows;
using Ixtevia.PingPro.App.Services;
using Ixtevia.PingPro.App.ViewModels;
using Ixtevia.PingPro.App.Views;
using Ixtevia.PingPro.Infrastructure.Diagnostics;
using Ixtevia.PingPro.Infrastructure.Persistence;
using Ixtevia.PingPro.Infrastructure.Windows;

namespace Ixtevia.PingPro.App;

public partial class App : Application
{
    /// <summary>
    /// Kept for the whole process lifetime so another instance finds the directory taken; released
    /// only in OnExit.
    /// </summary>
    private DataDirectoryLease? _dataLease;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppPaths paths = AppPaths.Default();
        // A null lease means another instance holds it; IO or access exceptions mean the folder
        // itself is unreachable.
        try { _dataLease = DataDirectoryLease.TryAcquire(paths.BaseDirectory); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Não foi possível acessar os dados do aplicativo. Verifique as permissões da pasta ProgramData\\Ixtevia\\PingPro.", "LorvaDex");
            Shutdown();
            return;
        }
        if (_dataLease is null)
        {
            MessageBox.Show("O LorvaDex já está em execução neste computador. Abra-o pelo ícone na bandeja. Se estiver em outra sessão do Windows, encerre-o nessa sessão antes de abrir aqui.", "LorvaDex");
            Shutdown();
            return;
        }
        // If creating the logger fails, the previous Serilog logger stays in place and startup
        // goes on.
        try { Serilog.Log.Logger = LoggingBootstrapper.Create(paths.LogsDirectory); }
        catch (Exception) { /* File logging must never prevent the user from opening. */ }
        Serilog.Log.Information("Application started");
        DispatcherUnhandledException += (_, args) =>
        {
            LoggingBootstrapper.Report("Unhandled UI fault", args.Exception);
            MessageBox.Show("O aplicativo encontrou uma falha. Consulte os logs locais e reinicie se a operação não responder.", "LorvaDex", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the fault handled keeps the application running after a UI-thread exception
            // instead of terminating.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception) LoggingBootstrapper.Report("Unhandled process fault", exception);
            // Flushed here because the process is normally ending after this event, and buffered
            // log entries would otherwise be lost.
            Serilog.Log.CloseAndFlush();
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LoggingBootstrapper.Report("Unobserved task fault", args.Exception);
            args.SetObserved();
        };
        MainWindow window = new();
        MainWindow = window;
        window.EnableTrayIntegration();
        // Stays set through the integrity check and composition; the finally block clears it even
        // when startup throws.
        window.DataOperationInProgress = true;
        if (!e.Args.Contains("--minimized", StringComparer.OrdinalIgnoreCase)) window.Show();
        try
        {
            DatabaseMaintenance maintenance = new(paths);
            IntegrityResult integrity = await maintenance.CheckIntegrityAsync();
            if (!integrity.IsHealthy)
            {
                Serilog.Log.Warning("Database integrity check failed; recovery required");
                // The callback runs once recovery completes: it builds the composition and then
                // leaves the recovery page for the Dashboard. Until then Composition stays null,
                // so the setup after the try block is skipped on this path.
                RecoveryViewModel recovery = new(maintenance, async () =>
                {
                    window.Composition = await AppCompositionRoot.CreateAsync(window.ViewModel);
                    window.ViewModel.Recovery = null;
                    window.ViewModel.NavigateCommand.Execute("Dashboard");
                });
                await recovery.LoadAsync();
                window.ViewModel.Recovery = recovery;
                window.ViewModel.CurrentPage = recovery;
                window.ViewModel.StatusMessage = "Recuperação necessária · monitoramento bloqueado";
                window.ShowFromTray();
            }
            else window.Composition = await AppCompositionRoot.CreateAsync(window.ViewModel);
        }
        catch (Exception exception)
        {
            LoggingBootstrapper.Report("Startup", exception);
            // Composition also stays null here, so the early return below skips theme, first-run
            // and monitoring setup.
            window.ViewModel.StatusMessage = "Não foi possível abrir os dados locais: " + exception.Message;
            window.ShowFromTray();
        }
        finally
        {
            window.DataOperationInProgress = false;
        }
        AppCompositionRoot? root = window.Composition;
        SettingsViewModel? settings = root is null ? null : window.ViewModel.Settings;
        if (root is null || settings is null) return;
        ThemeService.ApplyAll(settings.SavedPreferences.Theme);
        settings.StartWithWindows = new StartupRegistrationService().IsEnabled;
        // The first-run dialog is modal and owned by the main window; automatic monitoring is
        // considered only once first run is complete.
        if (!await root.FirstRun.IsCompletedAsync())
        {
            window.ShowFromTray();
            new FirstRunWindow(root, settings) { Owner = window }.ShowDialog();
        }
        else if (settings.SavedPreferences.AutoStartMonitoring)
        {
            try { await root.StartAsync(); }
            catch (Exception exception) { LoggingBootstrapper.Report("Automatic monitoring", exception); window.ViewModel.StatusMessage = "Não foi possível iniciar o monitoramento: " + exception.Message; }
        }
        // Applied last, so the window is hidden even if it was shown earlier by the initial Show
        // or by ShowFromTray.
        if (settings.SavedPreferences.StartMinimized) window.Hide();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Serilog.Log.Information("Application stopped");
        Serilog.Log.CloseAndFlush();
        // Released after the log flush; it is null when startup exited because the lease could not
        // be taken.
        _dataLease?.Dispose();
        base.OnExit(e);
    }
}
