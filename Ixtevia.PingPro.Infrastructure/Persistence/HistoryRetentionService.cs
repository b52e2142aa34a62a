using Ixtevia.PingPro.Core.Abstractions;

namespace Ixtevia.PingPro.Infrastructure.Persistence;

/// <summary>Trims closed outages older than the chosen number of days.</summary>
public sealed class HistoryRetentionService(IEventRepository repository)
{
    public Task ApplyAsync(int? days, DateTimeOffset nowUtc) =>
        days is { } kept ? repository.DeleteOlderThanAsync(nowUtc.AddDays(-kept)) : Task.CompletedTask;
}
