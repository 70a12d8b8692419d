/*
 * Drives the refusal paths of the setup programs. Most cases launch a built executable in a fresh
 * HOME and check its exit code and stderr, while the installed-operation cases call Maintenance
 * in-process with XDG_DATA_HOME aimed at a prepared install. Besides the message, most cases check
 * that the refusal left nothing behind: no setup temp folder, nothing under .local/share, or no
 * release-state files.
 */
using System;
using System.IO;
using Xunit;

// One test a job, each through the program as Main or Maintenance joins it.
public class JobTests
{
    static readonly string Single = Path.Combine(Harness.Bin, "NativeSingleSetup.exe");
    static readonly string Host = Path.Combine(Harness.Bin, "NativeSetupHost.exe");

    [Fact]
    public void SingleSetupRefusesUnknownArgumentAndMissingRelease()
    {
        string home = Harness.Folder();
        // An unknown argument exits with 2, which keeps it apart from the exit code 1 used for the
        // refusals below.
        Assert.Equal(2, Harness.Run(Single, home, "--bad").Item1);
        Tuple<int, string> r = Harness.Run(Single, home, "--verify-release");
        Assert.Equal(1, r.Item1);
        Assert.Contains("Pacote de instalacao incompleto.", r.Item2);
        // TMPDIR is home, so a refused run must leave no matching working folder there.
        Assert.Empty(Directory.GetDirectories(home, "GarroNiaTorrentSetup-*"));
    }

    [Theory]
    [InlineData("GarroNia/Torrent/installed-manifest.txt", false, "--register")]
    [InlineData("Uninstaller identity mismatch", false, "--uninstall-keep")]
    [InlineData("Invalid uninstall arguments", false, "--remove-worker", "1", "bad", "quiet")]
    [InlineData("Existing legacy queue requires migration", true, "--register")]
    public void MaintenanceRefusesOnStderr(string refusal, bool legacy, params string[] args)
    {
        string home = Harness.Folder();
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        string queue = Path.Combine(home, ".config", "garronia-torrent");
        Directory.CreateDirectory(queue);
        // A legacy queue file in the config folder is expected to block --register until it has
        // been migrated.
        if (legacy) File.WriteAllText(Path.Combine(queue, "torrents.json"), "[]");
        Tuple<int, string> r = Harness.Run(Host, home, args);
        Assert.Equal(1, r.Item1);
        Assert.Contains(refusal, r.Item2);
    }

    [Theory]
    [InlineData("--install-silent")]
    [InlineData("--verify-release")]
    public void SetupRefusesUnsignedRelease(string operation)
    {
        string home = Harness.Folder(), release = Path.Combine(home, "release"), local = Path.Combine(home, ".local", "share");
        Directory.CreateDirectory(local);
        Harness.Unsigned(Path.Combine(release, "release-manifest.txt"), Path.Combine(release, "release-manifest.sig"), Harness.Payload(Path.Combine(release, "payload")));
        string setup = Path.Combine(release, "GarroNia Torrent Setup.exe");
        // The host runs under the setup file name from inside the release folder, next to the
        // unsigned manifest and its payload.
        File.Copy(Host, setup);
        Tuple<int, string> r = Harness.Run(setup, home, operation);
        Assert.Equal(1, r.Item1);
        Assert.Contains("Release signature invalid", r.Item2);
        // Nothing may be installed once the signature fails.
        Assert.Empty(Directory.GetFileSystemEntries(local));
    }

    /// <summary>
    /// Each operation on an installed tree is expected to stop at the signature, except
    /// menu-shortcut status, which is refused earlier because the user shell folder is missing.
    /// </summary>
    [Theory]
    [InlineData("Release signature invalid", "--startup-tray")]
    [InlineData("Release signature invalid", "--native-desktop-health")]
    [InlineData("Release signature invalid", "--native-tray-health")]
    [InlineData("Release signature invalid", "--check-update")]
    [InlineData("Release signature invalid", "--apply-update")]
    [InlineData("Release signature invalid", "--rollback-update")]
    [InlineData("Release signature invalid", "--menu-shortcut", "on")]
    [InlineData("Release signature invalid", "--startup-shortcut", "off")]
    [InlineData("User shell folder unavailable", "--menu-shortcut", "status")]
    public void InstalledOperationsStopAtSignature(string refusal, params string[] args)
    {
        string data = Harness.Folder(), root = Path.Combine(data, "GarroNia", "Torrent");
        Harness.Unsigned(Path.Combine(root, "installed-manifest.txt"), Path.Combine(root, "installed-manifest.sig"), Harness.Payload(root));
        // Maintenance runs inside this process, so the XDG values are saved here and restored in
        // finally, even when the assertion fails.
        string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // A fresh, empty config folder keeps any legacy queue out of the way.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Harness.Folder());
        // The cast to object passes args as Maintenance's single string[] argument instead of
        // spreading it over the params array.
        try { Assert.Equal(refusal, Harness.Refusal("Maintenance", (object)args)); }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
        }
        // A refusal must write no release pointer and no update status.
        foreach (string f in new[] { "active-release.txt", "pending-release.txt", "native-update-status.json" }) Assert.False(File.Exists(Path.Combine(root, f)), f);
    }
}
