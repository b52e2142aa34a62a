/*
 * Defines outgoing notifications: a test message, a point-down alert carrying its snapshot, and a
 * restored alert that also carries the downtime duration.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixtevia.PingPro.Core.Domain;

namespace Ixtevia.PingPro.Core.Notifications;

public interface INotificationDispatcher
{
    Task SendTestAsync(CancellationToken cancellationToken = default);

    Task SendDownAsync(MonitoredPoint point, MonitoringSnapshot snapshot, CancellationToken cancellationToken = default);

    Task SendRestoredAsync(MonitoredPoint point, MonitoringSnapshot snapshot, TimeSpan downtime, CancellationToken cancellationToken = default);
}
