/*
 * A fresh test-mode root for each test: a folder named wave-install-test under a new temp folder,
 * deleted with its test registry key afterwards.
 */
using System;
using System.IO;
using Microsoft.Win32;
using WaveSetup;

namespace WaveSetup.Tests
{
  public sealed class TestRoot : IDisposable
  {
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "wave-" + Guid.NewGuid().ToString("N"), "wave-install-test");

    public InstallConfig Config(params string[] extra)
    {
      var args = new string[extra.Length + 1];
      args[0] = "--test-root=" + Folder;
      extra.CopyTo(args, 1);
      return new InstallConfig(args);
    }

    /// <summary>Makes a marked install with Wave.exe and app/index.html holding text.</summary>
    public static void MarkedInstall(string folder, string text)
    {
      Directory.CreateDirectory(Path.Combine(folder, "app"));
      File.WriteAllText(Path.Combine(folder, ".wave-installation"), Program.Marker);
      File.WriteAllText(Path.Combine(folder, "Wave.exe"), text);
      File.WriteAllText(Path.Combine(folder, "app", "index.html"), text);
    }

    public void Dispose()
    {
      Registry.CurrentUser.DeleteSubKeyTree(Config().TestRegistryRoot, false);
      if (Directory.Exists(Path.GetDirectoryName(Folder))) Directory.Delete(Path.GetDirectoryName(Folder), true);
    }
  }
}
