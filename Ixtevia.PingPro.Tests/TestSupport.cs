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

public static class TestSupport
{
    /// <summary>The vendor's public key as the App embeds it; no matching private key exists here.</summary>
    public const string VendorPublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA6A/PT9nO7XP+XQ52fI7E\nFrGczKAOGA4POmdN9j+QpEcUggiGel3F/ZCd2jd73yY81jcfiUZEJiezXNCTpByd\n5UF3pFegnVV84dxKVASDaIZNcDeI/tZynBEVOV6xsv0WAXT1a5XeclI4RDQ8eVfJ\nqDwXtr/FLvEHdX9hlUxjcdnUVZN1Muv8gaBKjd22RHqTbYEbW87a252TQhyjUE8y\n+vXVliublTTy+6PVifG5tQ6ms4CUa++uBGp+LrPP84fdCgPOhhcveORGy075C+kR\ndhpYGUvjpGaOLg0uJ7T19BGKCqknCCQioY5x1G35U9t2HZgTfA+fOZywtuCLax9t\nG6n+Y8SJK1+Ue3mLQZ23x2jODr9hnXbxXkRq8vI8CT8xCEJTJ33Fp4rDKVGkyZBo\nj3uAYyB/JiQGckrxzzBEZF+s73OWre/KUYoqjwiZJnafl/PZelad+vzZSp4MZhH/\n4+VEvq708rfIvsfSctEKi4G1EwV02wQT4C7wGvR6VRPxAgMBAAE=\n-----END PUBLIC KEY-----";
}
