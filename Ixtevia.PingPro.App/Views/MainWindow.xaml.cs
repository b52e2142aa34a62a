using System.ComponentModel;
using System.Windows;
using Ixtevia.PingPro.App.Services;
using Ixtevia.PingPro.App.ViewModels;
using Ixtevia.PingPro.Infrastructure.Diagnostics;

namespace Ixtevia.PingPro.App.Views;

public partial class MainWindow : Window
{
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    /// <summary>Set by "Sair": closing then ends the program even when it would go to the tray.</summary>
    private bool _exitRequested;
    private bool _stopping;
    /// <summary>Set once the composition is disposed; the close that Shutdown makes then goes through.</summary>
    private bool _stopped;

    public MainViewModel ViewModel { get; } = new();
    /// <summary>Null until startup composes the program, while recovery is pending and during a restore.</summary>
    public AppCompositionRoot? Composition { get; set; }
    /// <summary>Shared by startup, recovery and the data actions so that only one runs at a time.</summary>
    public bool DataOperationInProgress { get; set; }

    public MainWindow()
    {
        InitializeComponent();
        ThemeService.Apply(this, ThemeService.Current);
        DataContext = ViewModel;
        Closing += OnClosing;
    }

    public void EnableTrayIntegration()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Abrir", null, (_, _) => ShowFromTray());
        menu.Items.Add("Sair", null, (_, _) => { _exitRequested = true; Close(); });
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Monitoramento de pontos",
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();
    }

    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The first real close is cancelled so the composition can save runtime, history and licence
    /// before the process ends; Shutdown then closes the window for good.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_stopped) return;
        // Only the saved preference counts, not an unsaved checkbox on the settings page; without
        // a tray icon there would be no way back, so the window closes instead.
        if (!_exitRequested && _trayIcon is not null && ViewModel.Settings?.SavedPreferences.CloseToTray == true)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        e.Cancel = true;
        if (_stopping) return;
        _stopping = true;
        try
        {
            if (Composition is { } composition)
            {
                // The monitoring layout is otherwise saved only with the settings page.
                try { await composition.SavePreferencesAsync(); }
                catch (Exception exception) { LoggingBootstrapper.Report("Shutdown", exception); }
                await composition.DisposeAsync();
            }
        }
        catch (Exception exception)
        {
            LoggingBootstrapper.Report("Shutdown", exception);
        }

        _trayIcon?.Dispose();
        _trayIcon = null;
        _stopped = true;
        Application.Current.Shutdown();
    }
}
