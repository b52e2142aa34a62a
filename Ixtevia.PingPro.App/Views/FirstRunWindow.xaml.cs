using System.Windows;
using Ixtevia.PingPro.App.Services;
using Ixtevia.PingPro.App.ViewModels;
using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Infrastructure.Diagnostics;
using Ixtevia.PingPro.Infrastructure.Reporting;
using Ixtevia.PingPro.Infrastructure.Windows;
using Microsoft.Win32;

namespace Ixtevia.PingPro.App.Views;

public partial class FirstRunWindow : Window
{
    private readonly AppCompositionRoot _root;
    private readonly SettingsViewModel _settings;
    private readonly FrameworkElement[] _steps;
    private bool _busy;

    public FirstRunWindow(AppCompositionRoot root, SettingsViewModel settings)
    {
        InitializeComponent();
        ThemeService.Apply(this, ThemeService.Current);
        _root = root;
        _settings = settings;
        DataContext = root.FirstRun;
        PreferencesStep.DataContext = settings;
        // The licence model lives on the shell, which App.cs makes the main window before this one.
        TrialStep.DataContext = (Application.Current.MainWindow as MainWindow)?.ViewModel.License;
        // Same order as FirstRunViewModel.Titles: Step indexes both.
        _steps = [WelcomeStep, TrialStep, PreferencesStep, PointsStep, FinishStep];
        ShowStep();
    }

    private void ShowStep()
    {
        var step = _root.FirstRun.Step;
        for (var i = 0; i < _steps.Length; i++) _steps[i].Visibility = i == step ? Visibility.Visible : Visibility.Collapsed;
        BackButton.IsEnabled = step > 0;
        NextButton.IsEnabled = step < _steps.Length - 1;
        // FinishAsync refuses any other step, so the button only works on the last one.
        FinishButton.IsEnabled = step == _steps.Length - 1;
        ErrorText.Text = "";
    }

    private void Back(object sender, RoutedEventArgs e) { _root.FirstRun.Back(); ShowStep(); }

    private void Next(object sender, RoutedEventArgs e) { _root.FirstRun.Next(); ShowStep(); }

    private void AddPoint(object sender, RoutedEventArgs e)
    {
        // A new point takes the default interval and timeout chosen on the preferences step.
        var point = MonitoredPoint.Create("", "") with { IntervalMs = _settings.DefaultIntervalMs, TimeoutMs = _settings.DefaultTimeoutMs };
        if (new PointEditorWindow(point, _root.SavePointAsync) { Owner = this }.ShowDialog() == true)
            PointsText.Text = "Ponto cadastrado.";
    }

    private async void ImportCsv(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var dialog = new OpenFileDialog { Filter = "Pontos CSV|*.csv" };
        if (dialog.ShowDialog(this) != true) return;
        var points = await PointsCsv.ImportAsync(dialog.FileName);
        await _root.ImportPointsAsync(points);
        PointsText.Text = $"{points.Count} ponto(s) importado(s).";
    });

    private async void Finish(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await _settings.SaveAsync();
        // Same registration as the settings page, so the box ticked here is what Windows does.
        new StartupRegistrationService().SetEnabled(_settings.StartWithWindows, Environment.ProcessPath, _settings.StartMinimized);
        await _root.FirstRun.FinishAsync();
        // FinishAsync stores the last step's start choice; reloading keeps the next settings save from writing the old one back.
        await _settings.InitializeAsync();
        Close();
    });

    /// <summary>
    /// One action at a time; a failure stays on screen and the wizard stays open, so Concluir can
    /// be tried again.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        if (_busy) return;
        _busy = true;
        IsEnabled = false;
        ErrorText.Text = "";
        try
        {
            await work();
        }
        catch (Exception exception)
        {
            LoggingBootstrapper.Report("First run", exception);
            ErrorText.Text = "Não foi possível concluir: " + exception.Message;
        }
        finally
        {
            _busy = false;
            IsEnabled = true;
        }
    }
}
