/*
 * Starts the bundled pythonw.exe on launcher.py from the executable's folder, but shows a message
 * and exits instead when an update lock is held or either file is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal class Launcher {
    [STAThread]
    private static void Main() {
        var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (File.Exists(Path.Combine(baseDir, "data", "update.lock"))) {
            try {
                // The exclusive open throws IOException while another process holds the lock file.
                // If it succeeds, the lock is stale and launching continues.
                using (new FileStream(Path.Combine(baseDir, "data", "update.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {}
            } catch (IOException) {
                MessageBox.Show("正在安装更新，完成后会自动打开映仓。", "映仓");
                return;
            }
        }
        var python = Path.Combine(baseDir, "runtime", "pythonw.exe");
        var entry = Path.Combine(baseDir, "launcher.py");
        if (!File.Exists(python) || !File.Exists(entry)) {
            MessageBox.Show("请保持 runtime、tools、web 与启动程序位于同一个文件夹。", "映仓");
            return;
        }
        try {
            // Quoting keeps an entry path that contains spaces as one argument.
            var start = new ProcessStartInfo(python, "\"" + entry + "\"");
            start.WorkingDirectory = baseDir;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            // The child process is not awaited, so the launcher exits right after starting it.
            Process.Start(start);
        } catch (Exception error) {
            MessageBox.Show("无法启动映仓：" + error.Message, "映仓");
        }
    }
}
