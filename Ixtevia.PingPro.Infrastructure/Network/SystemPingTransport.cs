using System.Net.NetworkInformation;
using System.Net.Sockets;
using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Core.Monitoring;

namespace Ixtevia.PingPro.Infrastructure.Network;

/// <summary>
/// ICMP echo through the system's Ping. A host that does not answer or does not resolve is a
/// failed result with an error code; only cancellation throws.
/// </summary>
public sealed class SystemPingTransport : IPingTransport
{
    public async Task<PingTransportResult> ProbeAsync(MonitoredPoint point, CancellationToken cancellationToken)
    {
        using var ping = new Ping();
        try
        {
            // Options are passed so that the reply carries them (its TTL); without them Linux leaves Options null.
            var reply = await ping.SendPingAsync(point.Target, TimeSpan.FromMilliseconds(point.TimeoutMs),
                new byte[point.PayloadSize], new PingOptions(), cancellationToken);
            return reply.Status == IPStatus.Success
                ? new(true, reply.RoundtripTime, reply.Options?.Ttl, null)
                : new(false, null, null, reply.Status.ToString());
        }
        // An unknown or unreachable host arrives as a PingException around the socket's error.
        catch (PingException error) when (!cancellationToken.IsCancellationRequested)
        {
            return new(false, null, null, error.InnerException is SocketException socket
                ? socket.SocketErrorCode.ToString()
                : nameof(PingException));
        }
    }
}
