using System.Windows;
using Ixtevia.PingPro.App.ViewModels;
using Ixtevia.PingPro.App.Views;
using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Infrastructure.Diagnostics;
using Ixtevia.PingPro.Infrastructure.Persistence;
using Ixtevia.PingPro.Infrastructure.Reporting;
using Microsoft.Win32;

namespace Ixtevia.PingPro.App.Services;

/// <summary>
/// The data actions of MonitoringView. Each one runs alone under the shell's
/// DataOperationInProgress flag and ends with its outcome or error in the status bar.
/// </summary>
public sealed class DataPortabilityActions(MainWindow window)
{
    private readonly MainWindow _window = window;

    private MainViewModel ViewModel => _window.ViewModel;

    public Task GenerateReportsAsync() => RunAsync("Relatórios", "Não foi possível gerar os relatórios: ", async () =>
    {
        if (Selection() is not { } selection) return;
        var dialog = new OpenFolderDialog { Title = "Pasta dos relatórios" };
        if (dialog.ShowDialog(_window) != true) return;
        var files = await OperatorReportBuilder.WriteReportsAsync(selection, dialog.FolderName);
        ViewModel.StatusMessage = $"{files.Count} relatório(s) gerado(s) em {dialog.FolderName}.";
    });

    /// <summary>Synchronous work: RunAsync completes before it returns, its errors already shown.</summary>
    public void CopySummary() => _ = RunAsync("Summary", "Não foi possível copiar o resumo: ", () =>
    {
        if (Selection() is { } selection)
        {
            new ClipboardService().Copy(OperatorReportBuilder.BuildSummary(selection));
            ViewModel.StatusMessage = $"Resumo de {selection.Count} ponto(s) copiado para a área de transferência.";
        }
        return Task.CompletedTask;
    });

    public Task ImportPointsAsync() => RunAsync("Import", "Não foi possível importar os pontos: ", async () =>
    {
        if (Composition() is not { } composition) return;
        var dialog = new OpenFileDialog { Filter = "Pontos CSV|*.csv" };
        if (dialog.ShowDialog(_window) != true) return;
        // The whole file is read before anything is stored, so a bad row imports nothing.
        var points = await PointsCsv.ImportAsync(dialog.FileName);
        await composition.ImportPointsAsync(points);
        ViewModel.StatusMessage = $"{points.Count} ponto(s) importado(s).";
    });

    public Task ExportPointsAsync() => RunAsync("Export", "Não foi possível exportar os pontos: ", async () =>
    {
        if (Composition() is not { } composition) return;
        var dialog = new SaveFileDialog { Filter = "Pontos CSV|*.csv", FileName = "pontos.csv" };
        if (dialog.ShowDialog(_window) != true) return;
        var points = await composition.Points.GetAllAsync();
        await PointsCsv.ExportAsync(dialog.FileName, points);
        ViewModel.StatusMessage = $"{points.Count} ponto(s) exportado(s) para {dialog.FileName}.";
    });

    public Task ExportBackupAsync() => RunAsync("Backup export", "Não foi possível exportar o backup: ", async () =>
    {
        if (Composition() is not { } composition) return;
        var dialog = new SaveFileDialog { Filter = "Backup SQLite|*.db", FileName = $"backup-{DateTime.Now:yyyyMMdd-HHmm}.db" };
        if (dialog.ShowDialog(_window) != true) return;
        await new DatabaseMaintenance(composition.Paths).ExportBackupAsync(dialog.FileName);
        ViewModel.StatusMessage = $"Backup exportado para {dialog.FileName}.";
    });

    public Task RestoreBackupAsync() => RunAsync("Backup restore", "Não foi possível reabrir os dados locais: ", async () =>
    {
        if (Composition() is not { } composition) return;
        var dialog = new OpenFileDialog { Filter = "Backup SQLite|*.db" };
        if (dialog.ShowDialog(_window) != true) return;
        if (MessageBox.Show(_window,
                "Restaurar este backup? O monitoramento será interrompido e o banco atual será preservado em arquivo separado.",
                "Restaurar backup", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        var maintenance = new DatabaseMaintenance(composition.Paths);
        // The composition holds the database open and writes to it, so it is stopped first. Every
        // stage of its disposal runs and logs its own failure, so one is not a reason to stop here.
        try { await composition.DisposeAsync(); }
        catch (Exception) { }
        _window.Composition = null;
        ViewModel.SetMonitoringState(false);
        string outcome;
        try
        {
            var kept = await maintenance.RestoreAsync(dialog.FileName);
            outcome = $"Backup restaurado. O banco anterior foi mantido em {kept}. Inicie o monitoramento novamente.";
        }
        catch (Exception exception)
        {
            LoggingBootstrapper.Report("Backup restore", exception);
            outcome = "Não foi possível restaurar o backup: " + exception.Message + " Os dados atuais foram reabertos.";
        }
        // Composed again whatever the restore did, so the program keeps working on whichever
        // database is in place.
        _window.Composition = await AppCompositionRoot.CreateAsync(ViewModel);
        ViewModel.StatusMessage = outcome;
    });

    /// <summary>
    /// The dialogs and the work run inside the flag, so a second click while one is open does
    /// nothing.
    /// </summary>
    private async Task RunAsync(string context, string failure, Func<Task> action)
    {
        if (_window.DataOperationInProgress) return;
        _window.DataOperationInProgress = true;
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            LoggingBootstrapper.Report(context, exception);
            ViewModel.StatusMessage = failure + exception.Message;
        }
        finally
        {
            _window.DataOperationInProgress = false;
        }
    }

    private IReadOnlyList<MonitoringSnapshot>? Selection()
    {
        var selection = ViewModel.Monitoring.ReportSelection;
        if (selection.Count > 0) return selection;
        ViewModel.StatusMessage = "Selecione os pontos na lista para gerar o relatório ou copiar o resumo.";
        return null;
    }

    /// <summary>Null while recovery is pending or startup failed; the user is told why.</summary>
    private AppCompositionRoot? Composition()
    {
        if (_window.Composition is null)
            ViewModel.StatusMessage = "Dados locais indisponíveis: conclua a recuperação ou reinicie o aplicativo.";
        return _window.Composition;
    }
}
