namespace Ixtevia.PingPro.Infrastructure.Notifications;

/// <summary>
/// How the connection to the SMTP server is secured. Stored as a number, so StartTls (0) stays
/// first: it is what settings saved without a choice hold.
/// </summary>
public enum SmtpSecurityMode
{
    StartTls,
    SslOnConnect,
    None
}
