/*
 * Exposes license state for binding by reading it straight from the gate, and imports a license
 * through the supplied delegate. After an import, the result message is shown and the status is
 * refreshed.
 */
using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Infrastructure.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtevia.PingPro.App.ViewModels;

public sealed record PendingPage(string Title);

public sealed class LicenseViewModel : ObservableObject
{
    private readonly ILicenseGate gate;
    private readonly Func<string, Task<LicenseVerification>> import;
    private string _importMessage = "";

    public LicenseViewModel(ILicenseGate gate, Func<string, Task<LicenseVerification>> import) { this.gate = gate; this.import = import; }
    public string InstallationId => gate.InstallationId;
    public string StatusText => gate.StatusText;
    public int? TrialDaysRemaining => gate.TrialDaysRemaining;
    public string ImportMessage { get => _importMessage; set => SetProperty(ref _importMessage, value); }
    public async Task ImportAsync(string json) { ImportMessage = (await import(json)).Message; Refresh(); }
    /// <summary>
    /// The gate values change outside this class, so their notifications are raised by hand;
    /// InstallationId is not re-announced.
    /// </summary>
    public void Refresh() { OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(TrialDaysRemaining)); }
}
