/*
 * Wave's per-user default-browser registration: the WaveHTML class under Software\Classes, the
 * Software\Clients\StartMenuInternet\Wave client with its Capabilities, and the "Wave" value under
 * Software\RegisteredApplications. registryRoot null means the user's real HKCU; otherwise it names
 * an HKCU subkey that stands in for HKCU.
 */
using Microsoft.Win32;

namespace Wave
{
  /// <summary>
  /// Each method builds its key paths with StartupRegistration.KeyPath, so with registryRoot "T"
  /// the command key becomes "T\Software\Classes\WaveHTML\shell\open\command" under HKCU.
  /// </summary>
  public sealed class DefaultBrowserRegistration
  {
    const string ClassKey = "Software\\Classes\\WaveHTML";
    /// <summary>
    /// This key is nested under ClassKey, so deleting the ClassKey tree also removes the command
    /// that ownership is checked against.
    /// </summary>
    const string CommandKey = ClassKey + "\\shell\\open\\command";
    const string ClientKey = "Software\\Clients\\StartMenuInternet\\Wave";
    const string ApplicationsKey = "Software\\RegisteredApplications";
    readonly string exePath;
    readonly string registryRoot;

    public DefaultBrowserRegistration(string exePath, string registryRoot)
    {
      this.exePath = exePath;
      this.registryRoot = registryRoot;
    }

    public void Register()
    {
      // CreateSubKey creates any missing parent keys and opens existing ones, so Register can run
      // again over an earlier registration and overwrite its values.
      using (var command = Registry.CurrentUser.CreateSubKey(StartupRegistration.KeyPath(registryRoot, CommandKey)))
      {
        // The unnamed value holds the open command. For exePath C:\Wave\Wave.exe it becomes
        // "C:\Wave\Wave.exe" "%1", the quoted-first form that StartupRegistration.Targets reads
        // back in RemoveOwned.
        command.SetValue("", "\"" + exePath + "\" \"%1\"");
      }
      using (var capabilities = Registry.CurrentUser.CreateSubKey(StartupRegistration.KeyPath(registryRoot, ClientKey + "\\Capabilities")))
      {
        capabilities.SetValue("ApplicationName", "Wave");
        using (var urls = capabilities.CreateSubKey("URLAssociations"))
        {
          urls.SetValue("http", "WaveHTML");
          urls.SetValue("https", "WaveHTML");
        }
        using (var files = capabilities.CreateSubKey("FileAssociations"))
        {
          files.SetValue(".htm", "WaveHTML");
          files.SetValue(".html", "WaveHTML");
        }
      }
      using (var applications = Registry.CurrentUser.CreateSubKey(StartupRegistration.KeyPath(registryRoot, ApplicationsKey)))
      {
        // The data is the Capabilities path relative to the hive, without the registryRoot prefix.
        applications.SetValue("Wave", ClientKey + "\\Capabilities");
      }
    }

    /// <summary>Удаляет регистрацию, только если команда открытия запускает этот Wave.exe.</summary>
    public void RemoveOwned()
    {
      using (var command = Registry.CurrentUser.OpenSubKey(StartupRegistration.KeyPath(registryRoot, CommandKey)))
      {
        // A missing key, a non-string value or a command for another exe leaves everything in
        // place. The key is disposed before any deletion starts.
        if (command == null || !StartupRegistration.Targets(command.GetValue("") as string, exePath)) return;
      }
      // With false, a key that is already gone raises no error, so a partial registration can
      // still be removed.
      Registry.CurrentUser.DeleteSubKeyTree(StartupRegistration.KeyPath(registryRoot, ClassKey), false);
      Registry.CurrentUser.DeleteSubKeyTree(StartupRegistration.KeyPath(registryRoot, ClientKey), false);
      // The key is opened writable because DeleteValue needs write access. A missing key is
      // skipped, and a missing value raises no error.
      using (var applications = Registry.CurrentUser.OpenSubKey(StartupRegistration.KeyPath(registryRoot, ApplicationsKey), true))
      {
        if (applications != null) applications.DeleteValue("Wave", false);
      }
    }
  }
}
