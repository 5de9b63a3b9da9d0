/*
 * Wave's startup entry: the value "Wave" under Software\Microsoft\Windows\CurrentVersion\Run, a
 * command that starts with the quoted Wave.exe path. Entries are changed only when they target the
 * given exe. registryRoot null means the user's real HKCU; otherwise it names an HKCU subkey that
 * stands in for HKCU, so test mode never touches the real entries.
 */
using System;
using Microsoft.Win32;

namespace Wave
{
  public sealed class StartupRegistration
  {
    const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    readonly string exePath;
    readonly string registryRoot;

    public StartupRegistration(string exePath, string registryRoot)
    {
      this.exePath = exePath;
      this.registryRoot = registryRoot;
    }

    public void RemoveOwned()
    {
      using (var run = Registry.CurrentUser.OpenSubKey(KeyPath(registryRoot, RunKey), true))
      {
        if (run != null && Targets(run.GetValue("Wave") as string, exePath)) run.DeleteValue("Wave", false);
      }
    }

    /// <summary>Переносит запись автозапуска со старого Wave.exe на новый, сохраняя аргументы.</summary>
    public static void Retarget(string oldExe, string newExe, string registryRoot)
    {
      using (var run = Registry.CurrentUser.OpenSubKey(KeyPath(registryRoot, RunKey), true))
      {
        var command = run == null ? null : run.GetValue("Wave") as string;
        if (Targets(command, oldExe)) run.SetValue("Wave", "\"" + newExe + "\"" + command.Substring(command.IndexOf('"', 1) + 1));
      }
    }

    /// <summary>Whether the command starts with exe in quotes; the path compare ignores case.</summary>
    internal static bool Targets(string command, string exe)
    {
      if (command == null || !command.StartsWith("\"", StringComparison.Ordinal) || command.IndexOf('"', 1) < 0) return false;
      return string.Equals(command.Substring(1, command.IndexOf('"', 1) - 1), exe, StringComparison.OrdinalIgnoreCase);
    }

    internal static string KeyPath(string registryRoot, string path)
    {
      return registryRoot == null ? path : registryRoot + "\\" + path;
    }
  }
}
