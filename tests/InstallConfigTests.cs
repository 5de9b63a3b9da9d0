/*
 * The folder and scope rules that InstallConfig rests on, through InstallationPaths. The folders
 * checked sit under a temp folder named wave-install-test and are never written.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace WaveSetup.Tests
{
  public class InstallConfigTests
  {
    static readonly string Sandbox = Path.Combine(Path.GetTempPath(), "wave-install-test");

    [Fact]
    public void DirArgumentIsCheckedAndRoundTrips()
    {
      // The trailing separator checks trimming: "<Sandbox>/Custom/" must come back as
      // "<Sandbox>/Custom".
      var custom = new InstallConfig(new[] { "--legacy-user-install", "--dir=" + Path.Combine(Sandbox, "Custom") + Path.DirectorySeparatorChar });
      Assert.Equal(Path.Combine(Sandbox, "Custom"), custom.AppFolder);
      Assert.True(custom.Custom);
      // DirArgs turns the chosen folder back into arguments, and passing them to a fresh config
      // must give the same AppFolder.
      Assert.Equal(custom.AppFolder, new InstallConfig(new[] { "--legacy-user-install" }.Concat(custom.DirArgs).ToArray()).AppFolder);
      Assert.Empty(new InstallConfig(new[] { "--legacy-user-install" }).DirArgs);
      // A relative path, a bare drive root and, below, a folder under Program Files are each
      // refused with InvalidOperationException in user scope.
      Assert.Throws<InvalidOperationException>(() => new InstallConfig(new[] { "--legacy-user-install", "--dir=relative" }));
      Assert.Throws<InvalidOperationException>(() => new InstallConfig(new[] { "--legacy-user-install", "--dir=" + Path.GetPathRoot(Sandbox) }));
      // Mono reports no Program Files folder, so this rule is checked only where one exists.
      var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
      if (programFiles.Length > 0) Assert.Throws<InvalidOperationException>(() => new InstallConfig(new[] { "--legacy-user-install", "--dir=" + Path.Combine(programFiles, "Wave") }));
    }

    [Fact]
    public void BothScopeFlagsAreRefused()
    {
      // The user scope flag and the machine scope flag exclude each other.
      Assert.Throws<InvalidOperationException>(() => new InstallConfig(new[] { "--legacy-user-install", "--machine-install" }));
    }

    [Fact]
    public void ChooseFolderAppendsWaveAndIsRefusedInTestMode()
    {
      var c = new InstallConfig(new[] { "--legacy-user-install" });
      // A parent folder gets Wave appended, so "<Sandbox>/Apps/" becomes "<Sandbox>/Apps/Wave".
      c.ChooseFolder(Path.Combine(Sandbox, "Apps") + Path.DirectorySeparatorChar);
      Assert.Equal(Path.Combine(Sandbox, "Apps", "Wave"), c.AppFolder);
      // A folder already named wave is kept as it is: the name check ignores case, so
      // "<Sandbox>/wave" does not become "<Sandbox>/wave/Wave".
      c.ChooseFolder(Path.Combine(Sandbox, "wave"));
      Assert.Equal(Path.Combine(Sandbox, "wave"), c.AppFolder);
      Assert.Throws<InvalidOperationException>(() => c.ChooseFolder(Path.GetPathRoot(Sandbox)));
      var test = new InstallConfig(new[] { "--test-root=" + Sandbox });
      var before = test.AppFolder;
      // Test mode refuses any chosen folder, and the refusal leaves AppFolder as it was.
      Assert.Throws<InvalidOperationException>(() => test.ChooseFolder(Path.Combine(Sandbox, "Apps")));
      Assert.Equal(before, test.AppFolder);
    }
  }
}
