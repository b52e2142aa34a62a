using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Ixtevia.PingPro.Infrastructure.Notifications;

/// <summary>
/// The SMTP password, protected with DPAPI for the current Windows user, in a file of its own:
/// it never enters the database, so a backup does not carry it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SmtpSecretStore(string directory)
{
    private readonly string _path = Path.Combine(directory, "smtp-password.bin");

    /// <summary>"" when no password was ever saved.</summary>
    public async Task<string> LoadAsync()
    {
        if (!File.Exists(_path)) return "";
        var protectedBytes = await File.ReadAllBytesAsync(_path);
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// The new password replaces the stored one only after <paramref name="commit"/> (saving the
    /// settings) succeeds, so settings and password never come from two different saves.
    /// </summary>
    public async Task SaveWithCommitAsync(string password, Func<Task> commit)
    {
        Directory.CreateDirectory(directory);
        var pending = _path + ".tmp";
        await File.WriteAllBytesAsync(pending,
            ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        try
        {
            await commit();
        }
        catch
        {
            File.Delete(pending);
            throw;
        }
        File.Move(pending, _path, overwrite: true);
    }
}
