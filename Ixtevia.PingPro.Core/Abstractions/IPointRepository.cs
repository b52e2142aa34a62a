/*
 * Defines persistence for monitored points: loading all of them, inserting or updating one, and
 * deleting one by id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtevia.PingPro.Core.Domain;

namespace Ixtevia.PingPro.Core.Abstractions;

public interface IPointRepository
{
    Task<IReadOnlyList<MonitoredPoint>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// One call covers both saving a new point and saving edits to an existing one.
    /// </summary>
    Task UpsertAsync(MonitoredPoint point, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
