/*
 * Resolves the install scope (per-user or machine-wide) and the application, desktop and Start
 * menu folders. It reads them from command-line flags, or falls back on where the installer itself
 * runs, the folder of a process being updated, or which default folders hold Wave. A --test-root=
 * argument switches to test mode, where every folder sits under a checked test directory and only
 * --test-machine-layout is read besides it. After construction only AppFolder can change, through
 * ChooseFolder, and Custom and DirArgs follow it. UserScope and ExistingMachineCopy build sibling
 * configurations so the other scope's copy can be handled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Microsoft.Win32;
using Wave;

namespace WaveSetup
{
  /// <summary>
  /// Где ставится Wave и куда класть ярлыки. При обновлении и удалении мы должны попасть
  /// именно туда же: иначе рядом с уже установленным Wave появится вторая копия.
  /// </summary>
  public sealed class InstallConfig
  {
    /// <summary>
    /// Set only by a valid --test-root= argument; when true, every folder points into TestRoot and
    /// RequiresElevation stays false.
    /// </summary>
    public readonly bool TestMode;
    public readonly string TestRoot;
    public readonly string DesktopFolder;
    public readonly string StartMenuFolder;

    // Машинная установка — в Program Files и для всех учётных записей.
    public readonly bool MachineWide;

    /// <summary>Куда именно ставить выбранную копию Wave.</summary>
    public string AppFolder
    {
      get;
      private set;
    }

    public bool Custom
    {
      get
      {
        // True only outside test mode, and only when InstallationPaths.Same says AppFolder differs
        // from the current scope's default folder.
        return !TestMode && !InstallationPaths.Same(AppFolder, MachineWide ? InstallationPaths.Machine : InstallationPaths.Legacy);
      }
    }

    public string[] DirArgs
    {
      get
      {
        // Only a non-default folder becomes an argument, so the array is empty for the default
        // folder; fed back as --dir= it yields the same AppFolder.
        return Custom ? new[] { "--dir=" + AppFolder } : new string[0];
      }
    }

    public bool CanChooseFolder
    {
      get
      {
        return !TestMode;
      }
    }

    /// <summary>Каждый проверочный корень получает свой раздел реестра.</summary>
    public string TestRegistryRoot
    {
      get
      {
        // The key hashes the lower-cased root, so roots differing only in letter case share one
        // key. The first 8 of 32 hash bytes become 16 lowercase hex digits: bytes AB 01 … give
        // "ab01…". It needs test mode, since TestRoot is set only there.
        using (var sha = SHA256.Create())
        {
          var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(TestRoot.ToLowerInvariant()));
          return "Software\\WaveSetupQA\\" + BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
        }
      }
    }

    public InstallConfig UserScope()
    {
      // Keeps the same test root but drops --test-machine-layout, which gives the per-user test
      // layout.
      if (TestMode) return new InstallConfig(new[] { "--test-root=" + TestRoot });
      // A registered per-user folder is passed as --dir= so the existing copy is targeted instead
      // of the default folder.
      var existing = InstallationPaths.RegisteredUser;
      return new InstallConfig(existing != null ? new[] { "--legacy-user-install", "--dir=" + existing } : new[] { "--legacy-user-install" });
    }

    public InstallConfig ExistingMachineCopy()
    {
      // A machine-wide config has no other machine copy to report.
      if (MachineWide) return null;
      var layout = TestMode ? new InstallConfig(new[] { "--test-root=" + TestRoot, "--test-machine-layout" }) : new InstallConfig(InstallationPaths.Registered != null ? new[] { "--machine-install", "--dir=" + InstallationPaths.Registered } : new[] { "--machine-install" });
      // Callers get null unless Program.IsOurs accepts the machine folder.
      return Program.IsOurs(layout.AppFolder) ? layout : null;
    }

    /// <summary>Принимает выбранную пользователем родительскую папку; если она сама не
    /// называется Wave, установка идёт во вложенную папку Wave.</summary>
    public void ChooseFolder(string parent)
    {
      // "D:\Apps\" becomes "D:\Apps", and because its name is not Wave the target becomes
      // "D:\Apps\Wave"; "D:\Tools\wave" is kept, since the name check ignores case.
      var path = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar);
      if (!string.Equals(Path.GetFileName(path), "Wave", StringComparison.OrdinalIgnoreCase))
        path = Path.Combine(path, "Wave");
      // Throws in test mode, for an unusable folder, or for the per-user default folder under a
      // machine install; AppFolder is unchanged when any check throws.
      if (!CanChooseFolder || !InstallationPaths.Usable(path) || (MachineWide && InstallationPaths.Same(path, InstallationPaths.Legacy)))
        throw new InvalidOperationException("В эту папку Wave установить нельзя. Выбери другую.");
      // Per-user installs reject folders that need administrator rights, matching the --dir= check
      // in the constructor.
      if (!MachineWide && InstallationPaths.NeedsAdministrator(path)) throw new InvalidOperationException("Для этой папки нужны права администратора. Выбери другую.");
      AppFolder = path;
    }

    public bool RequiresElevation
    {
      get
      {
        // Only a real machine-wide install without elevation needs it; test mode never does.
        return !TestMode && MachineWide && !Program.IsElevated;
      }
    }

    /// <summary>Реестр установки: пользовательская — в HKCU, машинная — в HKLM.</summary>
    public RegistryKey RegistrationRoot
    {
      get
      {
        return MachineWide ? Registry.LocalMachine : Registry.CurrentUser;
      }
    }

    public InstallConfig(string[] args)
    {
      // Test mode is checked first and returns early, so --dir=, --update and the scope flags have
      // no effect with it. Substring(12) strips the 12-character "--test-root=" prefix.
      var testRoot = args.FirstOrDefault((x) => x.StartsWith("--test-root=", StringComparison.Ordinal));
      if (testRoot != null)
      {
        TestRoot = Path.GetFullPath(testRoot.Substring(12));
        var temp = Path.GetFullPath(Path.GetTempPath());
        // The trailing separator makes a sibling such as "artifacts2" fail the prefix check. The
        // root must sit under the temp folder or under artifacts in the current directory.
        var artifacts = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "artifacts")) + Path.DirectorySeparatorChar;
        if (!TestRoot.StartsWith(temp, StringComparison.OrdinalIgnoreCase) && !TestRoot.StartsWith(artifacts, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Тестовая установка разрешена только в temp или artifacts.");
        if (!string.Equals(new DirectoryInfo(TestRoot).Name, "wave-install-test", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Неверное имя тестового каталога.");
        TestMode = true;
        MachineWide = args.Contains("--test-machine-layout");
        AppFolder = MachineWide ? Path.Combine(TestRoot, "Program Files (x86)", "Wave") : Path.Combine(TestRoot, "App");
        DesktopFolder = Path.Combine(TestRoot, "Desktop");
        StartMenuFolder = Path.Combine(TestRoot, "StartMenu");
        return;
      }
      // Both scope flags together are rejected as ambiguous.
      var legacy = args.Contains("--legacy-user-install");
      var machine = args.Contains("--machine-install");
      if (legacy && machine) throw new InvalidOperationException("Неоднозначный тип установки.");
      // Stays null unless a non-default folder is found; with no scope flag, no uninstall and no
      // --update, the install is per-user.
      string custom = null;
      // Тип установки не передан: выводим его из расположения самого установщика (при удалении),
      // из обновляемого процесса или из найденных копий Wave.
      if (!legacy && !machine)
      {
        // On uninstall, the scope and any custom folder come from the folder this installer runs
        // from.
        var self = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (Program.Uninstall)
        {
          legacy = InstallationPaths.IsUserScope(self);
          if (InstallationPaths.IsUserCustom(self))
            custom = self;
        }
        else if (args.Contains("--update"))
        {
          // "--wait-pid=" has 11 characters, so "--wait-pid=1234" yields process id 1234. That
          // process's executable folder decides the scope only if InstallationPaths.IsKnown
          // accepts it.
          var waitArg = args.FirstOrDefault((x) => x.StartsWith("--wait-pid="));
          var found = false;
          if (waitArg != null && int.TryParse(waitArg.Substring(11), out int parent))
          {
            // A missing, exited or unreadable process leaves found false, so the default-folder
            // check below decides.
            try
            {
              using (Process old = Process.GetProcessById(parent))
              {
                var dir = Path.GetDirectoryName(old.MainModule.FileName);
                if (InstallationPaths.IsKnown(dir))
                {
                  legacy = InstallationPaths.IsUserScope(dir);
                  if (InstallationPaths.IsUserCustom(dir))
                    custom = dir;
                  found = true;
                }
              }
            }
            catch (ArgumentException) { } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
          }
          if (!found)
          {
            // Wave in both default folders throws. In neither, legacy stays false and the update
            // is treated as machine-wide.
            var user = Program.IsOurs(InstallationPaths.Legacy);
            var machineCopy = Program.IsOurs(InstallationPaths.Machine);
            if (user && machineCopy) throw new InvalidOperationException("Найдены две установки Wave. Открой установщик нужной версии вручную.");
            legacy = user;
          }
        }
        else legacy = true;
      }
      var dirArg = args.FirstOrDefault((x) => x.StartsWith("--dir=", StringComparison.Ordinal));
      if (dirArg != null)
      {
        // Usable is checked on the raw text, then the full path without a trailing separator is
        // stored. The 6-character "--dir=" prefix is stripped, and this folder overrides any
        // folder inferred above.
        if (!InstallationPaths.Usable(dirArg.Substring(6))) throw new InvalidOperationException("Неверная папка установки.");
        custom = Path.GetFullPath(dirArg.Substring(6)).TrimEnd(Path.DirectorySeparatorChar);
        if (legacy && InstallationPaths.NeedsAdministrator(custom)) throw new InvalidOperationException("Неверная папка установки.");
      }
      else if (!legacy && custom == null && (Program.Uninstall || args.Contains("--update")))
      {
        // Машинная копия в своей папке: берём её из расположения установщика
        // или из обновляемого процесса.
        var self = Program.Uninstall ? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) : null;
        if (self != null && InstallationPaths.IsCustom(self)) custom = self;
        var waitArg = args.FirstOrDefault((x) => x.StartsWith("--wait-pid="));
        // Reached only when the installer's own folder gave nothing; errors reading the process
        // keep the default machine folder.
        if (custom == null && waitArg != null && int.TryParse(waitArg.Substring(11), out int parent))
        {
          try
          {
            using (Process old = Process.GetProcessById(parent))
            {
              var dir = Path.GetDirectoryName(old.MainModule.FileName);
              if (InstallationPaths.IsCustom(dir)) custom = dir;
            }
          }
          catch (ArgumentException) { } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
        }
      }
      MachineWide = !legacy;
      // With no custom folder, the scope's default folder is used.
      AppFolder = custom ?? (MachineWide ? InstallationPaths.Machine : InstallationPaths.Legacy);
      DesktopFolder = Environment.GetFolderPath(MachineWide ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.Desktop);
      // Shortcut folders follow the scope: the common desktop and Start menu Programs folder for
      // machine-wide installs, the user's own otherwise, with a Wave subfolder for Start menu entries.
      StartMenuFolder = Path.Combine(Environment.GetFolderPath(MachineWide ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs), "Wave");
    }
  }
}
