/*
 * Runs on Windows with the single argument --apply-update: it reads and strictly validates
 * request.json from its own folder, then applies a staged launcher update or recovers an
 * interrupted one through LauncherUpdateInstaller. Before that it checks that its own folder is a
 * GUID-named folder under the stage's helper folder inside the install root, with no reparse
 * points on the way. It also checks that its own binaries match the verified stage manifest. Each
 * blocking process is matched by id, start time and executable before it is awaited, and each
 * outcome is written to result.json and returned as an exit code.
 */
using Brirerex.EventTransport;
using Brirerex.LauncherUpdates;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brirerex.LauncherUpdateHelper;

internal static class Program
{
    /// <summary>
    /// Each call replaces result.json; write failures are swallowed so reporting can never abort
    /// the update.
    /// </summary>
    private static void Result(string status, string code)
    {
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "result.json"), JsonSerializer.Serialize(new { status, code, completedUtc = DateTimeOffset.UtcNow })); } catch { }
    }
    /// <summary>
    /// Comparing the count as well as the name set rejects duplicates: an object with "mode" twice
    /// has one property more than keys and fails.
    /// </summary>
    private static void Exact(JsonElement item, params string[] keys)
    {
        if (item.ValueKind != JsonValueKind.Object || item.EnumerateObject().Count() != keys.Length ||
            !item.EnumerateObject().Select(p => p.Name).ToHashSet(StringComparer.Ordinal).SetEquals(keys)) throw new InvalidDataException("UpdateHelperRequestInvalid");
    }
    /// <summary>
    /// Accepts only a non-empty string of at most maximum characters with no control characters
    /// below 32.
    /// </summary>
    private static string Text(JsonElement item, string key, int maximum = 32_768)
    {
        if (item.GetProperty(key).ValueKind != JsonValueKind.String) throw new InvalidDataException("UpdateHelperRequestInvalid");
        var value = item.GetProperty(key).GetString();
        if (string.IsNullOrEmpty(value) || value.Length > maximum || value.Any(c => c < 32)) throw new InvalidDataException("UpdateHelperRequestInvalid");
        return value;
    }
    /// <summary>
    /// Only integers in 1..maximum pass, so zero and negatives are refused.
    /// </summary>
    private static long Number(JsonElement item, string key, long maximum)
    {
        if (!item.GetProperty(key).TryGetInt64(out var value) || value < 1 || value > maximum) throw new InvalidDataException("UpdateHelperRequestInvalid");
        return value;
    }
    /// <summary>
    /// The path must already be normalized: "C:\App\" fails because trimming changes it, and
    /// "C:\App\..\Tools" fails because GetFullPath turns it into "C:\Tools"; only letter case may
    /// differ.
    /// </summary>
    private static string Absolute(JsonElement item, string key)
    {
        var value = Text(item, key);
        if (!Path.IsPathFullyQualified(value) || !StringComparer.OrdinalIgnoreCase.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(value)), value)) throw new InvalidDataException("UpdateHelperRequestInvalid");
        return value;
    }
    /// <summary>
    /// A process that no longer exists or has already exited is skipped. One whose id was reused,
    /// seen as a different start time or main module path, aborts the run. The others are awaited
    /// until the token cancels.
    /// </summary>
    private static async Task WaitBlockers(LauncherUpdateTrust trust, string root, IReadOnlyList<LauncherUpdateProcessIdentity> blockers, CancellationToken cancel)
    {
        foreach (var pending in blockers)
        {
            var relative = Path.GetRelativePath(root, pending.ExecutablePath).Replace('\\', '/');
            // This one generated path skips the relative-path validation but must still pass the
            // .exe check.
            if (relative != LauncherUpdateFormat.Prefix(trust) + "/generated/mvmmoclient_local2.exe") LauncherUpdateFormat.ValidateRelativePath(trust, relative);
            if (!relative.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("UpdateProcessScope");
            Process process;
            try { process = Process.GetProcessById(pending.ProcessId); } catch (ArgumentException) { continue; }
            using (process)
            {
                if (process.HasExited) continue;
                if (process.StartTime.ToUniversalTime().Ticks != pending.CreationUtcTicks ||
                    !StringComparer.OrdinalIgnoreCase.Equals(process.MainModule?.FileName, pending.ExecutablePath))
                    throw new InvalidDataException("UpdateProcessIdentityChanged");
                await process.WaitForExitAsync(cancel).ConfigureAwait(false);
            }
        }
    }
    private static async Task<int> Main(string[] args)
    {
        // Exit code 10 means wrong platform or arguments; 11 means the request, paths or helper
        // files failed validation.
        if (!OperatingSystem.IsWindows() || args.Length != 1 || args[0] != "--apply-update") return 10;
        try
        {
            CompiledLauncherUpdateProfile? profile;
            string requestPath = Path.Combine(AppContext.BaseDirectory, "request.json");
            if ((File.GetAttributes(requestPath) & FileAttributes.ReparsePoint) != 0) return 11;
            using var file = new FileStream(requestPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The request is limited to 1..32,768 bytes and a nesting depth of 6 before parsing.
            if (file.Length < 1 || file.Length > 32_768) return 11;
            using var document = JsonDocument.Parse(file, new JsonDocumentOptions { MaxDepth = 6 });
            var root = document.RootElement;
            Exact(root, "schema", "mode", "packageId", "installRoot", "stageDirectory", "blockers", "waitSeconds");
            var mode = Text(root, "mode", 8);
            if ((mode != "apply" && mode != "recover") || Text(root, "schema", 64) != "brirerex-launcher-update-helper/1") return 11;
            profile = LauncherUpdateEmbeddedPolicy.Resolve(Text(root, "packageId", 32));
            if (profile is null) return 12;
            string installRoot = Absolute(root, "installRoot"), stage = Absolute(root, "stageDirectory"), helper = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)), helperBase = Path.GetFileName(helper);
            // The folder name must round-trip as a lowercase 32-digit GUID (uppercase hex parses
            // but fails the comparison), its parent must be stage\helper, and it must sit strictly
            // inside installRoot.
            if (!Guid.TryParseExact(helperBase, "N", out var helperGuid) || helperGuid == Guid.Empty || helperGuid.ToString("N") != helperBase ||
                !StringComparer.OrdinalIgnoreCase.Equals(Path.GetDirectoryName(helper), Path.GetFullPath(Path.Combine(stage, "helper"))) ||
                !helper.StartsWith(installRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return 11;
            // Walks from the helper folder up to installRoot, refusing any reparse point; running
            // out of parents first throws UpdateOwnedPath.
            for (var item = helper; ; item = Path.GetDirectoryName(item) ?? throw new InvalidDataException("UpdateOwnedPath"))
            {
                if ((Directory.Exists(item) || File.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) return 11;
                if (StringComparer.OrdinalIgnoreCase.Equals(item, installRoot)) break;
            }
            // This manifest is reused below to hash the helper's own files and the restart
            // launcher.
            var verified = mode == "recover"
                ? LauncherUpdateInstaller.ValidateRecoveryStage(profile.Trust, installRoot, stage)
                : LauncherUpdateInstaller.ValidateStage(profile.Trust, installRoot, stage);
            // Each helper file must appear under the package prefix's launcher folder and match
            // its length and lowercase hex SHA-256.
            foreach (var name in new[] { "Brirerex.LauncherUpdateHelper.exe", "Brirerex.LauncherUpdateHelper.dll", "Brirerex.LauncherUpdateHelper.deps.json", "Brirerex.LauncherUpdateHelper.runtimeconfig.json", "Brirerex.EventTransport.dll" })
            {
                var expected = verified.Files.SingleOrDefault(f => f.Path == LauncherUpdateFormat.Prefix(profile.Trust) + "/launcher/" + name);
                if (expected is null) return 11;
                var path = Path.Combine(helper, name);
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return 11;
                using var content = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (content.Length != expected.Length || Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant() != expected.Sha256) return 11;
            }

            var wait = Number(root, "waitSeconds", 120);
            var blockersElement = root.GetProperty("blockers");
            if (blockersElement.ValueKind != JsonValueKind.Array || blockersElement.GetArrayLength() is < 1 or > 16) return 11;
            var pids = new HashSet<int>();
            var blockerList = new List<LauncherUpdateProcessIdentity>();
            foreach (var element in blockersElement.EnumerateArray())
            {
                Exact(element, "processId", "creationUtcTicks", "executablePath");
                var pid = (int)Number(element, "processId", int.MaxValue);
                // Duplicate ids and the helper's own id are refused.
                if (!pids.Add(pid) || pid == Environment.ProcessId) return 11;
                blockerList.Add(new(pid, Number(element, "creationUtcTicks", DateTime.MaxValue.Ticks), Absolute(element, "executablePath")));
            }

            // Three minutes bound the whole wait-and-install phase; waitSeconds is at most 120.
            using var global = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            // Written before any waiting so result.json shows progress even if the helper is
            // stopped.
            Result("WaitingForExit", "UpdateWaitingForExit");
            if (mode == "recover")
            {
                LauncherUpdateInstaller.ValidateRecoveryStage(profile.Trust, installRoot, stage);
                using var waitOnly = CancellationTokenSource.CreateLinkedTokenSource(global.Token);
                // Waiting stops at whichever comes first, waitSeconds or the global limit;
                // cancellation is reported as UpdateStillInUse.
                waitOnly.CancelAfter(TimeSpan.FromSeconds(wait));
                await WaitBlockers(profile.Trust, installRoot, blockerList, waitOnly.Token).ConfigureAwait(false);
                var recovered = await LauncherUpdateInstaller.RecoverAsync(profile.Trust, installRoot, stage).ConfigureAwait(false);
                Result(recovered.Applied ? "Applied" : recovered.Restored ? "Restored" : "Failed", recovered.Code);
                // Exit codes 0, 20 and 21 mean applied, restored and failed.
                return recovered.Applied ? 0 : recovered.Restored ? 20 : 21;
            }
            var result = await LauncherUpdateInstaller.ApplyAsync(profile.Trust, installRoot, stage, blockerList, TimeSpan.FromSeconds(wait), global.Token).ConfigureAwait(false);
            Result(result.Applied ? "Applied" : result.Restored ? "Restored" : "Failed", result.Code);
            if (result.Applied)
            {
                var launcher = profile.Trust.PackageId switch { "event-player" => "Brirerex.EventLauncher.exe", "event-operator" => "Brirerex.EventConsole.exe", _ => "Brirerex.FormalLauncher.exe" };
                var expected = verified.Files.SingleOrDefault(f => f.Path == launcher) ?? throw new InvalidDataException("UpdateRestartEntryMissing");
                var path = Path.Combine(installRoot, launcher);
                // The launcher is re-hashed after installation so only the manifest's file is
                // started; a mismatch reports Failed with exit 22 even though the apply succeeded.
                using (var content = File.OpenRead(path)) if (content.Length != expected.Length || Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant() != expected.Sha256) throw new InvalidDataException("UpdateRestartEntryChanged");
                using var started = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = installRoot }) ?? throw new InvalidDataException("UpdateRestartFailed");
                Result("Applied", "UpdateAppliedAndRestarted");
            }
            return result.Applied ? 0 : result.Restored ? 20 : 21;
        }
        catch (Exception ex)
        {
            // An IOException or InvalidDataException keeps its message only if it starts with
            // Update and is all ASCII letters and digits, so UpdateProcessIdentityChanged survives
            // while a message with spaces becomes UpdateInstallFailed.
            var code = ex is OperationCanceledException ? "UpdateStillInUse" : ex is IOException or InvalidDataException && ex.Message.StartsWith("Update", StringComparison.Ordinal) && ex.Message.All(char.IsAsciiLetterOrDigit) ? ex.Message : "UpdateInstallFailed";
            Result("Failed", code);
            return 22;
        }
    }
}
