namespace Ixtevia.PingPro.Infrastructure.Persistence;

/// <summary>
/// Folders of one installation: the database and its side files under data, logs and backups
/// beside it.
/// </summary>
public sealed class AppPaths(string baseDirectory)
{
    public string BaseDirectory { get; } = baseDirectory;
    public string DataDirectory => Path.Combine(BaseDirectory, "data");
    public string LogsDirectory => Path.Combine(BaseDirectory, "logs");
    public string BackupsDirectory => Path.Combine(BaseDirectory, "backups");
    public string DatabasePath => Path.Combine(DataDirectory, "pingpro.db");

    /// <summary>ProgramData\Ixtevia\PingPro, shared by every Windows user of the machine.</summary>
    public static AppPaths Default() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixtevia", "PingPro"));
}
