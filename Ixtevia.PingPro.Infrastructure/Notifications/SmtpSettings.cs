using System.Net.Mail;

namespace Ixtevia.PingPro.Infrastructure.Notifications;

/// <summary>
/// SMTP configuration stored under the "smtp" setting; the password is kept apart by
/// <see cref="SmtpSecretStore"/>.
/// </summary>
public sealed record SmtpSettings
{
    public string Host { get; init; } = "";
    public int Port { get; init; } = 587;
    public string UserName { get; init; } = "";
    public string Sender { get; init; } = "";
    /// <summary>One or more addresses separated by ';' or ','.</summary>
    public string Recipients { get; init; } = "";
    public SmtpSecurityMode SecurityMode { get; init; } = SmtpSecurityMode.StartTls;

    /// <summary>Throws with a message the alerts page shows as is.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Host))
            throw new ArgumentException("Informe o servidor SMTP.");
        if (Port is < 1 or > 65535)
            throw new ArgumentException("A porta SMTP deve estar entre 1 e 65535.");
        if (!MailAddress.TryCreate(Sender, out _))
            throw new ArgumentException("Informe um endereço de e-mail válido para o remetente.");
        var recipients = RecipientList();
        if (recipients.Length == 0)
            throw new ArgumentException("Informe ao menos um destinatário.");
        if (recipients.FirstOrDefault(recipient => !MailAddress.TryCreate(recipient, out _)) is { } invalid)
            throw new ArgumentException($"Destinatário inválido: {invalid}.");
    }

    internal string[] RecipientList() =>
        Recipients.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
