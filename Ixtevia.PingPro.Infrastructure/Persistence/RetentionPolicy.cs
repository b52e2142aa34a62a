namespace Ixtevia.PingPro.Infrastructure.Persistence;

/// <summary>The saved history retention; null days keeps every event.</summary>
public sealed record RetentionPolicy(int? Days);
