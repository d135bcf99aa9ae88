using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// The whole app in a fresh copy of dist/: the Launcher starts the service, which starts the
/// window. Commands and page messages go in, and answers come back, through the files the README
/// names.
/// </summary>
sealed class App : IDisposable {
    internal readonly string Root = Install.Copy();
    internal readonly int WindowPid;

    internal App(string windowArguments = "") {
        Environment.SetEnvironmentVariable("APP_WINDOW_ARGS", windowArguments);
        try {
            Assert.Equal(0, Install.Mono(Path.Combine(Root, "映仓.exe")));
            // The service reads the commands appended after it started, so the test waits for its window.
            Install.WaitFor(() => File.Exists(Data("ui-webview", "host-to-page.txt")), "the window");
            WindowPid = Convert.ToInt32(Result(Command("update_info"))["pid"]);
        } catch {
            Dispose();
            throw;
        }
    }

    internal string Data(params string[] parts) {
        return Path.Combine(Root, "data", Path.Combine(parts));
    }

    static List<Dictionary<string, object>> Lines(string file) {
        if (!File.Exists(file)) return new List<Dictionary<string, object>>();
        using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            return reader.ReadToEnd().Split('\n').Where(line => line.Trim().Length > 0).Select(Install.Parse).ToList();
    }

    /// <summary>Queues a command for the window and answers the index its result will have.</summary>
    internal int Send(string action, string values = "{}") {
        int index = Lines(Data("desktop-results.txt")).Count;
        Directory.CreateDirectory(Data());
        File.AppendAllText(Data("desktop-commands.txt"), action + " " + values + "\n");
        return index;
    }

    internal Dictionary<string, object> Await(int index) {
        List<Dictionary<string, object>> results = null;
        Install.WaitFor(() => (results = Lines(Data("desktop-results.txt"))).Count > index, "result " + index);
        return results[index];
    }

    internal Dictionary<string, object> Command(string action, string values = "{}") {
        return Await(Send(action, values));
    }

    internal static Dictionary<string, object> Result(Dictionary<string, object> answer) {
        Assert.False((bool)answer["error"], Install.Json.Serialize(answer));
        return (Dictionary<string, object>)answer["result"];
    }

    internal void Page(string message) {
        File.AppendAllText(Data("ui-webview", "page-to-host.txt"), message + "\n");
    }

    /// <summary>Waits for a message the window posted to the page.</summary>
    internal Dictionary<string, object> Posted(string type, Func<Dictionary<string, object>, bool> match = null, int seconds = 30) {
        Dictionary<string, object> found = null;
        Install.WaitFor(() => (found = Lines(Data("ui-webview", "host-to-page.txt")).LastOrDefault(m => (string)m["type"] == type && (match == null || match(m)))) != null, type, seconds);
        return found;
    }

    /// <summary>Waits for the verify evidence state.json to match.</summary>
    internal Dictionary<string, object> State(Func<Dictionary<string, object>, bool> match) {
        string file = Path.Combine(Root, "tests", "evidence", "window", "state.json");
        Dictionary<string, object> state = null;
        Install.WaitFor(delegate {
            try { state = File.Exists(file) ? Install.Parse(File.ReadAllText(file)) : null; } catch (IOException) { } catch (ArgumentException) { }
            return state != null && match(state);
        }, "state.json");
        return state;
    }

    /// <summary>Waits for the service and the window to end by themselves.</summary>
    internal void AwaitEnd() {
        Install.WaitFor(() => Install.Processes(Root).Count == 0, "the service and the window to end");
    }

    public void Dispose() {
        Install.Kill(Root);
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
