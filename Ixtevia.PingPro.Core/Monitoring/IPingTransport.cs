/*
 * Abstracts sending one probe to a point and returning its result, with cancellation support.
 */
using System.Threading;
using System.Threading.Tasks;
using Ixtevia.PingPro.Core.Domain;

namespace Ixtevia.PingPro.Core.Monitoring;

public interface IPingTransport
{
    Task<PingTransportResult> ProbeAsync(MonitoredPoint point, CancellationToken cancellationToken);
}
