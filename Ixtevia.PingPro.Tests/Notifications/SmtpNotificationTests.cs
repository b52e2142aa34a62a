/*
 * Sends real mail through the MailKit transport to an in-process netDumbster SMTP server on
 * loopback, then parses what arrived with MimeKit to check subjects, recipients and body text.
 * Each test builds settings for the server's port, or for a port with no listener, and configures
 * the shared dispatcher before sending; the tests check LastResult for both successful and failed
 * attempts. Alert tests go through the availability notification service and read the mailbox only
 * after awaiting its disposal, relying on that to finish the queued sends.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Infrastructure.Notifications;
using MimeKit;
using netDumbster.smtp;

namespace Ixtevia.PingPro.Tests.Notifications;

public sealed class SmtpNotificationTests : IDisposable
{
    private readonly SimpleSmtpServer _server = Configuration.Configure().WithAddress(IPAddress.Loopback).Build();
    private readonly SmtpNotificationDispatcher _dispatcher = new(new MailKitSmtpTransport());

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Security is off to match the plain test server; the recipients are given as one
    /// semicolon-separated list.
    /// </summary>
    private static SmtpSettings Settings(int port) => new()
    {
        Host = "127.0.0.1", Port = port, Sender = "alertas@example.com",
        Recipients = "noc@example.com; plantao@example.com", SecurityMode = SmtpSecurityMode.None
    };

    // As the state machine raises it: the snapshot of the point when the outage opened.
    private static AvailabilityEvent Down(MonitoredPoint point) => new()
    {
        Id = Guid.NewGuid(), DownAtUtc = DateTimeOffset.UtcNow.AddMinutes(-13),
        Snapshot = new MonitoringSnapshot(point, new PointRuntimeState { PointId = point.Id })
    };

    private MimeMessage[] Received() =>
        [.. _server.ReceivedEmail.Select(mail => MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(mail.Data))))];

    [Fact]
    public async Task Test_message_reaches_every_recipient()
    {
        var settings = Settings(_server.Configuration.Port);
        settings.Validate();
        _dispatcher.Configure(settings, "");

        await _dispatcher.SendTestAsync();

        var message = Assert.Single(Received());
        Assert.Contains("Teste", message.Subject);
        // Both addresses from the semicolon list end up in To.
        Assert.Equal(2, message.To.Count);
        Assert.True(_dispatcher.LastResult!.Success);
    }

    [Fact]
    public async Task Outage_and_recovery_alerts_carry_operator_data_and_points_without_alerts_send_nothing()
    {
        var point = MonitoredPoint.Create("Loja Centro", "10.0.0.1") with
        {
            OperatorName = "Vivo", CircuitId = "CIR-42", OperatorPhone = "0800 123",
            ContractReference = "CT-9", Address = "Rua A, 10"
        };
        _dispatcher.Configure(Settings(_server.Configuration.Port), "");
        var down = Down(point);

        await using (var service = new AvailabilityNotificationService(_dispatcher))
        {
            service.Enqueue(down);
            // This point has alerts turned off, so the three queued events produce only two
            // messages.
            service.Enqueue(Down(MonitoredPoint.Create("Depósito", "10.0.0.2") with { AlertsEnabled = false }));
            // Restored 12 min 30 s after the outage opened; the body shows that span as 00:12:30.
            service.Enqueue(down with { RestoredAtUtc = down.DownAtUtc.AddMinutes(12).AddSeconds(30) });
        }

        var messages = Received();
        Assert.Equal(2, messages.Length);
        Assert.Single(messages, m => m.Subject!.Contains("queda"));
        var restored = Assert.Single(messages, m => m.Subject!.Contains("restabelecido"));
        Assert.Contains("00:12:30", restored.TextBody);
        foreach (var message in messages)
            foreach (var expected in new[] { "Loja Centro", "10.0.0.1", "Vivo", "CIR-42", "0800 123", "CT-9", "Rua A, 10" })
                Assert.Contains(expected, message.TextBody);
    }

    [Fact]
    public async Task Unreachable_server_is_recorded_without_stopping_the_queue_and_fails_the_test()
    {
        // Binding to port 0 and stopping at once gives a port with nothing listening, so
        // connecting to it fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _dispatcher.Configure(Settings(closedPort), "");

        var service = new AvailabilityNotificationService(_dispatcher);
        service.Enqueue(Down(MonitoredPoint.Create("Loja", "10.0.0.1")));
        await service.DisposeAsync();

        // The queued alert's failure is recorded in LastResult without an exception escaping
        // disposal, while the test send raises its failure.
        Assert.False(_dispatcher.LastResult!.Success);
        await Assert.ThrowsAnyAsync<Exception>(() => _dispatcher.SendTestAsync());
    }

    [Fact]
    public async Task Unconfigured_dispatcher_refuses_the_test_and_skips_alerts()
    {
        // Before Configure, the test send throws, while an alert is skipped, recorded as a failure
        // and never reaches the server.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _dispatcher.SendTestAsync());
        Assert.Contains("Configure o SMTP", error.Message);

        var down = Down(MonitoredPoint.Create("Loja", "10.0.0.1"));
        await _dispatcher.SendDownAsync(down.Snapshot.Point, down.Snapshot);
        Assert.False(_dispatcher.LastResult!.Success);
        Assert.Equal(0, _server.ReceivedEmailCount);
    }

    [Fact]
    public void Validate_refuses_a_sender_or_recipient_that_is_not_an_address()
    {
        Assert.Throws<ArgumentException>(() => (Settings(25) with { Sender = "alertas" }).Validate());
        // Any single list entry that is not an address rejects the whole recipient list.
        Assert.Throws<ArgumentException>(() => (Settings(25) with { Recipients = "noc@example.com, plantão" }).Validate());
    }
}
