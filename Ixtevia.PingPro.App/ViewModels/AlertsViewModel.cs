/*
 * Loads stored SMTP settings into bindable properties, saves edited values along with the
 * password, and configures the notification dispatcher used for alerts and test sends.
 * InitializeAsync disables the dispatcher first and re-enables it only after both the settings and
 * the protected password load, so a missing configuration, a restored backup awaiting a password,
 * or a load failure all leave sending off. SaveAsync reads the same "smtp.requiresPassword" flag,
 * stores secret and settings together, then clears the flag and reconfigures the dispatcher.
 * TestAsync sends through the dispatcher and then calls RefreshResult, which copies the
 * dispatcher's last result into LastSendStatus.
 */
using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Infrastructure.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Threading.Tasks;

namespace Ixtevia.PingPro.App.ViewModels;

public sealed partial class AlertsViewModel(
    ISettingsRepository settings,
    SmtpSecretStore secrets,
    SmtpNotificationDispatcher dispatcher) : ObservableObject
{
    private readonly ISettingsRepository _settings = settings;
    private readonly SmtpSecretStore _secrets = secrets;
    private readonly SmtpNotificationDispatcher _dispatcher = dispatcher;

    [ObservableProperty] private string _host = "";
    [ObservableProperty] private int _port = 587;
    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private string _sender = "";
    [ObservableProperty] private string _recipients = "";
    [ObservableProperty] private SmtpSecurityMode _securityMode;
    [ObservableProperty] private bool _hasSavedPassword;
    [ObservableProperty] private string _statusMessage = "Configure o SMTP do seu provedor para receber alertas.";
    [ObservableProperty] private string _lastSendStatus = "Nenhum envio nesta sessão.";
    public SmtpSecurityMode[] SecurityModes { get; } = Enum.GetValues<SmtpSecurityMode>();

    public async Task InitializeAsync()
    {
        // Disabling before anything is read means every early return or failure below leaves
        // alerts off.
        _dispatcher.Disable();
        var configuration = await _settings.GetAsync<SmtpSettings>("smtp");
        if (configuration is null)
        {
            return;
        }

        Host = configuration.Host;
        Port = configuration.Port;
        UserName = configuration.UserName;
        Sender = configuration.Sender;
        Recipients = configuration.Recipients;
        SecurityMode = configuration.SecurityMode;
        // After a backup restore the flag is set and the stored secret is not read, so the
        // dispatcher stays disabled until SaveAsync receives a new password.
        if (await _settings.GetAsync<bool>("smtp.requiresPassword"))
        {
            HasSavedPassword = false;
            StatusMessage = "Backup restaurado: informe novamente a senha SMTP e salve.";
            return;
        }

        try
        {
            var password = await _secrets.LoadAsync();
            // An empty stored password counts as no saved password.
            HasSavedPassword = password.Length > 0;
            _dispatcher.Configure(configuration, password);
        }
        catch (Exception)
        {
            // Configure is not reached here, so the dispatcher remains disabled from the first
            // step.
            StatusMessage = "Não foi possível carregar a configuração protegida. Informe a senha e salve novamente.";
        }
    }

    public async Task SaveAsync(string password)
    {
        var configuration = new SmtpSettings
        {
            Host = Host.Trim(),
            Port = Port,
            UserName = UserName.Trim(),
            Sender = Sender.Trim(),
            Recipients = Recipients.Trim(),
            SecurityMode = SecurityMode
        };
        // Runs before any storage call, so if it throws, nothing is saved.
        configuration.Validate();
        var missingSecret = await _settings.GetAsync<bool>("smtp.requiresPassword");
        // With the restore flag set, an empty password is rejected only when a user name is given;
        // a configuration without a user name proceeds with an empty password.
        if (missingSecret && string.IsNullOrEmpty(password) && !string.IsNullOrWhiteSpace(configuration.UserName))
        {
            throw new ArgumentException("Informe novamente a senha SMTP após restaurar um backup.");
        }
        // Example: empty input and no flag reuses the stored secret; empty input with the flag
        // gives ""; any typed text is used as given.
        var effectivePassword = string.IsNullOrEmpty(password)
            ? missingSecret ? "" : await _secrets.LoadAsync()
            : password;

        // The settings write runs as the commit callback of the secret store rather than as a
        // separate call, and the flag is cleared only if this await completes without throwing.
        await _secrets.SaveWithCommitAsync(effectivePassword, () => _settings.SetAsync("smtp", configuration));
        await _settings.SetAsync("smtp.requiresPassword", false);
        _dispatcher.Configure(configuration, effectivePassword);
        HasSavedPassword = effectivePassword.Length > 0;
        StatusMessage = "Configuração salva. Senha vazia mantém a senha já armazenada.";
    }

    public async Task TestAsync()
    {
        await _dispatcher.SendTestAsync();
        RefreshResult();
    }

    public void RefreshResult()
    {
        var result = _dispatcher.LastResult;
        if (result is not null)
        {
            // Keeps the previous text when the dispatcher has no result yet; the UTC time is shown
            // in local time.
            LastSendStatus = $"{result.AtUtc.ToLocalTime():dd/MM/yyyy HH:mm:ss} · {result.Message}";
        }
    }
}
