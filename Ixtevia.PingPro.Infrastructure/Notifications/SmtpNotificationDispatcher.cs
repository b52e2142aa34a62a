using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Core.Notifications;
using MimeKit;

namespace Ixtevia.PingPro.Infrastructure.Notifications;

/// <summary>
/// Writes the test and alert messages in Portuguese and records every attempt in
/// <see cref="LastResult"/>. Failed sends are recorded and rethrown: the alerts page shows the
/// error of a test, and the notification queue swallows an alert's.
/// </summary>
public sealed class SmtpNotificationDispatcher(MailKitSmtpTransport transport) : INotificationDispatcher
{
    private const string NotConfigured = "Configure o SMTP antes de enviar o teste.";

    // Settings and password are swapped as one object, so a send on the alert worker never pairs
    // new settings with an old password.
    private volatile SmtpConfiguration? _configuration;

    public SmtpSendResult? LastResult { get; private set; }

    public void Configure(SmtpSettings settings, string password) => _configuration = new(settings, password);

    public void Disable() => _configuration = null;

    public async Task SendTestAsync(CancellationToken cancellationToken = default)
    {
        var configuration = _configuration;
        if (configuration is null)
        {
            Record(false, NotConfigured);
            throw new InvalidOperationException(NotConfigured);
        }
        await SendAsync(configuration, "Teste de alertas por e-mail",
            "Mensagem de teste: se você a recebeu, a configuração SMTP dos alertas está correta.",
            "Mensagem de teste enviada.", cancellationToken);
    }

    public Task SendDownAsync(MonitoredPoint point, MonitoringSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        // The state machine stamps the outage start in the snapshot; now is the nearest guess otherwise.
        var downAt = snapshot.Runtime.LastDownUtc ?? DateTimeOffset.UtcNow;
        return SendAlertAsync(point, "queda", $"Alerta de queda: {point.Name} ({point.Target})",
            $"O ponto {point.Name} ({point.Target}) ficou fora do ar em {Local(downAt)}.", cancellationToken);
    }

    public Task SendRestoredAsync(MonitoredPoint point, MonitoringSnapshot snapshot, TimeSpan downtime,
        CancellationToken cancellationToken = default)
    {
        var restoredAt = snapshot.Runtime.LastRestoredUtc ?? DateTimeOffset.UtcNow;
        var hours = (int)downtime.TotalHours;
        return SendAlertAsync(point, "restabelecimento", $"Ponto restabelecido: {point.Name} ({point.Target})",
            $"""
            O ponto {point.Name} ({point.Target}) foi restabelecido em {Local(restoredAt)}.
            Fora do ar desde {Local(restoredAt - downtime)}; tempo de indisponibilidade: {hours:00}:{downtime:mm\:ss}.
            """, cancellationToken);
    }

    private Task SendAlertAsync(MonitoredPoint point, string kind, string subject, string summary,
        CancellationToken cancellationToken)
    {
        var configuration = _configuration;
        // With SMTP off an alert is skipped, not failed; the result tells the page why none arrived.
        if (configuration is null)
        {
            Record(false, $"Alerta de {kind} de {point.Name} não enviado: SMTP não configurado.");
            return Task.CompletedTask;
        }
        var body = $"""
            {summary}

            Operadora: {point.OperatorName}
            Circuito: {point.CircuitId}
            Telefone da operadora: {point.OperatorPhone}
            Contrato: {point.ContractReference}
            Endereço: {point.Address}
            """;
        return SendAsync(configuration, subject, body, $"Alerta de {kind} de {point.Name} enviado.", cancellationToken);
    }

    private async Task SendAsync(SmtpConfiguration configuration, string subject, string body, string sent,
        CancellationToken cancellationToken)
    {
        try
        {
            var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = body } };
            message.From.Add(MailboxAddress.Parse(configuration.Settings.Sender));
            message.To.AddRange(configuration.Settings.RecipientList().Select(MailboxAddress.Parse));
            await transport.SendAsync(configuration.Settings, configuration.Password, message, cancellationToken);
            Record(true, sent);
        }
        catch (Exception error)
        {
            Record(false, $"Falha no envio: {error.Message}");
            throw;
        }
    }

    private void Record(bool success, string message) => LastResult = new(DateTimeOffset.UtcNow, success, message);

    private static string Local(DateTimeOffset time) => time.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");

    private sealed record SmtpConfiguration(SmtpSettings Settings, string Password);
}
