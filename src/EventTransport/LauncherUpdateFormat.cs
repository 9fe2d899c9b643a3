namespace Brirerex.EventTransport;

/// <summary>
/// Where updates come from and the RSA key (base64 SubjectPublicKeyInfo) that signs them; KeyId is
/// the lowercase hex SHA-256 of that key.
/// </summary>
public sealed record LauncherUpdateTrust(Uri ManifestUri, Uri ContentBaseUri, string PublicKey, string KeyId, string PackageId, string Channel);

public sealed record LauncherUpdateProcessIdentity(int ProcessId, long CreationUtcTicks, string ExecutablePath);

public sealed record LauncherUpdateFile(string Path, long Length, string Sha256);

public sealed record LauncherUpdateManifest(string PackageId, string Channel, string KeyId, IReadOnlyList<LauncherUpdateFile> Files);

public sealed record LauncherUpdateResult(bool Applied, bool Restored, string Code);

public static class LauncherUpdateFormat
{
    /// <summary>The package's own folder under the install root.</summary>
    public static string Prefix(LauncherUpdateTrust trust) => trust.PackageId;

    public static void ValidateRelativePath(LauncherUpdateTrust trust, string path)
    {
        if (!IsRelativePath(trust, path)) throw new InvalidDataException("UpdatePathInvalid");
    }

    /// <summary>
    /// A root entry, or a path in the package's folder outside generated/, which holds what the
    /// client writes at run time. A segment ending in a dot also rules out "." and "..".
    /// </summary>
    internal static bool IsRelativePath(LauncherUpdateTrust trust, string path)
    {
        var segments = path.Split('/');
        return path.Length is >= 1 and <= 260 && !path.Any(c => c < 32 || "\\:*?\"<>|".Contains(c)) &&
            segments.All(s => s.Length > 0 && !s.EndsWith('.') && !s.EndsWith(' ')) &&
            (segments.Length == 1 || (StringComparer.OrdinalIgnoreCase.Equals(segments[0], Prefix(trust)) && !StringComparer.OrdinalIgnoreCase.Equals(segments[1], "generated")));
    }
}
