/*
 * Exercises the update installer in a fresh temporary directory per test, which serves as the
 * install root with the stage at root/stage. A static RSA key signs the manifests that Sign
 * builds, and Trust pins that key and its hash, so signatures verify unless a test changes the
 * bytes or swaps the trust. Tests cover the refusal codes of ValidateStage, the path rules, a full
 * apply with backups, rollback when a target cannot be written, refusal of a process whose
 * identity does not match, and recovery after an apply.
 */
using Brirerex.EventTransport;
using Brirerex.LauncherUpdates;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Brirerex.EventTransport.Tests;

public sealed class LauncherUpdateTests : IDisposable
{
    /// <summary>
    /// One key serves the whole class; each test signs its own stage with it.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly LauncherUpdateTrust Trust = MakeTrust();
    /// <summary>
    /// Each test instance gets its own directory, which Dispose deletes, so no stage or install
    /// state carries between tests.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("launcher-update-").FullName;
    private string Stage => Path.Combine(root, "stage");

    public void Dispose() => Directory.Delete(root, true);

    private static LauncherUpdateTrust MakeTrust()
    {
        var der = Key.ExportSubjectPublicKeyInfo();
        // KeyId is computed the way ValidateStage recomputes it, so key and id agree; the
        // installer never reads the two URIs.
        return new(new("https://localhost/current.json"), new("https://localhost/content/"), Convert.ToBase64String(der), Convert.ToHexStringLower(SHA256.HashData(der)), "event-player", "test");
    }

    /// <summary>Stages and signs the given entries; returns the install path of each.</summary>
    private string[] Sign(params (string Path, string Content)[] entries)
    {
        foreach (var (path, content) in entries) Write(Path.Combine(Stage, "files", path), content);
        // Lengths are UTF-8 byte counts and hashes are lowercase hex, which is what Matches
        // compares against.
        var files = entries.Select(e => new { path = e.Path, length = (long)Encoding.UTF8.GetByteCount(e.Content), sha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(e.Content))) });
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { packageId = Trust.PackageId, channel = Trust.Channel, keyId = Trust.KeyId, files });
        File.WriteAllBytes(Path.Combine(Stage, "manifest.json"), manifest);
        // The signature is made over the exact bytes written to manifest.json, which ValidateStage
        // verifies unchanged.
        File.WriteAllText(Path.Combine(Stage, "manifest.sig"), Convert.ToBase64String(Key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        return entries.Select(e => Path.Combine(root, e.Path)).ToArray();
    }

    private static void Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Asserts that ValidateStage throws InvalidDataException with the given code, defaulting to
    /// the test trust and root.
    /// </summary>
    private void Refused(string code, LauncherUpdateTrust? trust = null, string? installRoot = null) =>
        Assert.Equal(code, Assert.Throws<InvalidDataException>(() => LauncherUpdateInstaller.ValidateStage(trust ?? Trust, installRoot ?? root, Stage)).Message);

    private Task<LauncherUpdateResult> Apply(params LauncherUpdateProcessIdentity[] blockers) =>
        LauncherUpdateInstaller.ApplyAsync(Trust, root, Stage, blockers, TimeSpan.FromSeconds(5), CancellationToken.None);

    [Fact]
    public void SignedStageVerifiesAndReturnsItsFiles()
    {
        Sign(("Brirerex.EventLauncher.exe", "new"), ("event-player/launcher/app.dll", "lib"));
        var manifest = LauncherUpdateInstaller.ValidateStage(Trust, root, Stage);
        // Files come back in manifest order.
        Assert.Equal(["Brirerex.EventLauncher.exe", "event-player/launcher/app.dll"], manifest.Files.Select(f => f.Path));
    }

    [Fact]
    public void TamperedStageIsRefused()
    {
        Sign(("Brirerex.EventLauncher.exe", "new"));
        // Changing a staged file leaves the signature valid, so the hash check fails; a trailing
        // space in the manifest then breaks the signature, which is checked earlier and so takes
        // precedence.
        File.WriteAllText(Path.Combine(Stage, "files", "Brirerex.EventLauncher.exe"), "bad");
        Refused("UpdateStageIncomplete");
        File.AppendAllText(Path.Combine(Stage, "manifest.json"), " ");
        Refused("UpdateSignatureInvalid");
    }

    [Fact]
    public void EmbeddedPolicyRefusesTestSignedStageAndUnknownPackages()
    {
        Sign(("Brirerex.EventLauncher.exe", "new"));
        // The embedded trust for event-player must reject a stage signed by the test key, and an
        // unknown package id throws UpdatePackageUnconfigured.
        Refused("UpdateSignatureInvalid", LauncherUpdateEmbeddedPolicy.Resolve("event-player").Trust);
        Assert.Equal("UpdatePackageUnconfigured", Assert.Throws<InvalidDataException>(() => LauncherUpdateEmbeddedPolicy.Resolve("other")).Message);
    }

    [Fact]
    public void ManifestRulesAreEnforced()
    {
        // The two paths differ only in case, so the distinct-path check refuses the manifest.
        Sign(("Brirerex.EventLauncher.exe", "new"), ("BRIREREX.EventLauncher.exe", "new"));
        Refused("UpdateManifestInvalid");
        // A KeyId that is not the hash of the key fails before the manifest is read.
        Refused("UpdateKeyMismatch", Trust with { KeyId = new string('0', 64) });
        // With the root moved to root/other, the stage at root/stage lies outside it.
        Refused("UpdateOwnedPath", installRoot: Path.Combine(root, "other"));
    }

    /// <summary>
    /// Refusals cover a dot segment, a backslash, the generated folder, another package's folder,
    /// an empty segment and a segment ending in a space.
    /// </summary>
    [Theory]
    [InlineData("Brirerex.EventLauncher.exe", true)]
    [InlineData("event-player/launcher/app.dll", true)]
    [InlineData("EVENT-PLAYER/launcher/app.dll", true)]
    [InlineData("event-player/../app.dll", false)]
    [InlineData("event-player\\app.dll", false)]
    [InlineData("event-player/generated/mvmmoclient_local2.exe", false)]
    [InlineData("event-operator/launcher/app.dll", false)]
    [InlineData("event-player//app.dll", false)]
    [InlineData("event-player/app. ", false)]
    public void PathRules(string path, bool accepted)
    {
        var refused = Record.Exception(() => LauncherUpdateFormat.ValidateRelativePath(Trust, path));
        Assert.Equal(accepted, refused is null);
        if (refused is not null) Assert.Equal("UpdatePathInvalid", refused.Message);
    }

    [Fact]
    public async Task ApplyReplacesAndAddsKeepingBackup()
    {
        Write(Path.Combine(root, "Brirerex.EventLauncher.exe"), "old");
        var targets = Sign(("Brirerex.EventLauncher.exe", "new"), ("event-player/launcher/app.dll", "lib"));
        Assert.Equal(new(true, false, "UpdateApplied"), await Apply());
        Assert.Equal(["new", "lib"], targets.Select(File.ReadAllText));
        // The replaced exe keeps its old bytes in the backup, while app.dll is created together
        // with its folder.
        Assert.Equal("old", File.ReadAllText(Path.Combine(Stage, "backup", "Brirerex.EventLauncher.exe")));
    }

    [Fact]
    public async Task ApplyThatCannotWriteRestores()
    {
        Write(Path.Combine(root, "Brirerex.EventLauncher.exe"), "old");
        var targets = Sign(("Brirerex.EventLauncher.exe", "new"), ("event-player/launcher/app.dll", "lib"), ("event-player/launcher/blocked", "x"));
        // File.Exists is false for a directory, so this path is journaled as created; the move
        // onto it fails, and the restore puts back the exe and deletes app.dll.
        Directory.CreateDirectory(targets[2]);
        Assert.Equal(new(false, true, "UpdateRestored"), await Apply());
        Assert.Equal("old", File.ReadAllText(targets[0]));
        Assert.False(File.Exists(targets[1]));
    }

    [Fact]
    public async Task ApplyRefusesReusedProcessId()
    {
        Sign(("Brirerex.EventLauncher.exe", "new"));
        // Creation ticks of 1 do not match the live child's start time, so the identity check
        // throws before any file is written.
        using var child = Process.Start("sleep", "30");
        try
        {
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => Apply(new LauncherUpdateProcessIdentity(child.Id, 1, child.MainModule!.FileName)));
            Assert.Equal("UpdateProcessIdentityChanged", error.Message);
        }
        finally { child.Kill(); }
    }

    [Fact]
    public async Task RecoverKeepsFinishedApplyAndRollsBackCutShortOne()
    {
        Write(Path.Combine(root, "Brirerex.EventLauncher.exe"), "old");
        var targets = Sign(("Brirerex.EventLauncher.exe", "new"), ("event-player/launcher/app.dll", "lib"));
        // Before any apply there is no journal, so recovery is refused.
        Assert.Equal("UpdateRecoveryMissing", Assert.Throws<InvalidDataException>(() => LauncherUpdateInstaller.ValidateRecoveryStage(Trust, root, Stage)).Message);
        await Apply();
        Assert.Equal(new(true, false, "UpdateApplied"), await LauncherUpdateInstaller.RecoverAsync(Trust, root, Stage));
        // Changing one target makes the apply look cut short, so recovery restores the backup and
        // deletes the created dll.
        File.WriteAllText(targets[0], "half");
        Assert.Equal(new(false, true, "UpdateRestored"), await LauncherUpdateInstaller.RecoverAsync(Trust, root, Stage));
        Assert.Equal("old", File.ReadAllText(targets[0]));
        Assert.False(File.Exists(targets[1]));
    }
}
