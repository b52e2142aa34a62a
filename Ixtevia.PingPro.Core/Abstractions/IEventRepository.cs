/*
 * Defines storage for availability events: appending them one at a time, querying a UTC time range
 * with an optional point filter, and deleting entries older than a cutoff. Callers can also read
 * the oldest stored timestamp, clear all entries, or count them. The oldest-timestamp result is
 * nullable, so callers must handle a store with nothing to report.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtevia.PingPro.Core.Domain;

namespace Ixtevia.PingPro.Core.Abstractions;

public interface IEventRepository
{
    Task AppendAsync(AvailabilityEvent entry, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AvailabilityEvent>> QueryAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        Guid? pointId = null,
        CancellationToken cancellationToken = default);

    Task DeleteOlderThanAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken = default);

    Task<DateTimeOffset?> GetOldestTimestampAsync(CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);

    Task<long> CountAsync(CancellationToken cancellationToken = default);
}
