/*
 * Checks the host's building blocks one at a time through Harness.Call: version parsing and
 * compatibility, payload verification against manifest entries, the pending-release and
 * clean-state checks, atomic writes, and downloads from a local HttpListener. Refusals are
 * compared by their exact IOException message, so any change to the host's wording breaks these
 * tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

// The rules behind the release signature, called directly on NativeSetupHost's private statics.
public class RuleTests
{
    /// <summary>
    /// Builds a List of the host's private nested Entry type by reflection and fills Name, Hash and
    /// Size from the files already on disk, so a fresh tree matches by construction.
    /// </summary>
    static object Entries(string root)
    {
        Type entry = Harness.Host.GetNestedType("Entry", BindingFlags.NonPublic);
        IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(entry));
        foreach (string n in Harness.Files)
        {
            object e = Activator.CreateInstance(entry);
            entry.GetField("Name").SetValue(e, n);
            entry.GetField("Hash").SetValue(e, Harness.Sha(Path.Combine(root, n)));
            entry.GetField("Size").SetValue(e, new FileInfo(Path.Combine(root, n)).Length);
            list.Add(e);
        }
        return list;
    }

    [Fact]
    public void VersionsCompareAndRefuse()
    {
        // The parts compare as numbers, so 10 is greater than 9, whereas plain string order would
        // put 0.3.10 first.
        Assert.True(((Version)Harness.Call("Number", "0.3.10")).CompareTo(Harness.Call("Number", "0.3.9")) > 0);
        // A leading zero and a two-part version are both refused.
        Assert.Equal("Invalid release version", Harness.Refusal("Number", "01.2.3"));
        Assert.Equal("Invalid release version", Harness.Refusal("Number", "1.2"));
        // The same major and minor version is expected to be compatible, while a step in the minor
        // version is not.
        Assert.True((bool)Harness.Call("Compatible", "0.3.1", "0.3.9"));
        Assert.False((bool)Harness.Call("Compatible", "0.3.9", "0.4.0"));
    }

    [Fact]
    public void PayloadTreeMatchesEntries()
    {
        string root = Harness.Folder();
        Harness.Payload(root);
        object entries = Entries(root);
        Harness.Call("VerifyPayload", root, entries);
        string extra = Path.Combine(root, "app", "extra.txt"), package = Path.Combine(root, "app", "package.json");
        File.WriteAllText(extra, "x");
        // An extra file is reported by its slash-separated path relative to root.
        Assert.Equal("Unexpected payload file: app/extra.txt", Harness.Refusal("VerifyPayload", root, entries));
        File.Delete(extra);
        File.Delete(package);
        Assert.Equal("Missing payload files", Harness.Refusal("VerifyPayload", root, entries));
        // APP/package.json is the same 16 bytes long as the original, so the size still matches
        // and only the hash catches the change.
        File.WriteAllText(package, "APP/package.json");
        Assert.Equal("Payload integrity failed: app/package.json", Harness.Refusal("VerifyPayload", root, entries));
        // Two parent steps climb above root, which FileAt refuses.
        Assert.Equal("Path escaped root", Harness.Refusal("FileAt", root, "app/../../x"));
    }

    [Fact]
    public void UpdateAndUninstallState()
    {
        string root = Harness.Folder(), pending = Path.Combine(root, "pending-release.txt");
        File.WriteAllText(pending, "0.3.4\n");
        Assert.Equal("0.3.4", Harness.Call("Pending", root));
        File.WriteAllText(pending, "0.3.x\n");
        Assert.Equal("Invalid release version", Harness.Refusal("Pending", root));

        Harness.Call("RequireCleanState", root);
        string state = Path.Combine(root, "data", "NativeLabQA", "desktop", "state"), records = Path.Combine(state, "native-records.json");
        Directory.CreateDirectory(state);
        File.WriteAllText(records, "{\"schema\":1,\"clean\":true,\"records\":[]}");
        // The records file alone is refused until engine-stopped.json exists beside it.
        Assert.StartsWith("Invalid or linked file: ", Harness.Refusal("RequireCleanState", root));
        File.WriteAllText(Path.Combine(state, "engine-stopped.json"), "{}");
        Harness.Call("RequireCleanState", root);
        // Even with the marker present, a records file marked unclean still blocks the operation.
        File.WriteAllText(records, "{\"schema\":1,\"clean\":false,\"records\":[]}");
        Assert.Equal("Transfer state not clean; start and stop the current motor first", Harness.Refusal("RequireCleanState", root));

        string active = Path.Combine(root, "active-release.txt");
        File.WriteAllText(active, "old content");
        // The previous, longer content must be fully replaced, so no tail of old content may
        // remain after "new".
        Harness.Call("AtomicText", active, "new");
        Assert.Equal("new", File.ReadAllText(active));
    }

    static void Answer(HttpListenerContext c)
    {
        using (HttpListenerResponse r = c.Response)
        {
            string path = c.Request.Url.AbsolutePath;
            // A redirect is answered with no body so the test can check that it is refused rather
            // than followed.
            if (path.EndsWith("/moved")) { r.StatusCode = 302; r.RedirectLocation = "/elsewhere"; return; }
            // The /long path sends 20 bytes against a length of 10; every other path sends bytes 1
            // to 10.
            byte[] body = new byte[path.EndsWith("/long") ? 20 : 10];
            for (int i = 0; i < body.Length; i++) body[i] = (byte)(i + 1);
            r.ContentLength64 = body.Length;
            r.OutputStream.Write(body, 0, body.Length);
        }
    }

    [Fact]
    public void DownloadsKeepToSignedLengthAndBase()
    {
        // Binding to port 0 and then stopping picks a free port for the HttpListener prefix.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Uri b = new Uri("http://127.0.0.1:" + port + "/torrent-native/");
        string dir = Harness.Folder();
        using (HttpListener server = new HttpListener())
        {
            server.Prefixes.Add(b.ToString());
            server.Start();
            // Exactly three requests are served, one each for ok, long and moved; the Fetch call
            // is expected to be refused without needing a response.
            Task.Run(() => { for (int i = 0; i < 3; i++) Answer(server.GetContext()); });
            // Both lengths are 10, which matches the ten bytes served for ok.
            Harness.Call("Receive", b, "ok", Path.Combine(dir, "ok"), 10L, 10L);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, File.ReadAllBytes(Path.Combine(dir, "ok")));
            // Either message passes, because the oversized body may be caught from its header
            // length or while it is being read.
            Assert.Contains(Harness.Refusal("Receive", b, "long", Path.Combine(dir, "long"), 10L, 10L), new[] { "Update response length invalid", "Update exceeds signed length" });
            Assert.Equal("Invalid update HTTP status", Harness.Refusal("Receive", b, "moved", Path.Combine(dir, "moved"), 10L, 10L));
            Assert.Equal("Invalid update URL", Harness.Refusal("Fetch", b, "../x"));
        }
    }
}
