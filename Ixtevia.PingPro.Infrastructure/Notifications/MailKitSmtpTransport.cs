using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Ixtevia.PingPro.Infrastructure.Notifications;

/// <summary>Sends one message per connection; alerts are rare, so no connection is kept open.</summary>
public sealed class MailKitSmtpTransport
{
    public async Task SendAsync(SmtpSettings settings, string password, MimeMessage message,
        CancellationToken cancellationToken = default)
    {
        using var client = new SmtpClient();
        var options = settings.SecurityMode switch
        {
            SmtpSecurityMode.SslOnConnect => SecureSocketOptions.SslOnConnect,
            SmtpSecurityMode.None => SecureSocketOptions.None,
            _ => SecureSocketOptions.StartTls
        };
        await client.ConnectAsync(settings.Host, settings.Port, options, cancellationToken);
        // Relays without authentication are configured with an empty user name.
        if (settings.UserName.Length > 0)
            await client.AuthenticateAsync(settings.UserName, password, cancellationToken);
        await client.SendAsync(message, cancellationToken);
        await client.DisconnectAsync(true, cancellationToken);
    }
}
