/*
 * Checks a staged update against a pinned RSA key and a signed manifest, then copies its files
 * over the install with rollback. ValidateStage is the gate that every public entry calls first:
 * it keeps the stage under the install root, ties the key to its KeyId, verifies the signature
 * over the raw manifest bytes, then checks each entry and each staged file's length and hash.
 * Before writing anything, ApplyAsync waits for the listed processes, backs up each existing
 * target and records newly created paths in journal.json. Restore and RecoverAsync later use those
 * backups and that journal, so the stage directory is the state shared between an apply and a
 * later recovery.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brirerex.EventTransport;

/// <summary>
/// Verifies a signed stage (manifest.json, manifest.sig, files/) and applies it to the install,
/// keeping backup/ and journal.json in the stage so an interrupted apply can be rolled back.
/// </summary>
public static class LauncherUpdateInstaller
{
    /// <summary>
    /// Web defaults match property names case-insensitively in camelCase, fitting the lowercase
    /// keys the tests sign; the two Respect flags make a missing constructor parameter or a null
    /// non-nullable property throw JsonException, which is then reported as UpdateManifestInvalid.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true };

    public static LauncherUpdateManifest ValidateStage(LauncherUpdateTrust trust, string installRoot, string stage)
    {
        // Trimming any trailing separator and then adding exactly one means a sibling folder whose
        // name merely starts with the root's name does not count as inside it, and the stage can
        // never be the root itself.
        if (!Path.GetFullPath(stage).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("UpdateOwnedPath");
        var key = Convert.FromBase64String(trust.PublicKey);
        // The decoded DER is hashed and compared with KeyId before the key is used, so a key and
        // id that disagree fail first; an uppercase KeyId also fails this ordinal comparison.
        if (Convert.ToHexStringLower(SHA256.HashData(key)) != trust.KeyId) throw new InvalidDataException("UpdateKeyMismatch");
        var bytes = File.ReadAllBytes(Path.Combine(stage, "manifest.json"));
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(key, out _);
        bool signed;
        // The signature covers the exact manifest bytes, so even one added space fails; a
        // manifest.sig that is not valid base64 throws FormatException, which is handled like a
        // bad signature instead of escaping.
        try { signed = rsa.VerifyData(bytes, Convert.FromBase64String(File.ReadAllText(Path.Combine(stage, "manifest.sig"))), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
        catch (FormatException) { signed = false; }
        if (!signed) throw new InvalidDataException("UpdateSignatureInvalid");
        // Parsing happens only after the signature holds, and it reads the same bytes that were
        // verified.
        LauncherUpdateManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<LauncherUpdateManifest>(bytes, Json); }
        catch (JsonException) { manifest = null; }
        // RespectNullableAnnotations leaves list items unchecked, hence the null test per file.
        if (manifest is null || manifest.PackageId != trust.PackageId || manifest.Channel != trust.Channel || manifest.KeyId != trust.KeyId || manifest.Files.Count == 0 ||
            !manifest.Files.All(f => f is not null && LauncherUpdateFormat.IsRelativePath(trust, f.Path) && f.Length >= 0 && f.Sha256.Length == 64 && f.Sha256.All(char.IsAsciiHexDigitLower)) ||
            manifest.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Count) throw new InvalidDataException("UpdateManifestInvalid");
        // A missing staged file counts as a mismatch in Matches, so a partial stage yields
        // UpdateStageIncomplete rather than an IO exception.
        if (!manifest.Files.All(f => Matches(Path.Combine(stage, "files", f.Path), f))) throw new InvalidDataException("UpdateStageIncomplete");
        return manifest;
    }

    /// <summary>A recovery needs the journal that ApplyAsync writes before it changes the install.</summary>
    public static LauncherUpdateManifest ValidateRecoveryStage(LauncherUpdateTrust trust, string installRoot, string stage)
    {
        var manifest = ValidateStage(trust, installRoot, stage);
        return File.Exists(Path.Combine(stage, "journal.json")) ? manifest : throw new InvalidDataException("UpdateRecoveryMissing");
    }

    public static async Task<LauncherUpdateResult> ApplyAsync(LauncherUpdateTrust trust, string installRoot, string stage, IReadOnlyList<LauncherUpdateProcessIdentity> blockers, TimeSpan wait, CancellationToken cancel)
    {
        var manifest = ValidateStage(trust, installRoot, stage);
        // The linked source caps the total wait across all blockers, not each one; a timeout or a
        // caller cancel throws from WaitForExitAsync, and that or an identity mismatch propagates
        // before the install is touched.
        using (var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        {
            waiting.CancelAfter(wait);
            foreach (var pending in blockers) await WaitAsync(pending, waiting.Token).ConfigureAwait(false);
        }
        // Paths with no existing target are recorded as created; every other target is copied to
        // stage/backup under the same relative path, replacing any backup left by an earlier
        // attempt.
        var created = new List<string>();
        foreach (var file in manifest.Files)
        {
            var target = Path.Combine(installRoot, file.Path);
            if (!File.Exists(target)) { created.Add(file.Path); continue; }
            var backup = Path.Combine(stage, "backup", file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            File.Copy(target, backup, true);
        }
        // The journal is written after every backup exists and before the first target changes, so
        // its presence marks an apply that may have changed the install, which
        // ValidateRecoveryStage requires.
        File.WriteAllText(Path.Combine(stage, "journal.json"), JsonSerializer.Serialize(created));
        try
        {
            foreach (var file in manifest.Files)
            {
                var target = Path.Combine(installRoot, file.Path);
                // Each file goes to a uniquely named sibling and is then moved over the target, so
                // a target is replaced by one rename; the finally removes a leftover temporary,
                // and File.Delete on a missing path does nothing.
                var temporary = $"{target}.{Guid.NewGuid():N}.tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                try
                {
                    File.Copy(Path.Combine(stage, "files", file.Path), temporary);
                    File.Move(temporary, target, true);
                }
                finally { File.Delete(temporary); }
                // Rereading each written target confirms it matches the signed entry; any
                // exception in this loop, this one included, leads to a restore whose outcome is
                // returned rather than thrown.
                if (!Matches(target, file)) throw new IOException("UpdateFileMismatch");
            }
            return new(true, false, "UpdateApplied");
        }
        catch (Exception) { return Restore(manifest, installRoot, stage); }
    }

    /// <summary>
    /// Keeps an apply that finished (every entry already matches the manifest), else rolls it back.
    /// </summary>
    public static Task<LauncherUpdateResult> RecoverAsync(LauncherUpdateTrust trust, string installRoot, string stage)
    {
        var manifest = ValidateRecoveryStage(trust, installRoot, stage);
        // If every target already matches, the apply had finished; otherwise all manifest paths
        // are rolled back, including ones that had already been written.
        return Task.FromResult(manifest.Files.All(f => Matches(Path.Combine(installRoot, f.Path), f)) ? new(true, false, "UpdateApplied") : Restore(manifest, installRoot, stage));
    }

    /// <summary>
    /// Copies the backups back and deletes what the journal names as new; only manifest paths are
    /// touched, whatever the journal holds.
    /// </summary>
    private static LauncherUpdateResult Restore(LauncherUpdateManifest manifest, string installRoot, string stage)
    {
        try
        {
            // Entries missing from the journal existed before, so their backups are copied back,
            // while journal entries are deleted if present. Any failure, such as an unreadable
            // journal or a missing backup, stops the loop and yields UpdateRestoreFailed, leaving
            // earlier entries restored.
            var created = JsonSerializer.Deserialize<string[]>(File.ReadAllBytes(Path.Combine(stage, "journal.json")))!;
            foreach (var file in manifest.Files)
            {
                var target = Path.Combine(installRoot, file.Path);
                if (!created.Contains(file.Path)) File.Copy(Path.Combine(stage, "backup", file.Path), target, true);
                else if (File.Exists(target)) File.Delete(target);
            }
            return new(false, true, "UpdateRestored");
        }
        catch (Exception) { return new(false, false, "UpdateRestoreFailed"); }
    }

    /// <summary>
    /// A process that is gone or has exited is done; one whose start time or image differs from the
    /// request is another program reusing the id, so the update aborts rather than wait on it.
    /// </summary>
    private static async Task WaitAsync(LauncherUpdateProcessIdentity pending, CancellationToken cancel)
    {
        Process process;
        // An ArgumentException means no process has that id, which counts as finished.
        try { process = Process.GetProcessById(pending.ProcessId); } catch (ArgumentException) { return; }
        using (process)
        {
            if (process.HasExited) return;
            // Start time is compared in UTC ticks and the image path case-insensitively; a null
            // MainModule never equals a non-null path.
            if (process.StartTime.ToUniversalTime().Ticks != pending.CreationUtcTicks || !StringComparer.OrdinalIgnoreCase.Equals(process.MainModule?.FileName, pending.ExecutablePath))
                throw new InvalidDataException("UpdateProcessIdentityChanged");
            await process.WaitForExitAsync(cancel).ConfigureAwait(false);
        }
    }

    private static bool Matches(string path, LauncherUpdateFile file)
    {
        if (!File.Exists(path)) return false;
        // Length is compared first, so a file of the wrong size is rejected without being hashed.
        using var content = File.OpenRead(path);
        return content.Length == file.Length && Convert.ToHexStringLower(SHA256.HashData(content)) == file.Sha256;
    }
}
