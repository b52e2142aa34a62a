/*
 * Holds the main window's shell state: the page shown, the highlighted section, a status line and
 * the monitoring run state shown in the header. NavigateCommand maps a section name to a child
 * view model. Settings, License, Alerts, History and Recovery are assigned from outside after
 * construction, so they may be null when a page is requested. ShowStatusCommand resets
 * Monitoring's filters and then navigates through NavigateCommand.
 */
using Ixtevia.PingPro.Core.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ixtevia.PingPro.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    public string VersionText => $"Versão {typeof(MainViewModel).Assembly.GetName().Version?.ToString(3)}";

    public SettingsViewModel Settings { get; set; } = null!;
    /// <summary>
    /// While this is set, every navigation shows Recovery instead of the requested page.
    /// </summary>
    public RecoveryViewModel? Recovery { get; set; }
    private LicenseViewModel _license = null!;
    public LicenseViewModel License { get => _license; set => SetProperty(ref _license, value); }
    public AlertsViewModel Alerts { get; set; } = null!;
    public HistoryViewModel History { get; set; } = null!;

    private object? _currentPage;
    public object? CurrentPage { get => _currentPage; set => SetProperty(ref _currentPage, value); }

    private string _activeSection = "Monitoramento";
    public string ActiveSection { get => _activeSection; private set => SetProperty(ref _activeSection, value); }

    private string _statusMessage = "Pronto";
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

    public DashboardViewModel Dashboard { get; } = new();
    public MonitoringViewModel Monitoring { get; } = new([]);

    private bool _isMonitoringRunning;
    private DateTimeOffset? _startedAt;
    private DateTimeOffset? _lastRefresh;
    public bool IsMonitoringRunning => _isMonitoringRunning;
    public string MonitoringStateText => _isMonitoringRunning ? "Monitoramento em execução" : "Monitoramento pausado";
    public string MonitoringStateColor => _isMonitoringRunning ? "#12AA46" : "#D59118";
    public string MonitoringStartedText => _startedAt is { } started ? $"Iniciado em {started.ToLocalTime():dd/MM/yyyy 'às' HH:mm}" : "Pronto para iniciar";
    public DateTimeOffset? LastRefresh { get => _lastRefresh; set => SetProperty(ref _lastRefresh, value); }

    public void SetMonitoringState(bool running)
    {
        // The start time is taken only on a stopped-to-running change, so repeated true calls keep
        // the first time, and pausing keeps it too.
        if (running && !_isMonitoringRunning) _startedAt = DateTimeOffset.Now;
        _isMonitoringRunning = running;
        // The derived properties have no setters, so their change notifications must be raised
        // here by hand.
        OnPropertyChanged(nameof(IsMonitoringRunning));
        OnPropertyChanged(nameof(MonitoringStateText));
        OnPropertyChanged(nameof(MonitoringStateColor));
        OnPropertyChanged(nameof(MonitoringStartedText));
    }

    public RelayCommand<string?> NavigateCommand { get; }
    public RelayCommand<PointStatus?> ShowStatusCommand { get; }

    public MainViewModel()
    {
        // A tela operacional abre por padrão.
        _currentPage = Monitoring;
        NavigateCommand = new RelayCommand<string?>(page =>
        {
            ActiveSection = page ?? "Monitoramento";
            // These three sections share one MonitoringViewModel and differ only by Workspace;
            // other sections leave Workspace unchanged.
            if (page is "Monitoramento" or "Pontos" or "Relatórios") Monitoring.Workspace = page;
            // An unassigned child fails its guard and falls to PendingPage. A null page sets
            // ActiveSection to "Monitoramento" but matches no section case, so it shows
            // PendingPage("LorvaDex").
            CurrentPage = (object?)Recovery ?? page switch
            {
                "Configurações" when Settings is not null => Settings,
                "Licença / Sobre" when License is not null => License,
                "Alertas" when Alerts is not null => Alerts,
                "Dashboard" => Dashboard,
                "Monitoramento" or "Pontos" or "Relatórios" => Monitoring,
                "Histórico" when History is not null => History,
                _ => new PendingPage(page ?? "LorvaDex")
            };
        });
        ShowStatusCommand = new RelayCommand<PointStatus?>(status =>
        {
            Monitoring.StatusFilter = status;
            // Clearing search, operator and scope leaves the chosen status as the only filter.
            Monitoring.SearchText = string.Empty;
            Monitoring.OperatorFilter = string.Empty;
            Monitoring.PointScope = "Todos os pontos";
            NavigateCommand.Execute("Monitoramento");
        });
    }
}
