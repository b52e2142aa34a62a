using Ixtevia.PingPro.Core.Abstractions;

namespace Ixtevia.PingPro.Tests;

/// <summary>A fresh folder under the system temp folder, deleted with everything in it.</summary>
public sealed class TempDirectory : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("pingpro-test-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); }
        catch (IOException) { /* A file still open elsewhere; the system temp cleanup takes it. */ }
    }
}

/// <summary>A clock that moves only when the test sets it.</summary>
public sealed class TestClock(DateTimeOffset start) : IClock
{
    public DateTimeOffset UtcNow { get; set; } = start;
}
