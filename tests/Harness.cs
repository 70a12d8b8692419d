/*
 * Shared helpers for the test classes: they make throwaway folders, run the built executables
 * under Mono in an isolated HOME, and reach the host's private statics by reflection so that
 * refusals arrive as plain IOException messages. Payload and Unsigned together lay out a tree
 * whose files match its manifest but whose signature file does not verify, so tests reach the
 * signature check with everything else in order. Parallel test runs are off for the whole assembly
 * because JobTests changes process-wide XDG variables while it calls into the host in-process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built programs and reaches NativeSetupHost's private statics.
static class Harness
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The type is loaded by assembly-qualified name with throwOnError set, so a missing host
    /// assembly fails on first use of Harness instead of leaving a null Type for later.
    /// </summary>
    public static readonly Type Host = Type.GetType("NativeSetupHost, NativeSetupHost", true);
    public static readonly string[] Files = { "app/package.json", "app/desktop-main.cjs", "app/EngineLab/NativeWorker/runtime/GarroNiaNativeWorker.exe", "runtime/electron.exe", "runtime/version" };

    public static string Folder()
    {
        string d = Path.Combine(Path.GetTempPath(), "garronia-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // Runs exe under Mono with HOME and TMPDIR at home; returns the exit code and stderr.
    public static Tuple<int, string> Run(string exe, string home, params string[] args)
    {
        // Each argument is wrapped in double quotes so that paths with spaces, such as the copied
        // setup name in JobTests, stay one argument.
        ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = home };
        info.EnvironmentVariables["HOME"] = home;
        info.EnvironmentVariables["TMPDIR"] = home;
        // The test process's own XDG values are dropped so the child sees only the HOME layout
        // that the tests build.
        info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        using (Process p = Process.Start(info))
        {
            // Stdout is drained in the background so the child cannot stall on a full pipe while
            // stderr is read to its end.
            p.StandardOutput.ReadToEndAsync();
            string err = p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            return Tuple.Create(p.ExitCode, err);
        }
    }

    public static object Call(string method, params object[] args)
    {
        // Unwrapping the invocation wrapper lets Assert.Throws<IOException> see the host's own
        // exception.
        try { return Host.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static string Refusal(string method, params object[] args)
    {
        // Assert.Throws matches the exact type, so a subclass of IOException fails the assertion.
        return Assert.Throws<IOException>(() => Call(method, args)).Message;
    }

    public static string Sha(string p)
    {
        using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(p))).Replace("-", "").ToLowerInvariant();
    }

    // Writes Files under root, each holding its own name, and returns a release manifest that lists them.
    public static string Payload(string root)
    {
        StringBuilder m = new StringBuilder("DF-TORRENT-OFFLINE-1\nGarroNiaTorrentNative\nnative-release\n0.3.3\n");
        foreach (string n in Files)
        {
            string p = Path.Combine(root, n);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, n);
            // The size is the name's length because each file holds its own ASCII name, so
            // runtime/version is 15 bytes; each line reads lowercase-hex SHA-256, size and name,
            // separated by bars.
            m.Append(Sha(p) + "|" + n.Length + "|" + n + "\n");
        }
        return m.ToString();
    }

    // A well-formed signature that is not the publisher's.
    public static void Unsigned(string manifest, string signature, string text)
    {
        File.WriteAllText(manifest, text);
        File.WriteAllText(signature, Convert.ToBase64String(new byte[384]));
    }
}
