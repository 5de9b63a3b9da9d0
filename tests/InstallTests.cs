/*
 * The install, update and removal jobs through Program's public code in test mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace WaveSetup.Tests
{
  public class InstallTests
  {
    [Fact]
    public void SilentInstallExtractsTheEmbeddedPayload()
    {
      // Each test gets its own TestRoot, whose Dispose deletes the folder and the test registry
      // key even when an assertion fails.
      using (var root = new TestRoot())
      {
        var c = root.Config();
        // Every progress value that Install reports is collected, so the last one can be checked.
        var reported = new List<double>();
        // Mono cannot activate the shell's WScript.Shell shortcut object, so Install stops at the
        // first shortcut, after the payload is extracted; what is on disk before that is checked.
        Assert.Throws<NotImplementedException>(() => Program.Install(c, reported.Add));
        // A final 1.0 shows that the extraction progress ran to completion before the shortcut
        // step threw.
        Assert.Equal(1.0, reported.Last());
        // IsOurs holds, so Install marked the folder as a Wave install.
        Assert.True(Program.IsOurs(c.AppFolder));
        Assert.True(File.Exists(Path.Combine(c.AppFolder, "Wave.exe")));
        Assert.True(File.Exists(Path.Combine(c.AppFolder, "app", "index.html")));
        Assert.True(File.Exists(Path.Combine(c.AppFolder, "Wave-Uninstall.exe")));
      }
    }

    [Fact]
    public void InstallRefusesAFolderWithForeignFiles()
    {
      using (var root = new TestRoot())
      {
        var c = root.Config();
        Directory.CreateDirectory(c.AppFolder);
        File.WriteAllText(Path.Combine(c.AppFolder, "notes.txt"), "mine");
        // The refusal must come before anything is written: afterwards the folder holds only
        // notes.txt, with its text unchanged.
        Assert.Throws<InvalidOperationException>(() => Program.Install(c, null));
        Assert.Equal(new[] { Path.Combine(c.AppFolder, "notes.txt") }, Directory.GetFileSystemEntries(c.AppFolder));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(c.AppFolder, "notes.txt")));
      }
    }

    /// <summary>
    /// Builds a marked install holding "old", plus an installation.json with a stale version and
    /// location and placeholder shortcut names, so an update can be checked for what it rewrites
    /// and what it keeps.
    /// </summary>
    static InstallConfig OldInstall(TestRoot root)
    {
      var c = root.Config();
      TestRoot.MarkedInstall(c.AppFolder, "old");
      var meta = new Dictionary<string, object> { { "version", "0.1" }, { "location", "elsewhere" }, { "desktopShortcut", "D.lnk" }, { "startMenuShortcut", "S.lnk" } };
      File.WriteAllText(Path.Combine(c.AppFolder, "installation.json"), new JavaScriptSerializer().Serialize(meta));
      return c;
    }

    static string[] Leftovers(InstallConfig c)
    {
      // Update staging folders named .wave-update-* sit beside AppFolder in its parent, so any
      // match means an update left something behind.
      return Directory.GetDirectories(Path.GetDirectoryName(c.AppFolder), ".wave-update-*");
    }

    [Fact]
    public void UpdateSwapsTheStagedTreeAndKeepsShortcutPaths()
    {
      using (var root = new TestRoot())
      {
        var c = OldInstall(root);
        // The first callback fills the stage folder with a "new" install. The second runs as the
        // finishing step and here does nothing.
        Program.ApplyUpdateFiles(c, stage => TestRoot.MarkedInstall(stage, "new"), () => { });
        Assert.Equal("new", File.ReadAllText(Path.Combine(c.AppFolder, "app", "index.html")));
        Assert.True(Program.IsOurs(c.AppFolder));
        var meta = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(c.AppFolder, "installation.json")));
        // The version and location are rewritten to the running setup's version and the real
        // folder, while both shortcut names are carried over.
        Assert.Equal(Program.Version, meta["version"]);
        Assert.Equal(c.AppFolder, meta["location"]);
        Assert.Equal("D.lnk", meta["desktopShortcut"]);
        Assert.Equal("S.lnk", meta["startMenuShortcut"]);
        Assert.Empty(Leftovers(c));
      }
    }

    [Fact]
    public void FailedUpdateRestoresTheOldTree()
    {
      using (var root = new TestRoot())
      {
        var c = OldInstall(root);
        // A finishing step that throws passes its IOException on, and the old tree, still reading
        // "old", is put back.
        Assert.Throws<IOException>(() => Program.ApplyUpdateFiles(c, stage => TestRoot.MarkedInstall(stage, "new"), () => { throw new IOException("complete failed"); }));
        Assert.Equal("old", File.ReadAllText(Path.Combine(c.AppFolder, "app", "index.html")));
        Assert.Empty(Leftovers(c));
        // A stage without Wave.exe never reaches the swap.
        Assert.Throws<InvalidDataException>(() => Program.ApplyUpdateFiles(c, stage => Directory.CreateDirectory(Path.Combine(stage, "app")), () => { }));
        Assert.Equal("old", File.ReadAllText(Path.Combine(c.AppFolder, "Wave.exe")));
        Assert.Empty(Leftovers(c));
      }
    }

    [Fact]
    public void UpdateWaitRefusesABadTimeoutAndAnUnmarkedFolder()
    {
      using (var root = new TestRoot())
      {
        // The test process's own id stands for a parent that is still running.
        var pid = Process.GetCurrentProcess().Id;
        var marked = OldInstall(root);
        // Timeouts of 0 and 30001 ms are refused. The third call uses an ordinary 1000 ms, so only
        // the missing marker can cause its refusal.
        Assert.Throws<InvalidOperationException>(() => Program.WaitForUpdateParent(marked, pid, 0));
        Assert.Throws<InvalidOperationException>(() => Program.WaitForUpdateParent(marked, pid, 30001));
        File.Delete(Path.Combine(marked.AppFolder, ".wave-installation"));
        Assert.Throws<InvalidOperationException>(() => Program.WaitForUpdateParent(marked, pid, 1000));
      }
    }

    [Fact]
    public void SafeDestinationRefusesEntriesOutsideTheRoot()
    {
      var stage = Path.Combine(Path.GetTempPath(), "wave-install-test", "stage");
      // "../stage2/Wave.exe" resolves to "<temp>/wave-install-test/stage2/Wave.exe". That text
      // starts with the stage path yet lies outside the stage folder, so it must still be refused.
      Assert.Throws<InvalidDataException>(() => Program.SafeDestination(stage, "../stage2/Wave.exe"));
      Assert.Throws<InvalidDataException>(() => Program.SafeDestination(stage, Path.Combine(Path.GetPathRoot(stage), "Wave.exe")));
      // A normal entry with forward slashes maps to the platform path under the stage.
      Assert.Equal(Path.Combine(stage, "app", "index.html"), Program.SafeDestination(stage, "app/index.html"));
    }

    [Fact]
    public void RemoveDeletesOnlyAMarkedInstall()
    {
      using (var root = new TestRoot())
      {
        var c = OldInstall(root);
        File.Delete(Path.Combine(c.AppFolder, ".wave-installation"));
        // Without the marker, Remove refuses and Wave.exe stays. Once Program.Marker is written
        // back, the whole folder goes.
        Assert.Throws<InvalidOperationException>(() => Program.Remove(c));
        Assert.True(File.Exists(Path.Combine(c.AppFolder, "Wave.exe")));
        File.WriteAllText(Path.Combine(c.AppFolder, ".wave-installation"), Program.Marker);
        Program.Remove(c);
        Assert.False(Directory.Exists(c.AppFolder));
      }
    }

    [Fact]
    public void RetireMachineDeletesOnlyTheMachineCopy()
    {
      using (var root = new TestRoot())
      {
        var machine = root.Config("--test-machine-layout");
        var user = root.Config();
        TestRoot.MarkedInstall(machine.AppFolder, "machine");
        TestRoot.MarkedInstall(user.AppFolder, "user");
        // RetireMachine on the user config leaves the user copy. On the machine-layout config it
        // deletes only the machine folder.
        Program.RetireMachine(user);
        Assert.True(Program.IsOurs(user.AppFolder));
        Program.RetireMachine(machine);
        Assert.False(Directory.Exists(machine.AppFolder));
        Assert.True(Program.IsOurs(user.AppFolder));
      }
    }
  }
}
