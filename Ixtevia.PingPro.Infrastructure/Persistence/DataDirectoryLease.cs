namespace Ixtevia.PingPro.Infrastructure.Persistence;

/// <summary>
/// One running copy per data folder: a lock file held open without sharing until disposed.
/// </summary>
public sealed class DataDirectoryLease : IDisposable
{
    // Windows reports a held file as a sharing or lock violation (HRESULT 0x80070020/21); on Linux
    // .NET takes an flock and reports EWOULDBLOCK (11) as the HResult of the IOException.
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);
    private const int LinuxWouldBlock = 11;

    private readonly FileStream _lockFile;

    private DataDirectoryLease(FileStream lockFile) => _lockFile = lockFile;

    /// <summary>
    /// Null when another process or handle holds the lease; errors of the folder itself propagate.
    /// </summary>
    public static DataDirectoryLease? TryAcquire(string baseDirectory)
    {
        Directory.CreateDirectory(baseDirectory);
        try
        {
            return new(new FileStream(Path.Combine(baseDirectory, "instance.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException exception) when (exception.HResult is SharingViolation or LockViolation
            || (!OperatingSystem.IsWindows() && exception.HResult == LinuxWouldBlock))
        {
            return null;
        }
    }

    public void Dispose() => _lockFile.Dispose();
}
