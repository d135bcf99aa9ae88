/*
 * Launches the desktop window under Mono and drives it the way the service and the page do:
 * service commands go in through `Command`, `Send` and `Await`, and page messages through `Page`.
 * The tests then check what the window posts back, the files it writes under the data folder and
 * the state it records in verify mode. Dialogs are answered with key presses or clicks on windows
 * found by title. Tests that run the window from a copied install kill its processes and delete
 * the copy afterwards. `Running` treats a pid as live while its /proc entry exists, so these tests
 * assume a Linux host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>The desktop window's jobs, driven as the service and the page drive it.</summary>
[Collection("desktop")]
public class WindowTests {
    /// <summary>
    /// The window executable sits under the install's tools/desktop folder, and the standalone
    /// tests run it from there through `Install.Mono`.
    /// </summary>
    static readonly string Window = Path.Combine(Install.Dist, "tools", "desktop", "映仓窗口.exe");

    /// <summary>
    /// A process counts as running for as long as the kernel keeps its /proc directory, so a pid
    /// that has ended but not yet been reaped still counts as running.
    /// </summary>
    static bool Running(int pid) {
        return Directory.Exists("/proc/" + pid);
    }

    [Fact]
    public void StartsOnlyForTheLocalServiceAndAnswersItsCommands() {
        Stopwatch started = Stopwatch.StartNew();
        // The three launches (no address, then two service addresses) must each exit with code 0
        // and together finish within 20 seconds, so none of them may stay open as a lasting
        // window.
        Assert.Equal(0, Install.Mono(Window));
        Assert.Equal(0, Install.Mono(Window, "http://localhost:8080/"));
        Assert.Equal(0, Install.Mono(Window, "https://127.0.0.1:8080/"));
        Assert.True(started.Elapsed.TotalSeconds < 20);
        using (var app = new App()) {
            Assert.True(Running(app.WindowPid));
            // Reading the process command line confirms that `WindowPid` is the window executable
            // and not the service.
            Assert.Contains("映仓窗口.exe", File.ReadAllText("/proc/" + app.WindowPid + "/cmdline"));
            // A normal start writes no ui.log, while the failed start in the next test does.
            Assert.False(File.Exists(app.Data("ui.log")));
            // The page first reports that close confirmation is ready, and only then is the quit
            // action sent.
            app.Page("{\"type\":\"close-confirmation-ready\"}");
            app.Page("{\"type\":\"window-action\",\"action\":\"quit\"}");
            app.AwaitEnd();
            // A quit without "remember" leaves no config.json behind, unlike the remembered quit
            // checked further down.
            Assert.False(File.Exists(app.Data("config.json")));
        }
    }

    [Fact]
    public void WritesAFailedStartToTheLogAndCloses() {
        // The test runs from a fresh copy, so the log it checks comes only from this run.
        string root = Install.Copy();
        try {
            using (var window = Install.Start("mono", "\"" + Path.Combine(root, "tools", "desktop", "映仓窗口.exe") + "\" http://127.0.0.1:9/")) {
                Install.WaitFor(() => File.Exists(Path.Combine(root, "data", "ui.log")), "ui.log");
                // Retries until the process exits, and each try waits up to half a second for it
                // to end.
                Install.WaitFor(() => { Install.X("key Return"); return window.WaitForExit(500); }, "the window to close");
            }
            Assert.Contains("HttpRequestException", File.ReadAllText(Path.Combine(root, "data", "ui.log")));
        } finally {
            Install.Kill(root);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void AnswersEachServiceCommand() {
        using (var app = new App()) {
            var account = App.Result(app.Command("ensure_account", "{\"account\":\"alice1\"}"));
            // The window writes a DevToolsActivePort file with the port on its first line and the
            // path on its second, and the command result must match both.
            string[] port = File.ReadAllLines(app.Data("native-accounts", "alice1", "DevToolsActivePort"));
            Assert.Equal(port[0], account["port"].ToString());
            Assert.Equal(port[1], account["path"]);
            Assert.NotEmpty((string)account["targetId"]);
            // An account name that climbs out of the accounts folder is answered with an error
            // instead of a result.
            Assert.True((bool)app.Command("ensure_account", "{\"account\":\"../alice\"}")["error"]);
            Assert.Equal(true, App.Result(app.Command("notify", "{\"title\":\"a\",\"text\":\"b\"}"))["ok"]);
            Assert.True((bool)app.Command("rename", "{}")["error"]);
            Assert.True((bool)app.Command("open_folder", "{\"path\":\"/nonexistent/folder\"}")["error"]);
            string folder = Path.Combine(app.Root, "downloads");
            // `Send` returns a request id without waiting, so the test can answer the dialog while
            // the command is still pending, and `Await` then collects the reply by that id.
            int picked = app.Send("choose_folder", Install.Json.Serialize(new { path = folder }));
            Install.Press(Install.Window("Browse For Folder"), "Return");
            Assert.Equal(folder, App.Result(app.Await(picked))["path"]);
            int cancelled = app.Send("choose_folder", Install.Json.Serialize(new { path = folder }));
            Install.Press(Install.Window("Browse For Folder"), "Escape");
            // Escape cancels the picker, and the reply carries an empty path rather than an error.
            Assert.Equal("", App.Result(app.Await(cancelled))["path"]);
            App.Result(app.Command("shutdown"));
            // After shutdown the window process must go away by itself, without being disposed.
            Install.WaitFor(() => !Running(app.WindowPid), "the window to end");
        }
    }

    [Fact]
    public void FollowsThePageThemeAndTrayMessagesAndIgnoresMalformedOnes() {
        using (var app = new App("--verify")) {
            app.Page("{\"type\":\"theme\",\"theme\":\"light\"}");
            app.State(s => (string)s["theme"] == "light");
            app.Page("{\"type\":\"window-action\",\"action\":\"minimize-to-tray\"}");
            var state = app.State(s => (bool)s["in_tray"]);
            Assert.False((bool)state["visible"]);
            Assert.Equal("light", state["theme"]);
            // A theme given as a number is malformed, and the `update_info` reply that follows
            // shows the window still answers and keeps the same pid.
            app.Page("{\"type\":\"theme\",\"theme\":5}");
            Assert.Equal(app.WindowPid, Convert.ToInt32(App.Result(app.Command("update_info"))["pid"]));
        }
    }

    [Fact]
    public void VerifyModeRecordsTheTrayAndTheFolderPicker() {
        using (var app = new App("--verify")) {
            app.State(s => !(bool)s["in_tray"] && (bool)s["visible"]);
            app.Page("{\"type\":\"window-action\",\"action\":\"minimize-to-tray\"}");
            app.State(s => (bool)s["in_tray"]);
            app.Page("{\"type\":\"verify-tray-action\",\"action\":\"menu\"}");
            app.State(s => (bool)s["tray_menu_open"]);
            app.Page("{\"type\":\"verify-tray-action\",\"action\":\"open\"}");
            app.State(s => !(bool)s["in_tray"] && (bool)s["visible"]);
            // The page and the service are separate channels: the picker command waits until the
            // window has recorded a state after the verify-next-folder message.
            string stateFile = Path.Combine(app.Root, "tests", "evidence", "window", "state.json");
            DateTime recorded = File.GetLastWriteTimeUtc(stateFile);
            app.Page("{\"type\":\"verify-next-folder\"}");
            app.Page("{\"type\":\"verify-window\"}");
            // Comparing write times against the one taken before the messages tells a new record
            // apart from the state written earlier.
            Install.WaitFor(() => File.GetLastWriteTimeUtc(stateFile) > recorded, "the verify-next-folder message");
            string folder = Path.Combine(app.Root, "downloads");
            int picked = app.Send("choose_folder", Install.Json.Serialize(new { path = folder }));
            string record = Path.Combine(app.Root, "tests", "evidence", "search-fix", "folder-picker.json");
            Install.WaitFor(() => File.Exists(record), "folder-picker.json");
            // The picker records the folder it was opened at as "initial" before any button is
            // pressed.
            Assert.Equal(folder, Install.Parse(File.ReadAllText(record))["initial"]);
            Install.Press(Install.Window("Browse For Folder"), "Escape");
            // Waiting for the reply to the cancelled pick ensures the command has finished before
            // the app is disposed.
            app.Await(picked);
        }
    }

    [Fact]
    public void HandsClosingToThePageAndQuitsWithTheService() {
        string guard = Path.Combine(Install.Dist, "tools", "InstallGuard.exe");
        using (var app = new App()) {
            // The guard's exit code is 10 while the window runs from this root, and 0 once it has
            // quit.
            Assert.Equal(10, Install.Mono(guard, app.Root));
            app.Page("{\"type\":\"close-confirmation-ready\"}");
            app.Page("{\"type\":\"window-action\",\"action\":\"close\"}");
            // Once the page has said it can confirm, a close is passed to the page as a
            // close-requested message with force false, and the window stays open.
            Assert.Equal(false, app.Posted("close-requested")["force"]);
            app.Page("{\"type\":\"window-action\",\"action\":\"quit\",\"remember\":true}");
            app.AwaitEnd();
            // Quitting with "remember" stores "quit" as the close action in config.json.
            Assert.Equal("quit", Install.Parse(File.ReadAllText(app.Data("config.json")))["close_action"]);
            Assert.Equal(0, Install.Mono(guard, app.Root));
        }
    }

    [Fact]
    public void LoginPanelSyncsANewSessionAndResumesWhenDone() {
        using (var app = new App()) {
            App.Result(app.Command("show_account", "{\"account\":\"bob1\",\"mode\":\"login\"}"));
            // Writing a session cookie into the account's folder is what makes the window post
            // account-updated.
            File.WriteAllText(app.Data("native-accounts", "bob1", "cookies.txt"), "sessionid=abc\n");
            Assert.Equal("bob1", app.Posted("account-updated")["account"]);
            Install.Click(Install.Window("登录完成"));
            var closed = app.Posted("account-panel-closed");
            // The done button closes the panel with resume true and keeps the mode it was opened
            // in.
            Assert.Equal(true, closed["resume"]);
            Assert.Equal("login", closed["mode"]);
        }
    }

    [Fact]
    public void LoginPanelClosesWhenTheLastSyncTimesOut() {
        using (var app = new App()) {
            App.Result(app.Command("show_account", "{\"account\":\"dave1\",\"mode\":\"login\"}"));
            // The service is whichever process under the root is not the window.
            int service = Install.Processes(app.Root).Find(pid => pid != app.WindowPid);
            // A stopped service takes the connection but never answers, so the sync waits out the
            // client's 100 s timeout.
            Install.Run("kill", "-STOP " + service);
            try {
                Install.Click(Install.Window("返回下载器"));
                // Waits up to 130 seconds, which is longer than the 100-second client timeout, and
                // filters on the account so that only this panel's close message counts.
                Assert.Equal(false, app.Posted("account-panel-closed", m => (string)m["account"] == "dave1", 130)["resume"]);
            } finally {
                // The service is resumed even when the wait fails, so that disposing the app can
                // still shut it down.
                Install.Run("kill", "-CONT " + service);
            }
            // A timed-out sync closes only the panel, and the window itself keeps running.
            Assert.True(Running(app.WindowPid));
        }
    }

    [Fact]
    public void ChatViewReportsItsStateAndHistoryUntilReleased() {
        using (var app = new App()) {
            var opened = App.Result(app.Command("open_chat", "{\"account\":\"carol1\"}"));
            Assert.Equal("carol1", opened["account"]);
            // Until the page reports a layout for the chat, the chat state reports an error.
            app.Posted("chat-state", m => (bool)m["error"]);
            app.Page("{\"type\":\"chat-layout\",\"visible\":true,\"account\":\"carol1\",\"rect\":{\"x\":100,\"y\":80,\"width\":600,\"height\":500},\"viewport\":{\"width\":1280,\"height\":900}}");
            app.Page("{\"type\":\"chat-navigate\",\"account\":\"carol1\",\"action\":\"list\"}");
            // After navigating to the list, the view can go back, and the chat state reports that.
            app.Posted("chat-state", m => (bool)m["canGoBack"]);
            App.Result(app.Command("release_account", "{\"account\":\"carol1\"}"));
            Assert.Equal("carol1", app.Posted("chat-released")["account"]);
        }
    }

    /// <summary>
    /// Mono reads only the first of the window manager's 64-bit state atoms, so it never reports
    /// Maximized (see the README): the window grows to the working area, and the state it posts and
    /// records stays as Mono reports it.
    /// </summary>
    [Fact]
    public void ToggleMaximizeGrowsToTheWorkingAreaAndReportsTheWindowState() {
        using (var app = new App("--verify")) {
            // The test first waits until the recorded bounds are 1280 wide, so the later growth
            // can be seen.
            app.State(s => Convert.ToInt32(((Dictionary<string, object>)s["bounds"])["width"]) == 1280);
            app.Page("{\"type\":\"window-action\",\"action\":\"toggle_maximize\"}");
            Assert.Equal("fallback", app.Posted("window-state")["corner_mode"]);
            app.Page("{\"type\":\"verify-window\"}");
            var state = app.State(s => Convert.ToInt32(((Dictionary<string, object>)s["bounds"])["width"]) > 1280);
            // The posted maximized flag must agree with whatever window state the window recorded,
            // whatever that state is.
            Assert.Equal(state["window_state"].ToString() == "Maximized", app.Posted("window-state")["maximized"]);
        }
    }
}
