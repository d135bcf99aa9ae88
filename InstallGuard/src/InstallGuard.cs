/*
 * Reports by exit code whether an install directory is in use: 10 if its lock file is held or one
 * of its listed executables is running from it, 11 on denied access, 2 for a wrong argument count,
 * else 0.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

/// <summary>检查指定安装目录是否仍被锁定或有程序正在运行。</summary>
internal class InstallGuard {
  private static int Main(string[] args) {
    if (args.Length != 1) return 2;
    string fullPath = Path.GetFullPath(args[0]);
    string lockPath = Path.Combine(fullPath, "data", "instance.lock");
    try {
      if (File.Exists(lockPath)) {
        using (FileStream stream = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) {
          // A one-byte lock attempt throws IOException while another process holds that byte,
          // which gives exit code 10.
          stream.Lock(0, 1); stream.Unlock(0, 1);
        }
      }
      string[] candidates = new string[] {
        "映仓.exe", "tools\\desktop\\映仓窗口.exe",
        "runtime\\pythonw.exe", "runtime\\python.exe"
      };
      foreach (string candidate in candidates) {
        string path = Path.Combine(fullPath, candidate);
        Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(candidate));
        foreach (Process proc in processes) {
          using (proc) {
            try {
              // Matching the full module path, ignoring case, excludes same-named processes from
              // other folders; processes whose module can't be read or that have exited are
              // skipped.
              if (!proc.HasExited && string.Equals(proc.MainModule.FileName, path, StringComparison.OrdinalIgnoreCase)) return 10;
            } catch (Win32Exception) {
            } catch (InvalidOperationException) { }
          }
        }
      }
      return 0;
    } catch (IOException) {
      return 10;
    } catch (UnauthorizedAccessException) {
      return 11;
    }
  }
}
