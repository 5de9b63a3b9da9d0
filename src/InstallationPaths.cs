/*
 * The default and registered Wave folders, and the path rules that InstallConfig uses to resolve
 * the install scope and to check a --dir= or chosen folder. Registered folders are the
 * InstallLocation that Program.Install writes under Program.UninstallKey, in HKLM for a
 * machine-wide install and in HKCU for a per-user one.
 */
using System;
using System.IO;
using Microsoft.Win32;
using WaveSetup;

namespace Wave
{
  public static class InstallationPaths
  {
    public static string Machine
    {
      get
      {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Wave");
      }
    }

    public static string Legacy
    {
      get
      {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Wave");
      }
    }

    public static string Registered
    {
      get
      {
        return InstallLocation(Registry.LocalMachine);
      }
    }

    public static string RegisteredUser
    {
      get
      {
        return InstallLocation(Registry.CurrentUser);
      }
    }

    static string InstallLocation(RegistryKey root)
    {
      using (var key = root.OpenSubKey(Program.UninstallKey))
      {
        return key == null ? null : key.GetValue("InstallLocation") as string;
      }
    }

    /// <summary>Одна ли это папка: полные пути без завершающего разделителя, регистр не важен.</summary>
    public static bool Same(string a, string b)
    {
      if (a == null || b == null) return false;
      return string.Equals(Trimmed(a), Trimmed(b), StringComparison.OrdinalIgnoreCase);
    }

    static string Trimmed(string path)
    {
      return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>Абсолютный путь, который принимает GetFullPath, и не корень диска.</summary>
    public static bool Usable(string text)
    {
      try
      {
        if (string.IsNullOrWhiteSpace(text) || !Path.IsPathRooted(text)) return false;
        var full = Trimmed(text);
        return full.Length > 0 && !string.Equals(full, Trimmed(Path.GetPathRoot(full)), StringComparison.OrdinalIgnoreCase);
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>Program Files, Program Files (x86) и папка Windows требуют прав администратора.</summary>
    public static bool NeedsAdministrator(string path)
    {
      var full = Trimmed(path);
      foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows })
      {
        var folder = Environment.GetFolderPath(special);
        if (folder.Length == 0) continue;
        var prefix = Trimmed(folder);
        if (string.Equals(full, prefix, StringComparison.OrdinalIgnoreCase) || full.StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
      }
      return false;
    }

    public static bool IsUserScope(string dir)
    {
      return Same(dir, Legacy) || Same(dir, RegisteredUser);
    }

    public static bool IsUserCustom(string dir)
    {
      return IsUserScope(dir) && !Same(dir, Legacy);
    }

    public static bool IsCustom(string dir)
    {
      return Same(dir, Registered) && !Same(dir, Machine);
    }

    public static bool IsKnown(string dir)
    {
      return IsUserScope(dir) || Same(dir, Machine) || Same(dir, Registered);
    }
  }
}
