using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the built programs from dist/ (or a copy of it) as their users run them.</summary>
static class Install {
    internal static readonly string Dist = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Install).Assembly.CodeBase).LocalPath), "..", "..", "..", "dist"));
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    internal static string Folder() {
        string folder = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A fresh install folder holding a copy of dist/ without what runs left there.</summary>
    internal static string Copy() {
        string root = Folder();
        foreach (string file in Directory.GetFiles(Dist, "*", SearchOption.AllDirectories)) {
            string target = root + file.Substring(Dist.Length);
            if (target.StartsWith(Path.Combine(root, "data")) || target.StartsWith(Path.Combine(root, "tests"))) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return root;
    }

    internal static Process Start(string file, string arguments, bool read = false) {
        return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = read });
    }

    /// <summary>Runs a program to its end and answers its exit code and, when asked, its output.</summary>
    static int Run(string file, string arguments, bool read, out string output) {
        using (Process process = Start(file, arguments, read)) {
            output = read ? process.StandardOutput.ReadToEnd() : "";
            Assert.True(process.WaitForExit(30000), file + " " + arguments + " did not end");
            return process.ExitCode;
        }
    }

    internal static int Run(string file, string arguments) {
        string output;
        return Run(file, arguments, false, out output);
    }

    internal static string Read(string file, string arguments) {
        string output;
        Run(file, arguments, true, out output);
        return output.Trim();
    }

    internal static int Mono(string exe, params string[] arguments) {
        return Run("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(arguments, a => "\"" + a + "\"")));
    }

    internal static void WaitFor(Func<bool> condition, string what, int seconds = 30) {
        Stopwatch waited = Stopwatch.StartNew();
        while (!condition()) {
            Assert.True(waited.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }

    /// <summary>The processes whose command line names the folder.</summary>
    internal static List<int> Processes(string folder) {
        var found = new List<int>();
        foreach (string entry in Directory.GetDirectories("/proc")) {
            int pid;
            if (!int.TryParse(Path.GetFileName(entry), out pid) || pid == Process.GetCurrentProcess().Id) continue;
            try { if (File.ReadAllText(Path.Combine(entry, "cmdline")).Contains(folder)) found.Add(pid); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return found;
    }

    internal static void Kill(string folder) {
        foreach (int pid in Processes(folder)) try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
        WaitFor(() => Processes(folder).Count == 0, "the processes to end");
    }

    internal static string Sha(string file) {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
    }

    internal static Dictionary<string, object> Parse(string text) {
        return Json.Deserialize<Dictionary<string, object>>(text.TrimStart('\uFEFF'));
    }

    internal static string X(string arguments) {
        return Read("xdotool", arguments);
    }

    /// <summary>The id of a top window or control window with this exact name, once it is mapped.</summary>
    internal static string Window(string name) {
        string found = null;
        WaitFor(delegate {
            foreach (string id in X("search --onlyvisible --name .").Split('\n'))
                if (id.Length > 0 && X("getwindowname " + id) == name) found = id;
            return found != null;
        }, "window " + name);
        return found;
    }

    /// <summary>Focuses a window and presses a key in it.</summary>
    internal static void Press(string window, string key) {
        X("windowfocus --sync " + window + " key " + key);
    }

    /// <summary>Clicks the middle of a window at its absolute place on the screen.</summary>
    internal static void Click(string window) {
        string info = Read("xwininfo", "-id " + window);
        var values = new Dictionary<string, int>();
        foreach (string line in info.Split('\n')) {
            string[] pair = line.Split(':');
            int value;
            if (pair.Length == 2 && int.TryParse(pair[1].Trim(), out value)) values[pair[0].Trim()] = value;
        }
        X("mousemove " + (values["Absolute upper-left X"] + values["Width"] / 2) + " " + (values["Absolute upper-left Y"] + values["Height"] / 2) + " click 1");
    }
}

/// <summary>
/// A window manager on the test display, so that windows take focus and maximize as on a desktop.
/// </summary>
public sealed class Desktop : IDisposable {
    readonly Process manager;

    public Desktop() {
        if (File.Exists("/usr/bin/openbox")) manager = Install.Start("/usr/bin/openbox", "");
        Thread.Sleep(500);
    }

    public void Dispose() {
        if (manager != null) { manager.Kill(); manager.Dispose(); }
    }
}

[CollectionDefinition("desktop")]
public class DesktopCollection : ICollectionFixture<Desktop> { }
