using System.Collections.ObjectModel;
using Ixtevia.PingPro.Infrastructure.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtevia.PingPro.App.ViewModels;

/// <summary>
/// Recovery page shown instead of the program when the database fails its integrity check;
/// `restored` composes the program again once a backup is back in place.
/// </summary>
public sealed partial class RecoveryViewModel(DatabaseMaintenance maintenance, Func<Task> restored) : ObservableObject
{
    private readonly DatabaseMaintenance _maintenance = maintenance;
    private readonly Func<Task> _restored = restored;

    [ObservableProperty] private string? _selectedBackup;
    [ObservableProperty] private string _message = "O banco local não passou na verificação de integridade. Escolha um backup para restaurar.";

    public ObservableCollection<string> Backups { get; } = [];

    public async Task LoadAsync()
    {
        // The folder is read off the UI thread; ListBackups already gives the newest first.
        var backups = await Task.Run(_maintenance.ListBackups);
        Backups.Clear();
        foreach (var backup in backups) Backups.Add(backup);
        SelectedBackup = Backups.FirstOrDefault();
        if (SelectedBackup is null) Message = "Nenhum backup encontrado. Use Escolher para indicar um arquivo de backup.";
    }

    public async Task RestoreAsync()
    {
        if (SelectedBackup is not { } path)
        {
            Message = "Selecione um backup para restaurar.";
            return;
        }

        var kept = await _maintenance.RestoreAsync(path);
        Message = $"Backup restaurado. O banco anterior foi mantido em {kept}.";
        // Composing runs last, so a failed restore never opens the program over the damaged file.
        await _restored();
    }
}
