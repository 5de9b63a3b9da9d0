/*
 * The startup entry and the default-browser registration under a test registry root.
 */
using Microsoft.Win32;
using Xunit;

namespace WaveSetup.Tests
{
  public class RegistrationTests
  {
    /// <summary>
    /// The path starts with a separator because it is appended straight to the test root key name.
    /// </summary>
    const string Run = "\\Software\\Microsoft\\Windows\\CurrentVersion\\Run";

    [Fact]
    public void StartupEntryFollowsOnlyItsOwnExe()
    {
      using (var root = new TestRoot())
      {
        var key = root.Config().TestRegistryRoot;
        using (var run = Registry.CurrentUser.CreateSubKey(key + Run)) run.SetValue("Wave", "\"C:\\Old\\Wave.exe\" --background");
        // The old path is given in lower case and still matches, since Targets ignores case. The
        // text after the closing quote, " --background", is kept.
        Wave.StartupRegistration.Retarget("c:\\old\\wave.exe", "C:\\New\\Wave.exe", key);
        Assert.Equal("\"C:\\New\\Wave.exe\" --background", Registry.CurrentUser.OpenSubKey(key + Run).GetValue("Wave"));
        // Retarget and RemoveOwned for an exe the entry does not name must leave the entry
        // unchanged.
        Wave.StartupRegistration.Retarget("C:\\Other\\Wave.exe", "C:\\Third\\Wave.exe", key);
        new Wave.StartupRegistration("C:\\Other\\Wave.exe", key).RemoveOwned();
        Assert.Equal("\"C:\\New\\Wave.exe\" --background", Registry.CurrentUser.OpenSubKey(key + Run).GetValue("Wave"));
        // Only the exe that the entry names can delete it.
        new Wave.StartupRegistration("C:\\New\\Wave.exe", key).RemoveOwned();
        Assert.Null(Registry.CurrentUser.OpenSubKey(key + Run).GetValue("Wave"));
      }
    }

    [Fact]
    public void DefaultBrowserRegistrationIsRemovedOnlyByItsOwner()
    {
      using (var root = new TestRoot())
      {
        var key = root.Config().TestRegistryRoot;
        new Wave.DefaultBrowserRegistration("C:\\Wave\\Wave.exe", key).Register();
        // For C:\Wave\Wave.exe the open command reads "C:\Wave\Wave.exe" "%1", and https maps to
        // the WaveHTML class.
        Assert.Equal("\"C:\\Wave\\Wave.exe\" \"%1\"", Registry.CurrentUser.OpenSubKey(key + "\\Software\\Classes\\WaveHTML\\shell\\open\\command").GetValue(""));
        Assert.Equal("WaveHTML", Registry.CurrentUser.OpenSubKey(key + "\\Software\\Clients\\StartMenuInternet\\Wave\\Capabilities\\URLAssociations").GetValue("https"));
        // RemoveOwned for another exe fails the ownership check on that command, so the class key
        // and the RegisteredApplications value survive.
        new Wave.DefaultBrowserRegistration("C:\\Other\\Wave.exe", key).RemoveOwned();
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(key + "\\Software\\Classes\\WaveHTML"));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(key + "\\Software\\RegisteredApplications").GetValue("Wave"));
        // The owner's call removes the client tree and the RegisteredApplications value.
        new Wave.DefaultBrowserRegistration("C:\\Wave\\Wave.exe", key).RemoveOwned();
        Assert.Null(Registry.CurrentUser.OpenSubKey(key + "\\Software\\Clients\\StartMenuInternet\\Wave"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(key + "\\Software\\RegisteredApplications").GetValue("Wave"));
      }
    }
  }
}
