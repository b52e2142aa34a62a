/*
 * Drives a first-run wizard over the five titles, with Step kept between 0 and 4 by Next and Back.
 * FinishAsync is allowed only on the last step; it optionally starts monitoring through the
 * injected delegate, then records the auto-start choice and marks the wizard complete.
 */
using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Core.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtevia.PingPro.App.ViewModels;

public sealed class FirstRunViewModel(ISettingsRepository repository, Func<Task> start) : ObservableObject
{
    private readonly ISettingsRepository _repository = repository;
    private readonly Func<Task> _start = start;

    public int Step { get; private set; }
    public bool StartMonitoring { get; set; } = true;
    public string[] Titles { get; } =
    [
        "Bem-vindo ao LorvaDex",
        "Experimente por 7 dias",
        "Preferências essenciais",
        "Cadastre seus pontos",
        "Tudo pronto"
    ];

    public string Title => Titles[Step];

    public Task<bool> IsCompletedAsync() => _repository.GetAsync<bool>("firstRunCompleted");

    public void Next()
    {
        if (Step < 4)
        {
            Step++;
            // Notifies all properties so Title, derived from Step, refreshes.
            OnPropertyChanged(string.Empty);
        }
    }

    public void Back()
    {
        if (Step > 0)
        {
            Step--;
            OnPropertyChanged(string.Empty);
        }
    }

    public async Task FinishAsync()
    {
        if (Step != 4)
        {
            throw new InvalidOperationException("Conclua as etapas do assistente.");
        }

        if (StartMonitoring)
        {
            // Monitoring starts before anything is written; if the delegate throws, neither the
            // preference nor the completion flag is saved.
            await _start();
        }

        // Missing preferences fall back to defaults; the with expression copies the record
        // changing only AutoStartMonitoring.
        var preferences = await _repository.GetAsync<ApplicationPreferences>("application") ?? new ApplicationPreferences();
        await _repository.SetAsync("application", preferences with { AutoStartMonitoring = StartMonitoring });
        // Written last, so the wizard counts as completed only after the preference is stored.
        await _repository.SetAsync("firstRunCompleted", true);
    }
}
