/*
 * Runs the tools shipped in dist/ through Mono as separate processes and judges them only by exit
 * codes and the files they leave. DependencyExtractor is given a zip, an entry name, the zip's
 * SHA-256, the entry's SHA-256 and a destination. InstallGuard is given an install root. The
 * Launcher runs against a fake runtime script. LoginSync is driven by reflection out of the window
 * executable.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Xunit;

public class DependencyExtractorTests {
    static readonly string Extractor = Path.Combine(Install.Dist, "tools", "DependencyExtractor.exe");
    readonly string folder = Install.Folder();

    /// <summary>
    /// Each call writes a new, uniquely named archive with a single entry into this test's own temp
    /// folder.
    /// </summary>
    string Zip(string entry, string content) {
        string zip = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write(content);
        return zip;
    }

    /// <summary>
    /// WriteAllText and the StreamWriter in Zip both write UTF-8 without a BOM, so this hash
    /// matches the bytes stored in the entry.
    /// </summary>
    static string Sha(string text) {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, text);
        try { return Install.Sha(file); } finally { File.Delete(file); }
    }

    [Fact]
    public void InstallsAVerifiedEntryOverTheOldFile() {
        string zip = Zip("bin/tool.dll", "new tool"), dest = Path.Combine(folder, "tool.dll");
        File.WriteAllText(dest, "old tool");
        // The zip hash is passed upper-case, so this also checks that the extractor compares
        // hashes regardless of case.
        Assert.Equal(0, Install.Mono(Extractor, zip, "bin/tool.dll", Install.Sha(zip).ToUpperInvariant(), Sha("new tool"), dest));
        Assert.Equal("new tool", File.ReadAllText(dest));
        // The extractor stages into dest + ".part"; after success, that file must be gone.
        Assert.False(File.Exists(dest + ".part"));
    }

    [Fact]
    public void RefusesWhatDoesNotVerify() {
        string zip = Zip("bin/tool.dll", "new tool"), empty = Zip("bin/tool.dll", ""), dest = Path.Combine(folder, "tool.dll");
        string notZip = Path.Combine(folder, "plain.zip");
        File.WriteAllText(notZip, "not a zip");
        // The exit codes name the step that refused: 20 for a wrong zip hash, 21 for an entry that
        // is missing, 22 for a wrong entry hash, 23 for a file that is not a zip, and 2 for a
        // wrong argument count.
        Assert.Equal(20, Install.Mono(Extractor, zip, "bin/tool.dll", Sha("other"), Sha("new tool"), dest));
        Assert.Equal(21, Install.Mono(Extractor, zip, "bin/missing.dll", Install.Sha(zip), Sha("new tool"), dest));
        // An entry that exists but is empty also gives 21, even though its hash is correct.
        Assert.Equal(21, Install.Mono(Extractor, empty, "bin/tool.dll", Install.Sha(empty), Sha(""), dest));
        Assert.Equal(22, Install.Mono(Extractor, zip, "bin/tool.dll", Install.Sha(zip), Sha("other"), dest));
        // dest did not exist before, so this shows that no refused run left a file or a partial
        // file behind.
        Assert.False(File.Exists(dest) || File.Exists(dest + ".part"));
        Assert.Equal(23, Install.Mono(Extractor, notZip, "bin/tool.dll", Install.Sha(notZip), Sha("new tool"), dest));
        Assert.Equal(2, Install.Mono(Extractor, zip, "bin/tool.dll", Install.Sha(zip), Sha("new tool")));
    }
}

public class InstallGuardTests {
    static readonly string Guard = Path.Combine(Install.Dist, "tools", "InstallGuard.exe");

    [Fact]
    public void FreeInstallIsZeroAndAHeldInstanceLockIsBusy() {
        string root = Install.Folder();
        // A fresh folder without data/ counts as free.
        Assert.Equal(0, Install.Mono(Guard, root));
        Directory.CreateDirectory(Path.Combine(root, "data"));
        using (FileStream held = new FileStream(Path.Combine(root, "data", "instance.lock"), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite)) {
            // Byte 0 is held by this test process, so the guard in another process sees the lock
            // and answers 10. Once unlocked, the same file answers 0 again.
            held.Lock(0, 1);
            Assert.Equal(10, Install.Mono(Guard, root));
            held.Unlock(0, 1);
            Assert.Equal(0, Install.Mono(Guard, root));
        }
    }

    [Fact]
    public void WantsExactlyOneArgument() {
        Assert.Equal(2, Install.Mono(Guard));
        Assert.Equal(2, Install.Mono(Guard, "a", "b"));
    }
}

/// <summary>
/// The desktop collection runs openbox, so the launcher's message window can take focus for the key
/// press.
/// </summary>
[Collection("desktop")]
public class LauncherTests {
    /// <summary>An install folder with the Launcher and a runtime that records how it was started.</summary>
    static string Fake(bool runtime, bool executable = true) {
        string root = Install.Folder();
        foreach (string file in new[] { "映仓.exe", "映仓.exe.config" }) File.Copy(Path.Combine(Install.Dist, file), Path.Combine(root, file));
        File.WriteAllText(Path.Combine(root, "launcher.py"), "");
        if (!runtime) return root;
        Directory.CreateDirectory(Path.Combine(root, "runtime"));
        // The fake runtime is a shell script that writes each argument on its own line and then
        // its working directory. One argument plus the pwd makes exactly two lines.
        File.WriteAllText(Path.Combine(root, "runtime", "pythonw.exe"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/../started.txt\"\npwd >> \"$(dirname \"$0\")/../started.txt\"\n");
        // With executable false the script stays non-executable, so the launcher cannot start it.
        if (executable) Install.Run("chmod", "+x \"" + Path.Combine(root, "runtime", "pythonw.exe") + "\"");
        return root;
    }

    [Fact]
    public void StartsTheServiceInTheInstallRootPastALeftoverUpdateLock() {
        string root = Fake(true);
        Directory.CreateDirectory(Path.Combine(root, "data"));
        File.WriteAllText(Path.Combine(root, "data", "update.lock"), "");
        Assert.Equal(0, Install.Mono(Path.Combine(root, "映仓.exe")));
        string started = Path.Combine(root, "started.txt");
        // The script writes in two steps, so the test waits for both lines before comparing.
        Install.WaitFor(() => File.Exists(started) && File.ReadAllLines(started).Length == 2, "the runtime");
        Assert.Equal(new[] { Path.Combine(root, "launcher.py"), root }, File.ReadAllLines(started));
    }

    /// <summary>A missing runtime, or one that cannot start, shows a message and starts nothing.</summary>
    [Fact]
    public void ShowsAMessageWhenTheRuntimeIsMissingOrCannotStart() {
        foreach (string root in new[] { Fake(false), Fake(true, false) }) {
            using (var launcher = Install.Start("mono", "\"" + Path.Combine(root, "映仓.exe") + "\"")) {
                // Pressing Return in the window titled 映仓 dismisses the message so the launcher
                // can exit.
                Install.Press(Install.Window("映仓"), "Return");
                Assert.True(launcher.WaitForExit(10000));
            }
            Assert.False(File.Exists(Path.Combine(root, "started.txt")));
        }
    }
}

public class LoginSyncTests {
    /// <summary>
    /// LoginSync is internal, so the type is loaded from the window executable and reached through
    /// non-public bindings.
    /// </summary>
    static readonly Type Sync = Assembly.LoadFrom(Path.Combine(Install.Dist, "tools", "desktop", "映仓窗口.exe")).GetType("LoginSync");
    /// <summary>
    /// Since is 100.
    /// </summary>
    readonly object sync = Activator.CreateInstance(Sync, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { 100.0 }, null);

    bool Observe(string digest, double now) {
        return (bool)Sync.GetMethod("Observe", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(sync, new object[] { digest, now });
    }

    [Fact]
    public void SyncsNewDigestsAndRetriesOnlyAfterFiveSeconds() {
        Assert.False(Observe("", 101));
        Assert.True(Observe("a", 101));
        // 105.9 − 101 = 4.9, which is under 5, so the retry is refused. At 106 the gap is 5, which
        // is not under 5, so it is accepted.
        Assert.False(Observe("a", 105.9));
        Assert.True(Observe("a", 106));
        // A different digest is accepted at once, whatever the timing of the last one.
        Assert.True(Observe("b", 106.5));
    }

    [Fact]
    public void NeverSyncsACompletedDigestAgain() {
        Assert.True(Observe("a", 101));
        Sync.GetMethod("Complete", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(sync, null);
        Assert.False(Observe("a", 120));
        Assert.True(Observe("b", 121));
        // "a" stays refused even after "b" became the accepted digest, because Complete put "a" in
        // the completed set.
        Assert.False(Observe("a", 130));
    }
}
