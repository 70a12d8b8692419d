/*
 * Installs, launches, updates, rolls back, registers and uninstalls a per-user desktop application
 * whose files are described by an RSA-signed, line-based manifest. Every command starts by
 * resolving a fixed root under local application data. Integrity is proved by VerifyIndex
 * (signature and format) and then by VerifyPayload or VerifyTree (exact file set, sizes and
 * SHA-256 hashes). The shared runtime tree always lives in the root. The app tree lives in the
 * root for the installed base version, or in versions/<version> for updates, and
 * active-release.txt and pending-release.txt choose between them. Commands that change installed
 * state hold the exclusive lock from Gate, and Main sends each command-line verb through
 * Maintenance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class NativeSetupHost
{
    /// <summary>
    /// One manifest line: a lowercase hex SHA-256, a byte size and a slash-separated relative path
    /// that begins with app/ or runtime/.
    /// </summary>
    sealed class Entry
    {
        public string Name;
        public string Hash;
        public long Size;
    }

    /// <summary>
    /// Parsed form of active-release.txt. Previous is null when the file records "-" or does not
    /// exist.
    /// </summary>
    sealed class Selection
    {
        public string Current;
        public string Previous;
    }

    /// <summary>
    /// A release whose manifest and files have been verified. Root is the install root for the base
    /// version, otherwise versions/&lt;version&gt;. Entries come from that release's own signed
    /// manifest.
    /// </summary>
    sealed class Release
    {
        public string Root;
        public string Version;
        public List<Entry> Entries;
    }

    const string Product = "GarroNiaTorrentNative";
    const string Channel = "native-release";
    /// <summary>
    /// Must keep its trailing slash: Fetch resolves routes such as "latest.txt" relative to it, and
    /// without the slash the last path segment would be replaced.
    /// </summary>
    const string NativeChannel = "https://updates.example/torrent-native/";
    const string LinkName = "GarroNia Torrent.lnk";
    /// <summary>
    /// Manifest path of the maintenance helper, which is copied out as the uninstaller and is the
    /// only executable accepted for --register.
    /// </summary>
    const string MaintenanceRelative = "app/Update/NativeMaintenance.exe";
    const string UninstallerName = "GarroNia Torrent Uninstall.exe";
    /// <summary>
    /// Strict decoder (throwOnInvalidBytes is true) with no BOM, so invalid UTF-8 in a manifest or
    /// state file throws instead of being replaced, and AtomicText writes bare UTF-8.
    /// </summary>
    static readonly UTF8Encoding UTF8 = new UTF8Encoding(false, true);

    /// <summary>
    /// Every failed check becomes an IOException carrying the message that Main reports. Gate's
    /// retry loop and MatchesSignedHelper catch IOException, so they also absorb these failures.
    /// </summary>
    static void Need(bool condition, string error)
    {
        if (!condition) throw new IOException(error);
    }

    /// <summary>
    /// Produces a full path without a trailing separator, so StartsWith(root + separator) and Same
    /// compare consistently; for example "C:\A\B\" becomes "C:\A\B".
    /// </summary>
    static string Canon(string p)
    {
        return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
    }

    static bool Same(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rejects missing directories and reparse points such as junctions and symbolic links, so
    /// later walks, moves and deletes cannot be redirected outside the expected tree.
    /// </summary>
    static void DirectorySafe(string p)
    {
        DirectoryInfo d = new DirectoryInfo(p);
        Need(d.Exists && (d.Attributes & FileAttributes.ReparsePoint) == 0, "Invalid or linked directory: " + p);
    }

    /// <summary>
    /// Requires an existing file that is neither a directory nor a reparse point.
    /// </summary>
    static void Regular(string p)
    {
        FileInfo f = new FileInfo(p);
        Need(f.Exists && (f.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0, "Invalid or linked file: " + p);
    }

    /// <summary>
    /// Lowercase hex without dashes, the same form the manifest regex ^[a-f0-9]{64}$ accepts.
    /// FileShare.Read lets other readers in but blocks writers while the hash is computed.
    /// </summary>
    static string Sha(string p)
    {
        using (FileStream s = File.Open(p, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Maintenance passes an empty array with offset 0, so the argument check holds there. The
    /// result is the same fixed folder for every command.
    /// </summary>
    static string Root(string[] args, int offset)
    {
        Need(args.Length == offset, "Unexpected arguments");
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Need(!string.IsNullOrEmpty(local), "Local application directory unavailable");
        DirectorySafe(local);
        string root = Path.Combine(local, "GarroNia", "Torrent");
        // A queue file left in roaming application data blocks every command until it is migrated
        // away.
        Need(!File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "garronia-torrent", "torrents.json")), "Existing legacy queue requires migration");
        return Canon(root);
    }

    /// <summary>
    /// Checks the size limits and the signature before parsing, so no unsigned text reaches the
    /// parser. The signature file holds base64 of a PKCS#1 v1.5 SHA-256 signature over the exact
    /// manifest bytes.
    /// </summary>
    static List<Entry> VerifyIndex(string manifest, string signature)
    {
        Regular(manifest); Regular(signature);
        Need(new FileInfo(manifest).Length <= 131072 && new FileInfo(signature).Length <= 4096, "Manifest size invalid");
        byte[] bytes = File.ReadAllBytes(manifest);
        byte[] sig = Convert.FromBase64String(File.ReadAllText(signature, UTF8).Trim());
        using (RSACryptoServiceProvider r = new RSACryptoServiceProvider())
        {
            // The imported public key is used in memory only and is not saved to a key container.
            r.PersistKeyInCsp = false;
            r.ImportParameters(new RSAParameters {
                Modulus = Convert.FromBase64String("qVUyP3GrUdGeNmjyAbsFrio9DjD8NzouTUAyazAJ5Unoek8uBjkbQS3Y3s3bZuuwELE3oCPNEqnFsweoE+nUqWwmFAcxIfgQzBVTSzbLgJBWWOMnyDJSWmpJ1dpacm9Bb4/5TcmDqWc5iJBoZRb6ZvY7SF1qnZdj8U9U0N7gnbKtheUNNdNUwYFcwqZJ3to4JIetv7Ej4qeMHdMGm9wbuy+zGohCbee8Vp3k0EiMPdML4Kip+QNTBJNJGS0Pdxd0B1f996FLpbkI5+d5mYu8t8JwjOp/sZnRrTuGE0Zo/3u00VkIHYd5EHXtITFSc/wM0n0VLtYOTBwoOi0oBkLKFNjne0eyQBWEWINZDIEGAeVohEsz31lrkeYfNJqKGKM1FCS7piz1FZcrlY/CIGhRAoJz4yQz6MxMu+3kNpzZAo3Tf7SvgmwWJODis/n5fGqK5hQMqqS2SAua1RiS37PNL0vizAYiMebEUI3pImcP6RDDyRfFA4ElU4sLB/W2Pk21"),
                Exponent = Convert.FromBase64String("AQAB")
            });
            Need(r.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), sig), "Release signature invalid");
        }
        // Splitting "H\nP\nC\n1.2.3\nE\n" gives six items with a final "", so the file must end
        // with '\n' and entries are indices 4 to Length-2. A CRLF file leaves '\r' on each line
        // and fails the header comparisons.
        string[] lines = UTF8.GetString(bytes).Split('\n');
        // The version needs three dot-separated numbers of up to six digits and no leading zeros:
        // "1.20.3" passes, "01.2.3" and "1.2" fail.
        Need(lines.Length >= 5 && lines[0] == "DF-TORRENT-OFFLINE-1" && lines[1] == Product && lines[2] == Channel && Regex.IsMatch(lines[3], "^(0|[1-9]\\d{0,5})\\.(0|[1-9]\\d{0,5})\\.(0|[1-9]\\d{0,5})$") && lines[lines.Length - 1] == "", "Invalid release identity");
        List<Entry> entries = new List<Entry>();
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        for (int i = 4; i < lines.Length - 1; i++)
        {
            string[] q = lines[i].Split('|');
            long size;
            // NumberStyles.None allows digits only, with no sign, spaces or separators, and the
            // size must be between 1 and 600,000,000 bytes.
            Need(q.Length == 3 && Regex.IsMatch(q[0], "^[a-f0-9]{64}$") && long.TryParse(q[1], NumberStyles.None, CultureInfo.InvariantCulture, out size) && size > 0 && size <= 600000000, "Invalid manifest entry");
            // Because q[1] was just proven to be plain digits, this re-parse yields the same value
            // TryParse produced.
            size = long.Parse(q[1], CultureInfo.InvariantCulture);
            string n = q[2];
            // The name set ignores case, so "app/A.js" and "app/a.js" count as duplicates,
            // matching how Windows resolves them to one file.
            Need((n.StartsWith("app/", StringComparison.Ordinal) || n.StartsWith("runtime/", StringComparison.Ordinal)) && n.Length < 240 && names.Add(n), "Invalid or duplicate manifest path");
            // Each segment must use restricted characters, must not be "." or "..", and must not
            // end in a dot or space, which Windows strips. Device names such as CON or COM1.txt
            // are refused. An empty segment from "app//x" fails the + in the regex.
            foreach (string part in n.Split('/')) Need(Regex.IsMatch(part, "^[A-Za-z0-9_. +\\-]+$") && part != "." && part != ".." && !part.EndsWith(".") && !part.EndsWith(" ") && !Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase), "Unsafe manifest path");
            // Running totals cap a release at 1,000,000,000 bytes and 1024 entries, checked as
            // each entry is added.
            total += size;
            Need(total <= 1000000000 && entries.Count < 1024, "Release payload exceeds budget");
            entries.Add(new Entry { Name = n, Hash = q[0], Size = size });
        }
        // These files must be listed, so a manifest with no entries or without the runtime
        // executable or worker is refused.
        foreach (string need in new[] { "app/package.json", "app/desktop-main.cjs", "app/EngineLab/NativeWorker/runtime/GarroNiaNativeWorker.exe", "runtime/electron.exe", "runtime/version" })
            Need(names.Contains(need), "Incomplete native release");
        return entries;
    }

    /// <summary>
    /// Maps a manifest path into root and proves the result stays below it. Root must already be
    /// canonical, for example "C:\R" with "app/x.js" giving "C:\R\app\x.js"; a root with a trailing
    /// separator would fail the prefix test.
    /// </summary>
    static string FileAt(string root, string relative)
    {
        string target = Canon(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        Need(target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "Path escaped root");
        return target;
    }

    /// <summary>
    /// Recursive and link-refusing. Each file found must be removed from expected, so extra files
    /// fail here and files left in expected are missing. Each directory must be an ancestor of some
    /// listed file. rel is derived by cutting root plus one separator.
    /// </summary>
    static void Walk(string root, string d, HashSet<string> expected, HashSet<string> dirs)
    {
        DirectorySafe(d);
        foreach (string item in Directory.GetFileSystemEntries(d))
        {
            FileAttributes a = File.GetAttributes(item);
            Need((a & FileAttributes.ReparsePoint) == 0, "Linked payload");
            string rel = item.Substring(root.Length + 1).Replace('\\', '/');
            if ((a & FileAttributes.Directory) != 0) { Need(dirs.Contains(rel), "Unexpected payload directory: " + rel); Walk(root, item, expected, dirs); }
            else Need(expected.Remove(rel), "Unexpected payload file: " + rel);
        }
    }

    /// <summary>
    /// Verifies a whole payload tree. Only the app and runtime subfolders are walked, and both must
    /// exist. Other top-level items under root are not examined.
    /// </summary>
    static void VerifyPayload(string root, List<Entry> entries)
    {
        DirectorySafe(root);
        HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Entry e in entries)
        {
            expected.Add(e.Name);
            // Records every ancestor folder: "app/a/b.js" adds "app/a" and then "app".
            int s = e.Name.LastIndexOf('/');
            while (s >= 0) { string d = e.Name.Substring(0, s); dirs.Add(d); s = d.LastIndexOf('/'); }
        }
        Walk(root, Path.Combine(root, "app"), expected, dirs);
        Walk(root, Path.Combine(root, "runtime"), expected, dirs);
        // Anything still expected was listed in the manifest but never found on disk.
        Need(expected.Count == 0, "Missing payload files");
        // The cheap length comparison runs first, so a file of the wrong size is not hashed.
        foreach (Entry e in entries) { string p = FileAt(root, e.Name); Regular(p); Need(new FileInfo(p).Length == e.Size && Sha(p) == e.Hash, "Payload integrity failed: " + e.Name); }
    }

    /// <summary>
    /// CreateNew makes the copy fail if the target already exists. The size is checked on the open
    /// source handle, and Flush(true) forces the data to disk before the copy is hashed.
    /// </summary>
    static void CopyChecked(string source, string target, Entry e)
    {
        string from = FileAt(source, e.Name), to = FileAt(target, e.Name);
        Regular(from);
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        using (FileStream input = File.Open(from, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (FileStream output = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            Need(input.Length == e.Size, "Source size changed");
            input.CopyTo(output); output.Flush(true);
        }
        Need(Sha(to) == e.Hash, "Copied payload integrity failed");
    }

    /// <summary>
    /// Fully verifies the source, refuses an existing root, builds the install in a random sibling
    /// stage folder, re-verifies it, and then makes it appear with one Directory.Move. The finally
    /// block removes the stage whenever the move did not happen.
    /// </summary>
    static void Install(string source, string root)
    {
        DirectorySafe(source);
        string manifest = Path.Combine(source, "release-manifest.txt");
        string signature = Path.Combine(source, "release-manifest.sig");
        string payload = Path.Combine(source, "payload");
        List<Entry> entries = VerifyIndex(manifest, signature);
        VerifyPayload(payload, entries);
        // A root that already exists means an installation is present, so running setup again
        // fails here.
        Need(!Directory.Exists(root) && !File.Exists(root), "Existing installation: use authorized update/migration");
        string parent = Path.GetDirectoryName(root);
        if (!Directory.Exists(parent)) Directory.CreateDirectory(parent);
        DirectorySafe(parent);
        // The stage shares root's parent, so the final Directory.Move is a rename on the same
        // volume.
        string stage = Path.Combine(parent, ".native-stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            foreach (Entry e in entries) CopyChecked(payload, stage, e);
            // The manifest and signature are stored under the installed-manifest names, which
            // BaseVersion and LoadRelease expect in the root.
            File.Copy(manifest, Path.Combine(stage, "installed-manifest.txt"), false);
            File.Copy(signature, Path.Combine(stage, "installed-manifest.sig"), false);
            File.Copy(Application.ExecutablePath, Path.Combine(stage, "GarroNia Torrent.exe"), false);
            // The stage is re-verified against its own copied manifest. Top-level files such as
            // the executable are outside the walked app and runtime trees.
            VerifyPayload(stage, VerifyIndex(Path.Combine(stage, "installed-manifest.txt"), Path.Combine(stage, "installed-manifest.sig")));
            Directory.Move(stage, root);
        }
        finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }

    /// <summary>
    /// The lock is held while the selected release is verified and the process started, so an
    /// update cannot switch versions between the check and the start. It is released before any
    /// health wait. In startup mode, an explicit stop marker returns 0 without launching.
    /// </summary>
    static int Launch(string root, bool health, bool startup = false, bool trayHealth = false)
    {
        Process p;
        using (FileStream gate = Gate(root))
        {
            Selection s = Active(root);
            Release release = LoadRelease(root, s.Current);
            if (startup && ExplicitlyStopped(root)) return 0;
            string app = Path.Combine(release.Root, "app");
            string exe = Path.Combine(root, "runtime", "electron.exe");
            // trayHealth takes precedence over health. Startup mode adds --startup-tray to the
            // runtime arguments.
            string options = (startup ? " --startup-tray" : "") + (trayHealth ? " --native-tray-health" : health ? " --native-desktop-health" : "");
            // The runtime always comes from root, while the quoted app path and working directory
            // come from the selected release, which may be a versions slot.
            ProcessStartInfo info = new ProcessStartInfo(exe, "\"" + app + "\"" + options) { WorkingDirectory = app, UseShellExecute = false };
            // Inherited variables that would change how the runtime starts or where it looks are
            // removed from the child environment.
            foreach (string name in new[] { "ELECTRON_RUN_AS_NODE", "NODE_PATH", "DF_TORRENT_INSTALL_ROOT", "DF_NATIVE_LAB_ROOT" }) info.EnvironmentVariables.Remove(name);
            p = Process.Start(info);
        }
        using (p)
        {
            if (health || trayHealth)
            {
                // Health modes wait up to 60 seconds and return the child's exit code. A normal
                // launch returns 0 at once.
                Need(p.WaitForExit(60000), "Desktop health timeout");
                return p.ExitCode;
            }
            return 0;
        }
    }

    /// <summary>
    /// The entry point runs on a single-threaded apartment, which the message boxes and the
    /// WScript.Shell COM calls need. Any exception becomes exit code 1.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            return Maintenance(args);
        }
        catch (Exception e)
        {
            // Non-interactive verbs, and the quiet uninstall worker, report to stderr. All other
            // verbs show a message box.
            if (args.Length > 0 && (args[0] == "--register" || args[0] == "--install-silent" || args[0] == "--verify-release" || args[0] == "--uninstall-keep" || (args[0] == "--remove-worker" && args.Length == 4 && args[3] == "quiet"))) Console.Error.WriteLine(e.Message);
            else MessageBox.Show(e.Message, "GarroNia Torrent", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Reads the fourth line without checking the signature; every caller runs VerifyIndex on the
    /// same manifest first.
    /// </summary>
    static string VersionOf(string manifest) { return File.ReadAllText(manifest, UTF8).Split('\n')[3]; }

    /// <summary>
    /// Uses the same pattern as the manifest header, so Version receives exactly three parts, and
    /// CompareTo orders them numerically.
    /// </summary>
    static Version Number(string v)
    {
        Need(Regex.IsMatch(v, "^(0|[1-9]\\d{0,5})\\.(0|[1-9]\\d{0,5})\\.(0|[1-9]\\d{0,5})$"), "Invalid release version");
        return new Version(v);
    }

    /// <summary>
    /// Only major and minor are compared: "1.4.2" and "1.4.9" are compatible, "1.5.0" is not.
    /// </summary>
    static bool Compatible(string a, string b)
    {
        Version x = Number(a), y = Number(b);
        return x.Major == y.Major && x.Minor == y.Minor;
    }

    /// <summary>
    /// Verifies only the root manifest's signature and format, not the files, and returns its
    /// version.
    /// </summary>
    static string BaseVersion(string root)
    {
        string manifest = Path.Combine(root, "installed-manifest.txt");
        VerifyIndex(manifest, Path.Combine(root, "installed-manifest.sig"));
        return VersionOf(manifest);
    }

    /// <summary>
    /// Writes a temp file in the same folder, flushes it to disk, then either replaces the existing
    /// file or moves the temp into place, so readers see old or new content but never a partial
    /// write. The finally block removes the temp if the swap failed.
    /// </summary>
    static void AtomicText(string file, string content)
    {
        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            byte[] data = UTF8.GetBytes(content);
            using (FileStream s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { s.Write(data, 0, data.Length); s.Flush(true); }
            if (File.Exists(file)) { Regular(file); File.Replace(temp, file, null, true); }
            else File.Move(temp, file);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Exclusive open (FileShare.None) of a lock file in root. While another process holds it, the
    /// open throws IOException, retried 40 times with 250 ms pauses, roughly ten seconds. The
    /// caller must dispose the returned stream to release the lock. Its contents are never used.
    /// </summary>
    static FileStream Gate(string root)
    {
        DirectorySafe(root);
        string file = Path.Combine(root, "native-update.lock");
        for (int i = 0; i < 40; i++)
        {
            try
            {
                if (File.Exists(file)) Regular(file);
                return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) { Thread.Sleep(250); }
        }
        throw new IOException("Native update busy");
    }

    /// <summary>
    /// Without the file, the base version is current and there is no previous version.
    /// </summary>
    static Selection Active(string root)
    {
        string v = BaseVersion(root);
        Number(v);
        string file = Path.Combine(root, "active-release.txt");
        if (!File.Exists(file)) return new Selection { Current = v, Previous = null };
        Regular(file);
        Need(new FileInfo(file).Length < 256, "Invalid active release");
        string[] l = File.ReadAllText(file, UTF8).Split('\n');
        // The expected format is a magic line, the current version, the previous version or "-",
        // and a final newline.
        Need(l.Length == 4 && l[0] == "DF-NATIVE-ACTIVE-1" && l[3] == "", "Invalid active release");
        Number(l[1]);
        if (l[2] != "-") Number(l[2]);
        // Both versions must share major.minor with the base install, and previous must differ
        // from current.
        Need(Compatible(l[1], v) && (l[2] == "-" || (Compatible(l[2], v) && l[1] != l[2])), "Incompatible active release");
        return new Selection { Current = l[1], Previous = l[2] == "-" ? null : l[2] };
    }

    static void SetActive(string root, string current, string previous)
    {
        // Writes exactly the format Active parses, with "-" standing for no previous version.
        AtomicText(Path.Combine(root, "active-release.txt"), "DF-NATIVE-ACTIVE-1\n" + current + "\n" + (previous ?? "-") + "\n");
    }

    /// <summary>
    /// Like VerifyPayload, but limited to entries under one prefix and at least one must exist.
    /// LoadRelease uses it to check a slot's app tree and root's runtime tree separately.
    /// </summary>
    static void VerifyTree(string root, List<Entry> entries, string prefix)
    {
        DirectorySafe(root);
        HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Entry e in entries) if (e.Name.StartsWith(prefix + "/", StringComparison.Ordinal))
        {
            expected.Add(e.Name);
            int s = e.Name.LastIndexOf('/');
            while (s >= 0) { string d = e.Name.Substring(0, s); dirs.Add(d); s = d.LastIndexOf('/'); }
        }
        Need(expected.Count > 0, "Missing release tree");
        Walk(root, Path.Combine(root, prefix), expected, dirs);
        Need(expected.Count == 0, "Missing release files");
        foreach (Entry e in entries) if (e.Name.StartsWith(prefix + "/", StringComparison.Ordinal))
        {
            string p = FileAt(root, e.Name);
            Regular(p);
            Need(new FileInfo(p).Length == e.Size && Sha(p) == e.Hash, "Payload integrity failed: " + e.Name);
        }
    }

    /// <summary>
    /// Chooses the folder for version v and fully verifies it. For example, with base 1.2.0 and v
    /// 1.2.3 it reads versions\1.2.3\release-manifest.txt. The runtime is always checked in root,
    /// so every compatible release must list the same runtime files.
    /// </summary>
    static Release LoadRelease(string root, string v)
    {
        Number(v);
        string installed = BaseVersion(root);
        Need(Compatible(v, installed), "Incompatible native update");
        string dir = v == installed ? root : Path.Combine(root, "versions", v);
        if (!Same(dir, root)) DirectorySafe(Path.Combine(root, "versions"));
        DirectorySafe(dir);
        string manifest = Path.Combine(dir, Same(dir, root) ? "installed-manifest.txt" : "release-manifest.txt");
        string signature = Path.Combine(dir, Same(dir, root) ? "installed-manifest.sig" : "release-manifest.sig");
        List<Entry> entries = VerifyIndex(manifest, signature);
        // Ties the folder name to the signed version, so a slot holding a different release's
        // manifest is refused.
        Need(VersionOf(manifest) == v, "Release version mismatch");
        VerifyTree(dir, entries, "app");
        VerifyTree(root, entries, "runtime");
        return new Release { Root = dir, Version = v, Entries = entries };
    }

    /// <summary>
    /// Only null is accepted, and Maintenance always passes null, so the built-in channel is used.
    /// TLS 1.2 is set for the whole process.
    /// </summary>
    static Uri BaseUri(string qa)
    {
        Need(qa == null, "Unexpected update endpoint");
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        return new Uri(NativeChannel);
    }

    static HttpWebResponse Fetch(Uri b, string route)
    {
        Uri uri = new Uri(b, route);
        // The resolved URL must keep the base scheme, host and port and stay under the base path,
        // so an escaped route cannot point elsewhere.
        Need(uri.Scheme == b.Scheme && uri.Authority == b.Authority && uri.AbsolutePath.StartsWith(b.AbsolutePath, StringComparison.Ordinal), "Invalid update URL");
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(uri);
        // With redirects off, a 3xx answer reaches the status check below and is rejected like any
        // status other than 200.
        r.AllowAutoRedirect = false; r.Timeout = 15000; r.ReadWriteTimeout = 30000; r.AutomaticDecompression = DecompressionMethods.None;
        // Identity encoding keeps the received byte count equal to the signed file size.
        r.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
        r.UserAgent = "GarroNiaTorrentNative/0.3";
        HttpWebResponse response = (HttpWebResponse)r.GetResponse();
        if (response.StatusCode != HttpStatusCode.OK) { response.Close(); throw new IOException("Invalid update HTTP status"); }
        return response;
    }

    /// <summary>
    /// CreateNew fails if the target exists. max caps any download. exact, when 0 or more, must
    /// match the final length.
    /// </summary>
    static void Receive(Uri b, string route, string file, long max, long exact = -1)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        using (HttpWebResponse response = Fetch(b, route))
        {
            // A ContentLength of -1 means the header is absent, so only the streamed count is
            // enforced. With exact 500, a header of 600 fails before reading, and an absent header
            // is checked while reading.
            Need(response.ContentLength <= max && (exact < 0 || response.ContentLength < 0 || response.ContentLength == exact), "Update response length invalid");
            using (Stream s = response.GetResponseStream())
            using (FileStream o = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[131072];
                long total = 0;
                int n;
                while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += n;
                    // The running total stops an oversized body while it streams, not only after
                    // it ends.
                    Need(total <= max && (exact < 0 || total <= exact), "Update exceeds signed length");
                    o.Write(buffer, 0, n);
                }
                // An empty body fails, as does a short body when an exact size is required.
                Need(total > 0 && (exact < 0 || total == exact), "Incomplete update");
                o.Flush(true);
            }
        }
    }

    /// <summary>
    /// Returns null when no update is staged. Otherwise the file is at most 64 bytes and holds one
    /// version, whitespace trimmed.
    /// </summary>
    static string Pending(string root)
    {
        string file = Path.Combine(root, "pending-release.txt");
        if (!File.Exists(file)) return null;
        Regular(file);
        Need(new FileInfo(file).Length <= 64, "Invalid pending release");
        string v = File.ReadAllText(file, UTF8).Trim();
        Number(v);
        return v;
    }

    /// <summary>
    /// JavaScriptSerializer turns the string into a quoted, escaped JSON literal, and null becomes
    /// the empty literal.
    /// </summary>
    static string Esc(string s)
    {
        return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(s ?? "");
    }

    /// <summary>
    /// Builds the status JSON by hand. Because installed comes from Active, writing a status fails
    /// whenever the active selection is invalid. A null available or pending version becomes JSON
    /// null.
    /// </summary>
    static void Status(string root, string phase, string available, string pending, string message, long bytes = 0, long total = 0)
    {
        string installed = Active(root).Current;
        string data = "{\"phase\":" + Esc(phase) + ",\"installed\":" + Esc(installed) + ",\"available\":" + (available == null ? "null" : Esc(available)) + ",\"pending\":" + (pending == null ? "null" : Esc(pending)) + ",\"message\":" + Esc(message) + ",\"received\":" + bytes.ToString(CultureInfo.InvariantCulture) + ",\"total\":" + total.ToString(CultureInfo.InvariantCulture) + ",\"checkedAt\":" + Esc(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)) + "}";
        AtomicText(Path.Combine(root, "native-update-status.json"), data);
    }

    /// <summary>
    /// Looks for runtime or worker processes whose executable lies under root.
    /// InvalidOperationException covers a process that exited during the check. Access errors on a
    /// process that is still running throw, because quiet cannot be confirmed.
    /// </summary>
    static bool AliveUnder(string root)
    {
        foreach (string name in new[] { "electron", "GarroNiaNativeWorker" })
            foreach (Process p in Process.GetProcessesByName(name)) using (p)
            {
                try { if (!p.HasExited && p.MainModule.FileName.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true; }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception e) { if (!p.HasExited) throw new IOException("Cannot confirm engine quiescence", e); }
            }
        return false;
    }

    static void WaitQuiet(string root)
    {
        // Polls 240 times with 250 ms pauses, roughly one minute, before giving up.
        for (int i = 0; i < 240; i++)
        {
            if (!AliveUnder(root)) return;
            Thread.Sleep(250);
        }
        throw new IOException("Native UI/engine still active; update not applied");
    }

    /// <summary>
    /// Passes when there is no state folder or no records file. Otherwise the file must be at most
    /// 32 MiB and parse to an object whose schema is the integer 1, whose clean is true and whose
    /// records is an array. The stop marker file must also exist.
    /// </summary>
    static void RequireCleanState(string root)
    {
        string state = Path.Combine(root, "data", "NativeLabQA", "desktop", "state");
        if (!Directory.Exists(state)) return;
        DirectorySafe(state);
        string file = Path.Combine(state, "native-records.json");
        if (!File.Exists(file)) return;
        Regular(file);
        Need(new FileInfo(file).Length <= 32 * 1024 * 1024, "Transfer state exceeds update validation budget");
        System.Web.Script.Serialization.JavaScriptSerializer parser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 64 };
        Dictionary<string, object> value = parser.DeserializeObject(File.ReadAllText(file, UTF8)) as Dictionary<string, object>;
        Need(value != null && value.ContainsKey("schema") && Object.Equals(value["schema"], 1) && value.ContainsKey("clean") && Object.Equals(value["clean"], true) && value.ContainsKey("records") && value["records"] is object[], "Transfer state not clean; start and stop the current motor first");
        Regular(Path.Combine(state, "engine-stopped.json"));
    }

    /// <summary>
    /// Removes the staged-update marker if present, refusing a linked or directory entry.
    /// </summary>
    static void ClearPending(string root)
    {
        string file = Path.Combine(root, "pending-release.txt");
        if (File.Exists(file)) { Regular(file); File.Delete(file); }
    }

    /// <summary>
    /// Runs the candidate's probe script under the shared runtime in node mode, giving it a fresh
    /// scratch folder under root. It must exit with code 0 within 30 seconds.
    /// </summary>
    static void Probe(string root, Release release)
    {
        string c = Path.Combine(root, "native-probe-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(c);
        try
        {
            string js = Path.Combine(release.Root, "app", "EngineLab", "native-release-probe.cjs");
            ProcessStartInfo probeInfo = new ProcessStartInfo(Path.Combine(root, "runtime", "electron.exe"), "\"" + js + "\" \"" + c + "\"") {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.Combine(release.Root, "app"),
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (string name in new[] { "NODE_PATH", "DF_TORRENT_INSTALL_ROOT", "DF_NATIVE_LAB_ROOT" }) probeInfo.EnvironmentVariables.Remove(name);
            probeInfo.EnvironmentVariables["ELECTRON_RUN_AS_NODE"] = "1";
            using (Process p = Process.Start(probeInfo))
            {
                // Asynchronous reads drain both redirected pipes, so a chatty probe cannot block
                // on a full buffer. The text is discarded.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // A stuck probe is killed and given five seconds to end before the failure is
                // thrown.
                if (!p.WaitForExit(30000)) { p.Kill(); p.WaitForExit(5000); throw new IOException("Candidate native health timed out"); }
                Need(p.ExitCode == 0, "Candidate native health failed: " + p.ExitCode);
            }
        }
        finally { if (Directory.Exists(c)) Directory.Delete(c, true); }
    }

    /// <summary>
    /// Under the lock: verifies the current release, fetches and verifies the latest manifest, and
    /// stops if it is not newer or was rejected before. Otherwise it downloads and verifies the app
    /// tree into a stage under root and moves it to versions/&lt;version&gt;, or reuses an
    /// identical slot. Then it records the version as pending. Any failure writes an error status
    /// and rethrows.
    /// </summary>
    static void CheckUpdate(string root, string qa)
    {
        using (FileStream gate = Gate(root))
        {
            Selection active = Active(root);
            LoadRelease(root, active.Current);
            string candidate = null;
            // The stage sits in root, so the move into versions stays on one volume.
            string stage = Path.Combine(root, "native-stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            try
            {
                Status(root, "checking", null, Pending(root), "A verificar o canal nativo.", 0, 0);
                Uri b = BaseUri(qa);
                Receive(b, "latest.txt", Path.Combine(stage, "release-manifest.txt"), 131072, -1);
                Receive(b, "latest.sig", Path.Combine(stage, "release-manifest.sig"), 4096, -1);
                List<Entry> manifestEntries = VerifyIndex(Path.Combine(stage, "release-manifest.txt"), Path.Combine(stage, "release-manifest.sig"));
                candidate = VersionOf(Path.Combine(stage, "release-manifest.txt"));
                Need(Compatible(candidate, active.Current), "Update requires a new migration/installer");
                // Version compares numerically, so "1.2.10" is newer than "1.2.9"; an equal or
                // older candidate is reported as current.
                if (Number(candidate).CompareTo(Number(active.Current)) <= 0)
                {
                    Status(root, "current", candidate, null, "Versao atualizada.", 0, 0);
                    return;
                }
                string rejected = Path.Combine(root, "rejected-release.txt");
                if (File.Exists(rejected))
                {
                    Regular(rejected);
                    Need(new FileInfo(rejected).Length <= 64, "Invalid rejected release");
                    // A candidate equal to the recorded rejected version is not downloaded again.
                    if (File.ReadAllText(rejected, UTF8).Trim() == candidate) { Status(root, "rejected", candidate, null, "Versao rejeitada pela validacao.", 0, 0); return; }
                }
                // The candidate must list the runtime already in root, because LoadRelease always
                // verifies the runtime there.
                VerifyTree(root, manifestEntries, "runtime");
                string versions = Path.Combine(root, "versions");
                if (!Directory.Exists(versions)) Directory.CreateDirectory(versions);
                DirectorySafe(versions);
                string final = Path.Combine(versions, candidate);
                long total = 0, done = 0;
                // Only app entries are downloaded, so progress totals count just their sizes.
                foreach (Entry e in manifestEntries) if (e.Name.StartsWith("app/", StringComparison.Ordinal)) total += e.Size;
                if (Directory.Exists(final))
                {
                    LoadRelease(root, candidate);
                    // An existing slot must hold byte-identical manifest bytes, compared by hash,
                    // so a version number can never refer to two different releases.
                    Need(Sha(Path.Combine(final, "release-manifest.txt")) == Sha(Path.Combine(stage, "release-manifest.txt")), "Immutable update version conflict");
                }
                else
                {
                foreach (Entry e in manifestEntries) if (e.Name.StartsWith("app/", StringComparison.Ordinal))
                {
                    Status(root, "downloading", candidate, null, "A receber a nova aplicacao.", done, total);
                    // Each path segment is percent-escaped: "app/a b.js" for 1.2.3 becomes
                    // releases/1.2.3/app/a%20b.js.
                    string route = "releases/" + candidate + "/" + String.Join("/", Array.ConvertAll(e.Name.Split('/'), x => Uri.EscapeDataString(x)));
                    string target = FileAt(stage, e.Name);
                    // The signed size is both the limit and the exact length required.
                    Receive(b, route, target, e.Size, e.Size);
                    Need(Sha(target) == e.Hash, "Downloaded file integrity failed: " + e.Name);
                    done += e.Size;
                }
                // The stage holds the two manifest files plus app, so only the app tree is
                // verified before the move.
                VerifyTree(stage, manifestEntries, "app");
                Directory.Move(stage, final);
                }
                // The release is re-verified from its final location before it is marked pending.
                LoadRelease(root, candidate);
                AtomicText(Path.Combine(root, "pending-release.txt"), candidate + "\n");
                Status(root, "ready", candidate, candidate, "Atualizacao verificada. Aplicar apos guardar e parar o motor.", total, total);
            }
            catch (Exception e) { Status(root, "error", candidate, null, e.Message, 0, 0); throw; }
            finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
        }
    }

    /// <summary>
    /// The pending version must be newer than current and compatible with it. Running processes
    /// must stop and the transfer state must be clean before the probe, and again after it, since
    /// the probe itself runs the runtime from root. A failed probe records the version as rejected
    /// and clears pending. On success the old current becomes previous.
    /// </summary>
    static bool ApplyUpdate(string root)
    {
        using (FileStream gate = Gate(root))
        {
            Selection s = Active(root);
            string pending = Pending(root);
            Need(pending != null && Compatible(pending, s.Current) && Number(pending).CompareTo(Number(s.Current)) > 0, "No newer staged update");
            WaitQuiet(root);
            RequireCleanState(root);
            Release r = LoadRelease(root, pending);
            try { Probe(root, r); }
            catch (Exception e)
            {
                AtomicText(Path.Combine(root, "rejected-release.txt"), pending + "\n");
                ClearPending(root);
                Status(root, "rejected", pending, null, e.Message, 0, 0);
                throw;
            }
            WaitQuiet(root);
            RequireCleanState(root);
            SetActive(root, pending, s.Current);
            ClearPending(root);
            Status(root, "current", pending, null, "Nova versao validada e ativada.", 0, 0);
            return true;
        }
    }

    /// <summary>
    /// Needs a recorded previous version. That version is verified and probed, then made current
    /// with no previous, so a second rollback fails. The abandoned version is recorded as rejected,
    /// so CheckUpdate will not stage it again.
    /// </summary>
    static void RollbackUpdate(string root)
    {
        using (FileStream gate = Gate(root))
        {
            Selection s = Active(root);
            Need(s.Previous != null && Compatible(s.Current, s.Previous), "No compatible previous release");
            WaitQuiet(root);
            RequireCleanState(root);
            Release r = LoadRelease(root, s.Previous);
            Probe(root, r);
            WaitQuiet(root);
            SetActive(root, r.Version, null);
            ClearPending(root);
            AtomicText(Path.Combine(root, "rejected-release.txt"), s.Current + "\n");
            Status(root, "rollback", s.Current, null, "Versao anterior recuperada; dados mantidos.", 0, 0);
        }
    }

    /// <summary>
    /// Returns the user's Startup folder or Start menu Programs folder, canonical and link-free.
    /// </summary>
    static string ShellDirectory(string root, bool startup)
    {
        string p = Environment.GetFolderPath(startup ? Environment.SpecialFolder.Startup : Environment.SpecialFolder.Programs);
        Need(!String.IsNullOrEmpty(p) && Path.IsPathRooted(p), "User shell folder unavailable");
        DirectorySafe(p);
        return Canon(p);
    }

    static string LinkArguments(string root, bool startup)
    {
        // A startup shortcut passes --startup-tray, which Maintenance sends to Launch in startup
        // mode.
        if (!startup) return "";
        return "--startup-tray";
    }

    /// <summary>
    /// Reads the .lnk through the WScript.Shell COM object. It matches only when target and working
    /// directory are equal ignoring case and arguments are equal exactly. Both COM objects are
    /// released even when reading fails.
    /// </summary>
    static bool MatchesShortcut(string link, string exe, string args, string root)
    {
        Regular(link);
        Type t = Type.GetTypeFromProgID("WScript.Shell", true);
        object shell = null;
        object sc = null;
        try
        {
            shell = Activator.CreateInstance(t);
            sc = ((dynamic)shell).CreateShortcut(link);
            dynamic s = sc;
            return Same(Canon((string)s.TargetPath), exe) && String.Equals((string)s.Arguments, args, StringComparison.Ordinal) && Same(Canon((string)s.WorkingDirectory), root);
        }
        finally
        {
            if (sc != null) Marshal.FinalReleaseComObject(sc);
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Absent means off. A present link that points elsewhere throws instead of reporting on.
    /// </summary>
    static bool ShortcutStatus(string root, bool startup)
    {
        string link = Path.Combine(ShellDirectory(root, startup), LinkName);
        if (!File.Exists(link)) return false;
        Need(MatchesShortcut(link, Path.Combine(root, "GarroNia Torrent.exe"), LinkArguments(root, startup), root), "Existing shortcut is not owned by this installation");
        return true;
    }

    /// <summary>
    /// Under the lock and with a verified active release: an existing link must be this
    /// installation's, and off deletes it. A new link is saved under a temp name in the same
    /// folder, read back and verified, and only then moved to the final name, so a failed save
    /// never leaves a partial shortcut there.
    /// </summary>
    static void SetShortcut(string root, bool startup, bool enabled)
    {
        using (FileStream gate = Gate(root))
        {
            LoadRelease(root, Active(root).Current);
            string directory = ShellDirectory(root, startup);
            string link = Path.Combine(directory, LinkName);
            string exe = Path.Combine(root, "GarroNia Torrent.exe");
            string args = LinkArguments(root, startup);
            Regular(exe);
            if (File.Exists(link))
            {
                Need(MatchesShortcut(link, exe, args, root), "Existing shortcut is not owned by this installation");
                if (!enabled) File.Delete(link);
                return;
            }
            if (!enabled) return;
            string temp = Path.Combine(directory, ".garronia-" + Guid.NewGuid().ToString("N") + ".lnk");
            Type t = Type.GetTypeFromProgID("WScript.Shell", true);
            object shell = null;
            object sc = null;
            try
            {
                shell = Activator.CreateInstance(t);
                sc = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { temp });
                dynamic s = sc;
                // WindowStyle 1 opens a normal window. The icon is the first icon of the installed
                // executable.
                s.TargetPath = exe; s.Arguments = args; s.WorkingDirectory = root; s.IconLocation = exe + ",0"; s.Description = startup ? "GarroNia Torrent - iniciar na bandeja do sistema" : "GarroNia Torrent"; s.WindowStyle = 1;
                s.Save();
                Need(MatchesShortcut(temp, exe, args, root), "Shortcut verification failed");
                File.Move(temp, link);
            }
            finally
            {
                if (sc != null) Marshal.FinalReleaseComObject(sc);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Only the presence of the stop marker matters; its contents are not read.
    /// </summary>
    static bool ExplicitlyStopped(string root)
    {
        string file = Path.Combine(root, "data", "NativeLabQA", "desktop", "state", "engine-stopped.json");
        if (!File.Exists(file)) return false;
        Regular(file);
        return true;
    }

    /// <summary>
    /// The same per-user uninstall key path is returned for every root.
    /// </summary>
    static string RegistrationKey(string root)
    {
        return "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\GarroNiaTorrentNative";
    }

    static string UninstallArgs(string root)
    {
        return "--uninstall";
    }

    /// <summary>
    /// The quoted uninstaller path followed by --uninstall. CheckRegistrationOwner compares against
    /// this exact string.
    /// </summary>
    static string UninstallCommand(string root)
    {
        return "\"" + Path.Combine(root, UninstallerName) + "\" " + UninstallArgs(root);
    }

    static Entry MaintenanceEntry(Release r)
    {
        // Returns null when the release does not list the helper, and RegisterInstalled then does
        // nothing.
        return r.Entries.Find(x => x.Name == MaintenanceRelative);
    }

    /// <summary>
    /// True when the file's hash and size equal the helper entry of any verified manifest: the base
    /// install in root, or a versions folder named 0.3.&lt;n&gt;. A candidate whose check throws
    /// IOException or CryptographicException is skipped.
    /// </summary>
    static bool MatchesSignedHelper(string root, string exe)
    {
        Regular(exe);
        string hash = Sha(exe);
        List<string> versions = new List<string> { BaseVersion(root) };
        string storage = Path.Combine(root, "versions");
        if (Directory.Exists(storage))
        {
            DirectorySafe(storage);
            foreach (string child in Directory.GetDirectories(storage))
            {
                string name = Path.GetFileName(child);
                // Only names such as "0.3.12" count; "0.4.0" and "0.3.012" are ignored.
                if (Regex.IsMatch(name, "^0\\.3\\.(0|[1-9]\\d{0,5})$")) versions.Add(name);
            }
        }
        foreach (string v in versions.Distinct())
        {
            try
            {
                string dir = v == BaseVersion(root) ? root : Path.Combine(storage, v);
                DirectorySafe(dir);
                List<Entry> entries = VerifyIndex(Path.Combine(dir, Same(dir, root) ? "installed-manifest.txt" : "release-manifest.txt"), Path.Combine(dir, Same(dir, root) ? "installed-manifest.sig" : "release-manifest.sig"));
                Entry expected = entries.Find(x => x.Name == MaintenanceRelative);
                if (expected != null && expected.Hash == hash && expected.Size == new FileInfo(exe).Length) return true;
            }
            catch (IOException) { }
            catch (CryptographicException) { }
        }
        return false;
    }

    /// <summary>
    /// A null key means nothing is registered. Otherwise both the install location and the
    /// uninstall command must equal this installation's values, so an entry pointing elsewhere is
    /// neither overwritten nor deleted.
    /// </summary>
    static void CheckRegistrationOwner(string root, Microsoft.Win32.RegistryKey key)
    {
        if (key == null) return;
        Need(string.Equals(key.GetValue("InstallLocation") as string, root, StringComparison.OrdinalIgnoreCase) && string.Equals(key.GetValue("UninstallString") as string, UninstallCommand(root), StringComparison.OrdinalIgnoreCase), "Existing Windows registration belongs to another installation");
    }

    /// <summary>
    /// Under the lock: checks the active release's helper against its manifest hash, and installs
    /// it as the root uninstaller when that file is absent or differs. A differing existing file
    /// must match some signed helper first. The copy goes through a verified temp file, then the
    /// uninstall registry values are written.
    /// </summary>
    static void RegisterInstalled(string root)
    {
        using (FileStream gate = Gate(root))
        {
            Release release = LoadRelease(root, Active(root).Current);
            Entry helper = MaintenanceEntry(release);
            if (helper == null) return;
            string source = FileAt(release.Root, MaintenanceRelative);
            string uninstall = Path.Combine(root, UninstallerName);
            Regular(source);
            Need(Sha(source) == helper.Hash, "Maintenance signature mismatch");
            // Opens the current user's hive in the 64-bit view, the same view PerformUninstall
            // uses to delete the entry.
            using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64))
            {
                using (var existing = k.OpenSubKey(RegistrationKey(root))) CheckRegistrationOwner(root, existing);
                if (File.Exists(uninstall)) Regular(uninstall);
                if (!File.Exists(uninstall) || Sha(uninstall) != helper.Hash)
                {
                    if (File.Exists(uninstall)) Need(MatchesSignedHelper(root, uninstall), "Existing uninstaller is not owned by this application");
                    string temp = uninstall + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        File.Copy(source, temp, false);
                        Need(Sha(temp) == helper.Hash, "Uninstaller copy mismatch");
                        if (File.Exists(uninstall)) File.Replace(temp, uninstall, null, true);
                        else File.Move(temp, uninstall);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                using (var sub = k.CreateSubKey(RegistrationKey(root)))
                {
                    sub.SetValue("DisplayName", "GarroNia Torrent");
                    sub.SetValue("Publisher", "GarroNia");
                    sub.SetValue("DisplayVersion", release.Version);
                    sub.SetValue("DisplayIcon", Path.Combine(root, "GarroNia Torrent.exe") + ",0");
                    sub.SetValue("InstallLocation", root);
                    sub.SetValue("UninstallString", UninstallCommand(root));
                    sub.SetValue("URLInfoAbout", "https://site.example/torrent.html");
                    // The install date from the first registration is kept; it is only written
                    // when absent.
                    if (sub.GetValue("InstallDate") == null) sub.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                    // The size is reported in KiB rounded up: 1,500,000 bytes gives
                    // (1,500,000+1023)/1024 = 1465, capped at int.MaxValue to fit a DWORD.
                    long size = release.Entries.Sum(x => x.Size) + new FileInfo(uninstall).Length;
                    sub.SetValue("EstimatedSize", unchecked((int)Math.Min(int.MaxValue, ((size + 1023) / 1024))), Microsoft.Win32.RegistryValueKind.DWord);
                    sub.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    sub.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    sub.Flush();
                }
            }
        }
    }

    /// <summary>
    /// Unlike ShortcutStatus, a link that belongs elsewhere returns false instead of throwing.
    /// </summary>
    static bool OwnedLink(string root, bool startup)
    {
        string link = Path.Combine(ShellDirectory(root, startup), LinkName);
        return File.Exists(link) && MatchesShortcut(link, Path.Combine(root, "GarroNia Torrent.exe"), LinkArguments(root, startup), root);
    }

    static void RemoveOwnedLink(string root, bool startup)
    {
        string link = Path.Combine(ShellDirectory(root, startup), LinkName);
        if (File.Exists(link) && OwnedLink(root, startup)) File.Delete(link);
    }

    /// <summary>
    /// Recursively throws on any reparse point, so a following recursive delete cannot reach
    /// outside the tree.
    /// </summary>
    static void EnsureNoLinks(string d)
    {
        DirectorySafe(d);
        foreach (string x in Directory.GetFileSystemEntries(d))
        {
            FileAttributes a = File.GetAttributes(x);
            Need((a & FileAttributes.ReparsePoint) == 0, "Linked directory or file; retained for safety");
            if ((a & FileAttributes.Directory) != 0) EnsureNoLinks(x);
        }
    }

    /// <summary>
    /// Deletes slot/prefix only when it still exactly matches its manifest, contains no links and
    /// lies inside the archived folder. Otherwise it keeps the tree and writes the reason to
    /// stderr, so user-added files keep it.
    /// </summary>
    static void RemoveVerifiedTree(string archived, string slot, List<Entry> entries, string prefix)
    {
        string target = Path.Combine(slot, prefix);
        if (!Directory.Exists(target)) return;
        try
        {
            VerifyTree(slot, entries, prefix);
            EnsureNoLinks(target);
            Need(Canon(target).StartsWith(Canon(archived) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "Unexpected archive path");
            Directory.Delete(target, true);
        }
        catch (Exception e) { Console.Error.WriteLine("Retained " + prefix + ": " + e.Message); }
    }

    /// <summary>
    /// Missing files are skipped. Failures, including a linked entry, go to stderr rather than
    /// stopping the cleanup.
    /// </summary>
    static void DeleteOrdinary(string f)
    {
        if (!File.Exists(f)) return;
        try { Regular(f); File.Delete(f); }
        catch (Exception e) { Console.Error.WriteLine(e.Message); }
    }

    /// <summary>
    /// After checks, root is renamed to a sibling Torrent-Uninstalled-&lt;local time&gt;-&lt;8
    /// hex&gt; folder, and verified parts of that archive are deleted. Returns null when the
    /// archive ends up empty, otherwise its path for display.
    /// </summary>
    static string PerformUninstall(string root, bool keep)
    {
        Need(!AliveUnder(root), "Feche o GarroNia Torrent pela bandeja: Parar motor e sair.");
        RequireCleanState(root);
        string installed = BaseVersion(root);
        Release installedRelease = LoadRelease(root, installed);
        // Loading the active release as well stops the uninstall, before anything changes, when
        // the active selection does not verify.
        Release selected = LoadRelease(root, Active(root).Current);
        string parent = Path.GetDirectoryName(root);
        string final = Path.Combine(parent, "Torrent-Uninstalled-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        // Ownership is recorded before removal, so only shortcuts that were this installation's
        // are recreated if the rename fails.
        bool ownsStartup = OwnedLink(root, true), ownsDesktop = OwnedLink(root, false);
        using (var registry = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64))
        {
            using (var existing = registry.OpenSubKey(RegistrationKey(root))) CheckRegistrationOwner(root, existing);
            try
            {
                if (ownsStartup) RemoveOwnedLink(root, true);
                if (ownsDesktop) RemoveOwnedLink(root, false);
                // The gate is disposed before the move because its lock file lives inside root.
                using (FileStream gate = Gate(root))
                {
                    Need(!AliveUnder(root), "Motor ainda ativo");
                    RequireCleanState(root);
                }
                Directory.Move(root, final);
            }
            catch
            {
                if (Directory.Exists(root))
                {
                    // Best-effort restore of the removed shortcuts while root is still in place;
                    // errors here are ignored so the original failure is rethrown.
                    try { if (ownsDesktop) SetShortcut(root, false, true); if (ownsStartup) SetShortcut(root, true, true); } catch { }
                }
                throw;
            }
            // The registration is deleted only after the rename succeeded. A missing key is
            // ignored.
            registry.DeleteSubKeyTree(RegistrationKey(root), false);
        }
        string storage = Path.Combine(final, "versions");
        if (Directory.Exists(storage)) try
        {
            DirectorySafe(storage);
            foreach (string d in Directory.GetDirectories(storage))
            {
                if (!Regex.IsMatch(Path.GetFileName(d), "^0\\.3\\.(0|[1-9]\\d{0,5})$")) continue;
                try
                {
                    DirectorySafe(d);
                    var entries = VerifyIndex(Path.Combine(d, "release-manifest.txt"), Path.Combine(d, "release-manifest.sig"));
                    RemoveVerifiedTree(final, d, entries, "app");
                    // Manifest files are deleted only when the app tree is gone; otherwise they
                    // stay beside it.
                    if (!Directory.Exists(Path.Combine(d, "app")))
                    {
                        DeleteOrdinary(Path.Combine(d, "release-manifest.txt"));
                        DeleteOrdinary(Path.Combine(d, "release-manifest.sig"));
                    }
                    // A version slot is removed only once it is empty, and the versions folder
                    // likewise below.
                    if (Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d);
                }
                catch (Exception e) { Console.Error.WriteLine(e.Message); }
            }
            if (Directory.GetFileSystemEntries(storage).Length == 0) Directory.Delete(storage);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
        }
        // The base install's trees are checked against the manifest loaded before the rename.
        RemoveVerifiedTree(final, final, installedRelease.Entries, "app");
        RemoveVerifiedTree(final, final, installedRelease.Entries, "runtime");
        // A fixed list of top-level files is removed one by one. Anything else in the archive
        // stays.
        foreach (string file in new[] { "GarroNia Torrent.exe", UninstallerName, "native-update.lock", "active-release.txt", "pending-release.txt", "rejected-release.txt", "native-update-status.json", "installed-manifest.txt", "installed-manifest.sig" }) DeleteOrdinary(Path.Combine(final, file));
        // With keep, the data folder remains in the archive and its path is returned as the
        // backup.
        if (!keep)
        {
            string data = Path.Combine(final, "data");
            if (Directory.Exists(data))
            {
                try { EnsureNoLinks(data); Directory.Delete(data, true); }
                catch (Exception e) { Console.Error.WriteLine("Data retained: " + e.Message); }
            }
        }
        if (Directory.GetFileSystemEntries(final).Length == 0) { Directory.Delete(final); return null; }
        return final;
    }

    /// <summary>
    /// Dispatches on the first argument; each verb checks its own argument count. With no
    /// arguments, a copy that is not the installed executable installs from its own folder and then
    /// launches.
    /// </summary>
    static int Maintenance(string[] args)
    {
        string root = Root(new string[] { }, 0);
        string self = Canon(Application.ExecutablePath);
        string setup = Path.GetDirectoryName(self);
        string uninstaller = Path.Combine(root, UninstallerName);
        if (args.Length == 0)
        {
            if (!Same(self, Path.Combine(root, "GarroNia Torrent.exe"))) Install(setup, root);
            return Launch(root, false);
        }
        if (args[0] == "--install-silent" || args[0] == "--verify-release")
        {
            Need(args.Length == 1, "Invalid setup arguments");
            if (args[0] == "--install-silent") Install(setup, root);
            else VerifyPayload(Path.Combine(setup, "payload"), VerifyIndex(Path.Combine(setup, "release-manifest.txt"), Path.Combine(setup, "release-manifest.sig")));
            return 0;
        }
        if (args[0] == "--startup-tray" || args[0] == "--native-desktop-health" || args[0] == "--native-tray-health")
        {
            Need(args.Length == 1, "Invalid launch arguments");
            return Launch(root, args[0] == "--native-desktop-health", args[0] == "--startup-tray", args[0] == "--native-tray-health");
        }
        if (args[0] == "--check-update" || args[0] == "--apply-update" || args[0] == "--rollback-update")
        {
            Need(args.Length == 1, "Invalid update arguments");
            if (args[0] == "--check-update") CheckUpdate(root, null);
            else if (args[0] == "--apply-update") ApplyUpdate(root);
            else RollbackUpdate(root);
            return 0;
        }
        if (args[0] == "--menu-shortcut" || args[0] == "--startup-shortcut")
        {
            Need(args.Length == 2 && (args[1] == "on" || args[1] == "off" || args[1] == "status"), "Invalid shortcut arguments");
            bool startup = args[0] == "--startup-shortcut";
            if (args[1] == "status") Console.WriteLine(ShortcutStatus(root, startup) ? "on" : "off");
            else SetShortcut(root, startup, args[1] == "on");
            return 0;
        }
        if (args[0] == "--register")
        {
            Need(args.Length == 1, "Invalid registration arguments");
            Release release = LoadRelease(root, Active(root).Current);
            // Registration must run from the helper inside the active release's app tree.
            Need(Same(self, FileAt(release.Root, MaintenanceRelative)), "Run the active signed maintenance component");
            RegisterInstalled(root);
            return 0;
        }
        if (args[0] == "--uninstall" || args[0] == "--uninstall-keep")
        {
            // Must be the root uninstaller copy and match a signed helper. It then copies itself
            // to a temp worker folder and starts that copy with its own process id, so the files
            // under root can be moved once this process exits.
            Need(args.Length == 1 && Same(self, uninstaller) && MatchesSignedHelper(root, self), "Uninstaller identity mismatch");
            Need(!AliveUnder(root), "Feche o GarroNia Torrent pela bandeja: Parar motor e sair.");
            RequireCleanState(root);
            // --uninstall-keep is quiet and keeps data. In the dialog, Yes keeps data, No removes
            // it, and Cancel changes nothing.
            bool quiet = args[0] == "--uninstall-keep", keep = true;
            if (!quiet)
            {
                var choice = MessageBox.Show("Desinstalar o GarroNia Torrent?\n\nOs downloads ficam nas pastas onde os guardou.\n\nSim: guardar configuracoes e fila numa copia de seguranca.\nNao: remover tambem as configuracoes e fila.\nCancelar: nao alterar nada.", "GarroNia Torrent - Desinstalar", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                if (choice == DialogResult.Cancel) return 0;
                keep = choice == DialogResult.Yes;
            }
            string worker = Path.Combine(Path.GetTempPath(), "GarroNiaTorrentUninstall-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(worker);
            DirectorySafe(worker);
            string source = Path.Combine(worker, "Uninstall.exe");
            File.Copy(self, source, false);
            // The worker copy is compared by hash with the running executable before it is
            // started.
            Need(Sha(source) == Sha(self), "Uninstaller copy mismatch");
            using (Process p = Process.Start(new ProcessStartInfo(source, "--remove-worker " + Process.GetCurrentProcess().Id + " " + (keep ? "keep" : "remove") + " " + (quiet ? "quiet" : "show")) { WorkingDirectory = worker, UseShellExecute = false })) Need(p != null, "Cannot start uninstaller");
            return 0;
        }
        if (args[0] == "--remove-worker")
        {
            Need(args.Length == 4 && (args[2] == "keep" || args[2] == "remove") && (args[3] == "quiet" || args[3] == "show"), "Invalid uninstall arguments");
            string dir = Path.GetDirectoryName(self);
            // The worker must run as Uninstall.exe in a temp subfolder named with the fixed prefix
            // and 32 hex digits, as the --uninstall branch creates.
            Need(Same(Path.GetDirectoryName(dir), Canon(Path.GetTempPath())) && Regex.IsMatch(Path.GetFileName(dir), "^GarroNiaTorrentUninstall-[a-f0-9]{32}$") && Path.GetFileName(self) == "Uninstall.exe", "Invalid uninstall worker");
            Need(MatchesSignedHelper(root, self) && Sha(self) == Sha(uninstaller), "Uninstaller worker identity mismatch");
            // Waits up to 15 seconds for the launching process to end. ArgumentException from
            // GetProcessById means it has already exited.
            try { using (Process p = Process.GetProcessById(int.Parse(args[1]))) Need(p.WaitForExit(15000), "Uninstaller still active"); }
            catch (ArgumentException) { }
            // The worker's own folder, outside root, becomes the current directory before root is
            // renamed.
            Environment.CurrentDirectory = dir;
            string copy = PerformUninstall(root, args[2] == "keep");
            if (args[3] == "show") MessageBox.Show("GarroNia Torrent desinstalado. Os downloads foram mantidos." + (copy == null ? "" : "\n\nCopia de seguranca: " + copy), "GarroNia Torrent", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        // Any unrecognised verb ends here and is reported through Main.
        throw new IOException("Unknown maintenance operation");
    }
}
