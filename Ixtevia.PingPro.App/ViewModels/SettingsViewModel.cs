/*
 * Holds editable copies of application preferences and monitoring thresholds for a settings
 * screen, read from and written back to a key-based settings repository. InitializeAsync loads the
 * "application" and "monitoring" entries, falling back to new instances when absent, and copies
 * them into the observable properties. SaveAsync validates the current values, writes both
 * entries, records the saved snapshot and then awaits the apply callback. Until InitializeAsync
 * runs, the properties keep their field defaults and SavedPreferences is a default instance.
 */
using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Core.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtevia.PingPro.App.ViewModels;

public sealed partial class SettingsViewModel(ISettingsRepository repository, Func<Task> apply) : ObservableObject
{
    private readonly ISettingsRepository _repository = repository;
    private readonly Func<Task> _apply = apply;
    [ObservableProperty] private ThemePreference _theme = ThemePreference.System;
    [ObservableProperty] private bool _autoStartMonitoring = true;
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _startMinimized;
    [ObservableProperty] private bool _closeToTray = true;
    [ObservableProperty] private bool _updateChecksEnabled = true;
    [ObservableProperty] private int _defaultIntervalMs = 5000;
    [ObservableProperty] private int _defaultTimeoutMs = 2000;
    [ObservableProperty] private int _failuresToOffline = 3;
    [ObservableProperty] private int _successesToRecover = 2;
    /// <summary>
    /// A fresh object is built from the current property values on each read, so it reflects
    /// unsaved edits; the two monitoring thresholds are not part of it and are stored under a
    /// separate key.
    /// </summary>
    public ApplicationPreferences Preferences => new() { Theme = Theme, AutoStartMonitoring = AutoStartMonitoring, StartWithWindows = StartWithWindows, StartMinimized = StartMinimized, CloseToTray = CloseToTray, UpdateChecksEnabled = UpdateChecksEnabled, DefaultIntervalMs = DefaultIntervalMs, DefaultTimeoutMs = DefaultTimeoutMs };
    /// <summary>
    /// Snapshot of the last loaded or successfully saved preferences.
    /// </summary>
    public ApplicationPreferences SavedPreferences { get; private set; } = new();
    public async Task InitializeAsync()
    {
        ApplicationPreferences preferences = await _repository.GetAsync<ApplicationPreferences>("application") ?? new ApplicationPreferences();
        // Stored data passes through Validate before it reaches the bound properties.
        preferences.Validate();
        SavedPreferences = preferences;
        Theme = preferences.Theme;
        AutoStartMonitoring = preferences.AutoStartMonitoring;
        StartWithWindows = preferences.StartWithWindows;
        StartMinimized = preferences.StartMinimized;
        CloseToTray = preferences.CloseToTray;
        UpdateChecksEnabled = preferences.UpdateChecksEnabled;
        DefaultIntervalMs = preferences.DefaultIntervalMs;
        DefaultTimeoutMs = preferences.DefaultTimeoutMs;
        MonitoringSettings monitoring = await _repository.GetAsync<MonitoringSettings>("monitoring") ?? new MonitoringSettings();
        FailuresToOffline = monitoring.FailuresToOffline;
        SuccessesToRecover = monitoring.SuccessesToRecover;
    }
    public async Task SaveAsync()
    {
        ApplicationPreferences preferences = Preferences;
        preferences.Validate();
        // Checked before any write, so a value such as 0 or 101 throws and neither entry is
        // stored.
        if (FailuresToOffline is < 1 or > 100 || SuccessesToRecover is < 1 or > 100)
            throw new ArgumentException("Informe entre 1 e 100 falhas/sucessos consecutivos.");
        // Re-read so that the with expression keeps any other stored MonitoringSettings values and
        // replaces only the two thresholds.
        MonitoringSettings monitoring = await _repository.GetAsync<MonitoringSettings>("monitoring") ?? new MonitoringSettings();
        await _repository.SetAsync("application", preferences);
        await _repository.SetAsync("monitoring", monitoring with { FailuresToOffline = FailuresToOffline, SuccessesToRecover = SuccessesToRecover });
        // Set only after both writes succeed, and apply runs last, so a failed write leaves
        // SavedPreferences unchanged and apply is never called.
        SavedPreferences = preferences; await _apply();
    }
}
