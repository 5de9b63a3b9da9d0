/*
 * Installs, updates and removes the Wave browser. Main reads the command-line switches and picks
 * one of these jobs: a waited update, an offscreen preview render, removal, a silent install, or
 * the setup window. Files come from the embedded WavePayload.zip. Updates and reinstalls are built
 * in a sibling stage folder and swapped into place with two directory moves, and the old tree is
 * moved back if any later step throws. The .wave-installation marker, the installation.json
 * metadata and the Uninstall registry key tie each install to its shortcuts and registry entries,
 * so later updates and removals only touch what they own.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace WaveSetup {
public static class Program {
 public const string Version = "0.5.11";
 public const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\WavePersonalBrowser_7ef6df51";
 /// <summary>
 /// Exact text written to .wave-installation. IsOurs accepts a folder only when the file's whole
 /// content equals this string, so any change here stops existing installs from being recognized.
 /// </summary>
 public const string Marker = "Wave.Browser.Installation.7ef6df51-5bcc-4edb-9b9d-abfb3fed7366";
 public static bool IsElevated { get { using (var identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); } }
 /// <summary>
 /// Each argument has its embedded quotes stripped and is wrapped in quotes, so an argument like
 /// --dir=C:\My Apps reaches the elevated copy as one argument. The runas verb only takes effect
 /// with UseShellExecute set to true.
 /// </summary>
 internal static ProcessStartInfo ElevationStartInfo(string[] args) {
  var forwarded = string.Join(" ", args.Select(arg => "\"" + arg.Replace("\"", "") + "\""));
  return new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, forwarded){UseShellExecute = true, Verb = "runas", WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory};
 }
 /// <summary>
 /// Starts this same executable elevated, blocks until it exits and returns its exit code. Native
 /// error 1223 is reported as a cancelled elevation. Every other Win32 failure is rethrown
 /// unchanged.
 /// </summary>
 static int RunElevated(string[] args) {
  try {
   using (var process = Process.Start(ElevationStartInfo(args))) {
    if (process == null) throw new IOException("Установщик не запущен.");
    process.WaitForExit();
    return process.ExitCode;
   }
  } catch (Win32Exception error) { if (error.NativeErrorCode == 1223) throw new InvalidOperationException("Установка отменена: права администратора не подтверждены."); throw; }
 }
 /// <summary>
 /// Does nothing while this process holds administrator rights. With UseShellExecute false the
 /// child would inherit the elevated token, so Wave is never started from an elevated installer.
 /// </summary>
 public static void LaunchBrowser(InstallConfig c) {
  if (!IsElevated) Process.Start(new ProcessStartInfo(Path.Combine(c.AppFolder, "Wave.exe")){UseShellExecute = false, WorkingDirectory = c.AppFolder});
 }
 public static bool Uninstall { get { return Path.GetFileName(Assembly.GetExecutingAssembly().Location).StartsWith("Wave-Uninstall", StringComparison.OrdinalIgnoreCase); } }
 [STAThread]
 public static int Main(string[] args) {
  try {
   var c = new InstallConfig(args);
   // This switch always fails with a message. A shared install is never removed as part of an
   // update.
   if (args.Contains("--retire-machine-copy")) throw new InvalidOperationException("Общую установку можно удалить отдельно через параметры Windows. Обновление её не удаляет.");
   // An update needs a positive --wait-pid. Substring(11) skips the 11-character prefix, so
   // --wait-pid=4120 yields 4120. The running Wave gets up to 30 seconds to exit before any file
   // is touched.
   if (args.Contains("--update")) {
    if (Uninstall) throw new InvalidOperationException("Удаление не может запускаться как обновление.");
    var waiting = args.FirstOrDefault(x => x.StartsWith("--wait-pid=", StringComparison.Ordinal));
    int pid;
    if (waiting == null || !int.TryParse(waiting.Substring(11), out pid) || pid <= 0) throw new InvalidOperationException("Обновление должно дождаться закрытия Wave.");
    WaitForUpdateParent(c, pid, 30000);
    bool restartWave = args.Contains("--restart-wave");
    // A machine-wide copy is not updated in place. A per-user install is made instead, with c
    // passed as the previous copy so its startup and default-browser entries are retargeted. If
    // that fails, the old shared copy is relaunched before the error is rethrown.
    if (c.MachineWide) {
     var user = c.UserScope();
     try { Install(user, null, c); }
     catch { if (restartWave) LaunchBrowser(c); throw; }
     if (restartWave) LaunchBrowser(user);
    }
    else {
     // With --restart-wave, the browser is relaunched on both success and failure. After a failed
     // update the rollback has restored the old files, so the old version starts.
     try { ApplyUpdate(c); }
     catch { if (restartWave) LaunchBrowser(c); throw; }
     if (restartWave) LaunchBrowser(c);
    }
    return 0;
   }
   var preview = args.FirstOrDefault(x => x.StartsWith("--preview="));
   // Renders the setup window offscreen at -16000,-16000 and saves it as a PNG to the path after
   // --preview= (Substring(10) skips that 10-character prefix).
   if (preview != null) {
    var app = new System.Windows.Application();
    var window = new InstallWindow(c, false) { ShowInTaskbar = false, ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -16000, Top = -16000 };
    window.Loaded += delegate {
     // Deferred to ApplicationIdle after Loaded so that layout and the first render are finished
     // before capture. Closing the window ends app.Run.
     window.Dispatcher.BeginInvoke(new Action(() => {
      window.UpdateLayout();
      var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
      rendered.Render((System.Windows.Media.Visual)window.Content);
      var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
      encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered));
      using (var stream = File.Create(preview.Substring(10))) encoder.Save(stream);
      window.Close();
     }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, null);
    };
    return app.Run(window);
   }
   // Removal run from a temporary copy. It first waits up to 8 seconds for the launching
   // uninstaller process to exit; an unknown pid raises ArgumentException, which is ignored.
   // Shared installs are removed by an elevated copy, and the startup entry is then cleared in
   // this user's context.
   if (Uninstall && args.Contains("--remove")) {
    var waiting = args.FirstOrDefault(x => x.StartsWith("--wait-pid="));
    int pid;
    if (waiting != null && int.TryParse(waiting.Substring(11), out pid)) {
     try { using (var process = Process.GetProcessById(pid)) if (!process.WaitForExit(8000)) throw new InvalidOperationException("Закрой окно удаления Wave и повтори попытку."); }
     catch (ArgumentException) {}
    }
    if (c.RequiresElevation) {
     if (RunElevated(args.Concat(new[] { "--machine-install", "--silent" }).ToArray()) != 0) throw new InvalidOperationException("Wave не удалён. Закрой браузер и повтори удаление.");
     new Wave.StartupRegistration(Path.Combine(c.AppFolder, "Wave.exe"), null).RemoveOwned();
     return 0;
    }
    Remove(c); return 0;
   }
   // A silent uninstall hands off to a temporary copy through StartRemoval. Otherwise the window
   // is shown in uninstall mode.
   if (Uninstall && !args.Contains("--remove")) {
    if (!args.Contains("--silent")) {
     var app = new System.Windows.Application();
     return app.Run(new InstallWindow(c, true));
    }
    StartRemoval(c, true);
    return 0;
   }
   // Without --silent, the setup window drives the install.
   if (args.Contains("--silent")) { if (Uninstall) Remove(c); else Install(c, null); return 0; }
   var application = new System.Windows.Application();
   return application.Run(new InstallWindow(c, Uninstall));
  } catch (Exception ex) {
   // With --test-root the full exception, including its stack trace, goes to stderr. Otherwise
   // only the message is written.
   Console.Error.WriteLine(args.Any(x => x.StartsWith("--test-root=", StringComparison.Ordinal)) ? ex.ToString() : ex.Message);
   // Updates and removals run without the setup window, so outside silent mode their errors are
   // shown in a message box. The exit code is 1 on any failure.
   if (!args.Contains("--silent") && (args.Contains("--update") || args.Contains("--remove"))) System.Windows.MessageBox.Show(ex.Message, args.Contains("--remove") ? "Удаление Wave" : "Обновление Wave", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
   return 1;
  }
 }
 /// <summary>
 /// prepare must fill the stage folder. complete runs only after the new tree is in place. Stage
 /// and backup are siblings of the app folder, so both Directory.Move calls stay on one volume.
 /// </summary>
 public static void ApplyUpdateFiles(InstallConfig c, Action<string> prepare, Action complete) {
  if (!IsOurs(c.AppFolder)) throw new InvalidOperationException("Обновление возможно только для установленного Wave. Для портативной версии запусти обычную установку.");
  if (IsRunning(c.AppFolder)) throw new InvalidOperationException("Wave всё ещё открыт. Обновление не будет закрывать вкладки автоматически.");
  // Rejects a link anywhere on the path, so the later moves and recursive deletes cannot escape
  // into another directory.
  RejectUpdateLinks(c.AppFolder);
  var parent = Path.GetDirectoryName(c.AppFolder);
  var stage = Path.Combine(parent, ".wave-update-stage-" + Guid.NewGuid().ToString("N"));
  var backup = Path.Combine(parent, ".wave-update-backup-" + Guid.NewGuid().ToString("N"));
  bool folderMoved = false, stageInstalled = false, completed = false;
  try {
   Directory.CreateDirectory(stage);
   prepare(stage);
   ValidateUpdatePayload(stage);
   CheckUpdateTree(stage);
   File.WriteAllText(Path.Combine(stage, ".wave-installation"), Marker);
   // Metadata from the current install is carried over with only version and location replaced.
   // This keeps the recorded shortcut paths that RemoveShortcuts relies on.
   var metaPath = Path.Combine(c.AppFolder, "installation.json");
   if (File.Exists(metaPath)) {
    RejectUpdateLinks(metaPath);
    var serializer = new JavaScriptSerializer();
    var meta = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(metaPath));
    meta["version"] = Version; meta["location"] = c.AppFolder;
    File.WriteAllText(Path.Combine(stage, "installation.json"), serializer.Serialize(meta));
   }
   // Checked a second time just before the swap, because the browser may have been reopened while
   // the payload was being extracted.
   if (IsRunning(c.AppFolder)) throw new InvalidOperationException("Wave был снова открыт. Закрой браузер и повтори обновление.");
   Directory.Move(c.AppFolder, backup); folderMoved = true;
   Directory.Move(stage, c.AppFolder); stageInstalled = true;
   complete();
   completed = true;
  } catch {
   // Rollback runs in reverse order. The new tree goes back to stage and is deleted in finally,
   // and the backup returns to the app folder.
   if (stageInstalled && Directory.Exists(c.AppFolder)) Directory.Move(c.AppFolder, stage);
   if (folderMoved && Directory.Exists(backup)) Directory.Move(backup, c.AppFolder);
   throw;
  } finally {
   TryRemoveUpdateFolder(stage);
   // The backup is deleted only after complete has returned. On failure the finally block deletes
   // only the stage folder.
   if (completed) TryRemoveUpdateFolder(backup);
  }
 }
 static void ValidateUpdatePayload(string root) {
  if (!File.Exists(SafeDestination(root, "Wave.exe")) || !File.Exists(SafeDestination(root, "app/index.html"))) throw new InvalidDataException("В обновлении отсутствуют файлы Wave.");
 }
 /// <summary>
 /// Walks from the full path up through each parent until GetDirectoryName returns null at the
 /// drive root. For example C:\Apps\Wave, then C:\Apps, then C:\. Any existing reparse point on
 /// that chain throws.
 /// </summary>
 static void RejectUpdateLinks(string path) {
  for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
   if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Папка обновления не должна быть ссылкой на другой каталог.");
 }
 /// <summary>
 /// Checks every entry before descending into it, so recursion never enters a linked folder.
 /// </summary>
 static void CheckUpdateTree(string folder) {
  RejectUpdateLinks(folder);
  foreach (var item in Directory.EnumerateFileSystemEntries(folder)) {
   RejectUpdateLinks(item);
   if (Directory.Exists(item)) CheckUpdateTree(item);
  }
 }
 /// <summary>
 /// A tree that contains a link makes CheckUpdateTree throw, and the error is swallowed. Such a
 /// folder is left on disk rather than deleted recursively.
 /// </summary>
 static void TryRemoveUpdateFolder(string folder) {
  try { if (Directory.Exists(folder)) { CheckUpdateTree(folder); Directory.Delete(folder, true); } } catch {}
 }
 /// <summary>
 /// Update path for a per-user install. Files are extracted into the stage folder, and the
 /// registered DisplayVersion is changed only when the key's InstallLocation matches this folder.
 /// </summary>
 static void ApplyUpdate(InstallConfig c) {
  string oldRegistryVersion = null;
  bool registryChanged = false;
  try {
   ApplyUpdateFiles(c, stage => {
    using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("WavePayload.zip")) {
     if (payload == null) throw new InvalidDataException("В установщике нет файлов Wave.");
     using (var archive = new ZipArchive(payload, ZipArchiveMode.Read)) foreach (var entry in archive.Entries) {
      var destination = SafeDestination(stage, entry.FullName);
      if (ArchiveEntryIsDirectory(entry)) Directory.CreateDirectory(destination);
      else { Directory.CreateDirectory(Path.GetDirectoryName(destination)); using (var input = entry.Open()) using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output); }
     }
    }
   }, () => {
    if (!c.TestMode) using (var uninstall = c.RegistrationRoot.OpenSubKey(UninstallKey, true)) if (uninstall != null && string.Equals(uninstall.GetValue("InstallLocation") as string, c.AppFolder, StringComparison.OrdinalIgnoreCase)) { oldRegistryVersion = uninstall.GetValue("DisplayVersion") as string; uninstall.SetValue("DisplayVersion", Version); registryChanged = true; }
   });
  } catch {
   // Restores the previous DisplayVersion, or deletes the value when none existed before. Errors
   // during this restore are ignored so that the original exception still propagates.
   if (registryChanged && !c.TestMode) {
    try { using (var uninstall = c.RegistrationRoot.OpenSubKey(UninstallKey, true)) if (uninstall != null) { if (oldRegistryVersion == null) uninstall.DeleteValue("DisplayVersion", false); else uninstall.SetValue("DisplayVersion", oldRegistryVersion); } } catch {}
   }
   throw;
  }
 }
 /// <summary>
 /// Waits for the Wave that launched the update. The timeout must be between 1 and 30000 ms, and
 /// the folder must carry the marker.
 /// </summary>
 public static void WaitForUpdateParent(InstallConfig c, int pid, int timeoutMilliseconds) {
  if (pid <= 0 || timeoutMilliseconds < 1 || timeoutMilliseconds > 30000) throw new InvalidOperationException("Неверное ожидание процесса Wave.");
  if (!IsOurs(c.AppFolder)) throw new InvalidOperationException("Папка не отмечена как установленный Wave.");
  try {
   using (var process = Process.GetProcessById(pid)) {
    var expected = Path.Combine(c.AppFolder, "Wave.exe");
    string actual;
    // MainModule throws InvalidOperationException once the process has exited. That case counts as
    // already closed, and any other cause is rethrown.
    try { actual = process.MainModule.FileName; }
    catch (InvalidOperationException) { if (process.HasExited) return; throw; }
    // Compares the executable path so that a reused pid belonging to another program is never
    // waited on.
    if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Обновление не может ожидать другое приложение.");
    if (!process.WaitForExit(timeoutMilliseconds)) throw new InvalidOperationException("Wave ещё не закрылся. Текущая установка сохранена; повтори обновление после закрытия браузера.");
   }
  } catch (ArgumentException) {}
 }
 /// <summary>
 /// Unlike the update extraction, FileMode.Create overwrites files already present. progress
 /// receives the number of files written divided by the total entry count: with four file entries
 /// it reports 0.25, 0.5, 0.75 and 1.0. Math.Max keeps the divisor at least 1.
 /// </summary>
 static void ExtractPayload(string root, Action<double> progress) {
  using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("WavePayload.zip")) {
   if (payload == null) throw new InvalidDataException("В установщике нет файлов Wave.");
   using (var archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
    int i = 0;
    foreach (var entry in archive.Entries) {
     var destination = SafeDestination(root, entry.FullName);
     if (ArchiveEntryIsDirectory(entry)) Directory.CreateDirectory(destination);
     else {
      Directory.CreateDirectory(Path.GetDirectoryName(destination)); using (var input = entry.Open()) using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write)) input.CopyTo(output);
      if (progress != null) progress((double)(++i) / Math.Max(1, archive.Entries.Count));
     }
    }
   }
  }
 }
 public static void Install(InstallConfig c, Action<double> progress) {
  Install(c, progress, null);
 }
 public static void Install(InstallConfig c, Action<double> progress, InstallConfig previous) {
  if (IsRunning(c.AppFolder)) throw new InvalidOperationException("Сначала закрой Wave и нажми «Установить» ещё раз. Вкладки не будут закрыты автоматически.");
  if (!c.TestMode && c.MachineWide && IsRunning(Wave.InstallationPaths.Legacy)) throw new InvalidOperationException("Сначала закрой прежнюю копию Wave и повтори установку.");
  // A per-user install looks for a shared copy, given as previous or found by ExistingMachineCopy.
  // That copy must not be running, and it is adopted at the end.
  var existingMachineCopy = !c.MachineWide ? (previous ?? c.ExistingMachineCopy()) : null;
  if (existingMachineCopy != null && IsRunning(existingMachineCopy.AppFolder)) throw new InvalidOperationException("Сначала закрой прежнюю копию Wave и повтори установку.");
  // A shared install needs administrator rights, so an elevated silent copy does all the work. Any
  // nonzero exit code becomes a generic failure.
  if (c.RequiresElevation) {
   if (RunElevated(new[] { "--silent", "--machine-install" }.Concat(c.DirArgs).ToArray()) != 0) throw new InvalidOperationException("Установка не завершена. Закрой Wave, проверь свободное место и повтори попытку.");
   if (progress != null) progress(1);
   return;
  }
  try {
   RejectUpdateLinks(c.AppFolder);
   // A non-empty folder is replaced only when it carries the marker, and then through the staged
   // swap with a no-op completion step. Foreign files are never overwritten.
   bool replaceExisting = Directory.Exists(c.AppFolder) && Directory.EnumerateFileSystemEntries(c.AppFolder).Any();
   if (replaceExisting && !IsOurs(c.AppFolder)) throw new InvalidOperationException("В папке установки уже есть другие файлы. Они не будут заменены.");
   if (replaceExisting) {
    ApplyUpdateFiles(c, stage => ExtractPayload(stage, null), () => {});
    if (progress != null) progress(1);
   } else {
    Directory.CreateDirectory(c.AppFolder);
    // The marker is written before extraction. If extraction stops partway, the next run sees a
    // marked, non-empty folder and takes the replace path.
    File.WriteAllText(Path.Combine(c.AppFolder, ".wave-installation"), Marker);
    ExtractPayload(c.AppFolder, progress);
   }
  } catch (UnauthorizedAccessException) { throw new InvalidOperationException("Нет доступа к папке установки. Выбери другую папку."); }
  // Both required files are checked again, whichever branch ran.
  if (!File.Exists(Path.Combine(c.AppFolder, "Wave.exe")) || !File.Exists(Path.Combine(c.AppFolder, "app", "index.html"))) throw new InvalidDataException("Файлы приложения не прошли проверку.");
  Directory.CreateDirectory(c.DesktopFolder);
  Directory.CreateDirectory(c.StartMenuFolder);
  var desktopShortcut = CreateShortcut(c.DesktopFolder, c.AppFolder);
  var startMenuShortcut = CreateShortcut(c.StartMenuFolder, c.AppFolder);
  // Overwrites any metadata carried over by the update path. It records the shortcut paths
  // actually created, which may be numbered names.
  var meta = new System.Collections.Generic.Dictionary<string, object> { {"version", Version}, {"location", c.AppFolder}, {"desktopShortcut", desktopShortcut}, {"startMenuShortcut", startMenuShortcut}, {"testInstall", c.TestMode} };
  File.WriteAllText(Path.Combine(c.AppFolder, "installation.json"), new JavaScriptSerializer().Serialize(meta));
  if (!c.TestMode) using (var uninstall = c.RegistrationRoot.CreateSubKey(UninstallKey)) {
   uninstall.SetValue("DisplayName", "Wave");
   uninstall.SetValue("DisplayVersion", Version);
   uninstall.SetValue("Publisher", "Wave");
   uninstall.SetValue("InstallLocation", c.AppFolder);
   uninstall.SetValue("DisplayIcon", Path.Combine(c.AppFolder, "Wave.exe") + ",0");
   // The uninstall commands repeat the install scope, and --dir is added only for a custom folder,
   // so the uninstaller resolves the same folder.
   string installArgs = (c.MachineWide ? " --machine-install" : " --legacy-user-install") + (c.Custom ? " \"--dir=" + c.AppFolder + "\"" : "");
   uninstall.SetValue("UninstallString", "\"" + Path.Combine(c.AppFolder, "Wave-Uninstall.exe") + "\" --uninstall" + installArgs);
   uninstall.SetValue("QuietUninstallString", "\"" + Path.Combine(c.AppFolder, "Wave-Uninstall.exe") + "\" --uninstall --silent" + installArgs);
   uninstall.SetValue("NoModify", 1); uninstall.SetValue("NoRepair", 1);
  }
  if (existingMachineCopy != null) AdoptMachineCopy(c, existingMachineCopy);
 }
 /// <summary>
 /// Only acts on a shared copy that carries the marker. Failures in retargeting the startup entry
 /// or registering the default browser are ignored and do not fail the install.
 /// </summary>
 static void AdoptMachineCopy(InstallConfig user, InstallConfig machine) {
  if (!IsOurs(machine.AppFolder)) return;
  string oldTarget = Path.Combine(machine.AppFolder, "Wave.exe"), newTarget = Path.Combine(user.AppFolder, "Wave.exe");
  try { Wave.StartupRegistration.Retarget(oldTarget, newTarget, user.TestMode ? user.TestRegistryRoot : null); }
  catch {}
  if (!user.TestMode) try { new Wave.DefaultBrowserRegistration(newTarget, null).Register(); } catch {}
 }
 /// <summary>
 /// Only shortcuts whose target equals expected are deleted. Recorded paths from installation.json
 /// are used only when they sit directly in the matching desktop or Start Menu folder and end in
 /// .lnk, which covers numbered names from CreateShortcut.
 /// </summary>
 static void RemoveShortcuts(InstallConfig c, string expected) {
  foreach (var name in new[] { "Wave.lnk", "Wave Browser.lnk" }) {
   RemoveShortcut(Path.Combine(c.DesktopFolder, name), expected);
   RemoveShortcut(Path.Combine(c.StartMenuFolder, name), expected);
  }
  var file = Path.Combine(c.AppFolder, "installation.json");
  if (File.Exists(file)) {
   var meta = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(file));
   foreach (var item in new[] { "desktopShortcut", "startMenuShortcut" }) {
    object value;
    if (meta.TryGetValue(item, out value) && value is string) {
     var full = Path.GetFullPath((string)value); var folder = Path.GetDirectoryName(full);
     var expectedFolder = item == "desktopShortcut" ? c.DesktopFolder : c.StartMenuFolder;
     if (string.Equals(folder, Path.GetFullPath(expectedFolder), StringComparison.OrdinalIgnoreCase) && string.Equals(Path.GetExtension(full), ".lnk", StringComparison.OrdinalIgnoreCase)) RemoveShortcut(full, expected);
    }
   }
  }
 }
 /// <summary>
 /// No-op unless the folder is machine-wide and carries the marker.
 /// </summary>
 public static void RetireMachine(InstallConfig c) {
  if (!c.MachineWide || !IsOurs(c.AppFolder)) return;
  if (IsRunning(c.AppFolder)) throw new InvalidOperationException("Прежняя копия Wave ещё открыта.");
  RejectUpdateLinks(c.AppFolder);
  RemoveShortcuts(c, Path.Combine(c.AppFolder, "Wave.exe"));
  Directory.Delete(c.AppFolder, true);
  if (!c.TestMode) c.RegistrationRoot.DeleteSubKeyTree(UninstallKey, false);
 }
 public static bool ArchiveEntryIsDirectory(ZipArchiveEntry entry) {
  return entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal);
 }
 /// <summary>
 /// Maps an archive path under root and rejects empty or rooted paths. The prefix check appends a
 /// separator, so with root C:\Stage the path C:\Stage2\x fails, and ..\x resolves outside root and
 /// throws.
 /// </summary>
 public static string SafeDestination(string root, string relative) {
  if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative)) throw new InvalidDataException("Неверный путь в установщике.");
  var destination = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
  if (!destination.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Файл выходит за пределы папки Wave.");
  // Walks from the destination up to root and rejects any existing reparse point. For
  // app/index.html under C:\Stage it checks C:\Stage\app\index.html, C:\Stage\app and C:\Stage.
  // The break stops the walk at a drive root.
  for (var current = destination; current.Length >= Path.GetFullPath(root).Length; current = Path.GetDirectoryName(current)) {
   if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Ссылки на другие папки в каталоге Wave не поддерживаются.");
   if (string.IsNullOrEmpty(Path.GetDirectoryName(current))) break;
  }
  return destination;
 }
 static string CreateShortcut(string folder, string appFolder) {
  var target = Path.Combine(appFolder, "Wave.exe");
  var file = Path.Combine(folder, "Wave.lnk");
  dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
  try {
   int attempt = 0;
   // An existing Wave.lnk that points elsewhere is kept, and the next name is tried: Wave
   // Browser.lnk, then Wave Browser (2).lnk and so on. A shortcut that already targets this
   // Wave.exe is reused and saved over.
   while (File.Exists(file)) {
    dynamic existing = shell.CreateShortcut(file);
    string existingTarget = existing.TargetPath;
    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(existing);
    if (string.Equals(existingTarget, target, StringComparison.OrdinalIgnoreCase)) break;
    attempt++; file = Path.Combine(folder, attempt == 1 ? "Wave Browser.lnk" : "Wave Browser (" + attempt + ").lnk");
   }
   dynamic link = shell.CreateShortcut(file);
   link.TargetPath = target;
   link.WorkingDirectory = appFolder;
   link.IconLocation = target + ",0";
   link.Description = "Wave — твой браузер";
   link.Save();
   System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
   // The path returned here is the one recorded in installation.json for removal.
   return file;
  } finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
 }
 static void RemoveShortcut(string file, string expected) {
  if (!File.Exists(file)) return;
  dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
  try { dynamic link = shell.CreateShortcut(file); string actual = link.TargetPath; System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link); if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) File.Delete(file); }
  finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
 }
 /// <summary>
 /// A linked folder is never accepted. A missing folder or marker file returns false.
 /// </summary>
 public static bool IsOurs(string folder) {
  if (Directory.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return false;
  var marker = Path.Combine(folder, ".wave-installation");
  return File.Exists(marker) && File.ReadAllText(marker) == Marker;
 }
 static bool IsRunning(string folder) {
  var expected = Path.Combine(folder, "Wave.exe");
  foreach (var process in Process.GetProcessesByName("Wave")) using (process) {
   // A process whose module path cannot be read counts as running unless it has already exited.
   try { if (string.Equals(process.MainModule.FileName, expected, StringComparison.OrdinalIgnoreCase)) return true; }
   catch { if (!process.HasExited) return true; }
  }
  return false;
 }
 /// <summary>
 /// Removal runs from a randomly named copy in the temp folder, because a running executable inside
 /// the app folder could not be deleted. The copy waits for this process's pid and receives the
 /// same scope or test-root arguments.
 /// </summary>
 public static void StartRemoval(InstallConfig c, bool silent) {
  var temp = Path.Combine(Path.GetTempPath(), "Wave-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
  File.Copy(Assembly.GetExecutingAssembly().Location, temp);
  var installTarget = c.TestMode ? " \"--test-root=" + c.TestRoot + "\"" + (c.MachineWide ? " --test-machine-layout" : "") : (c.MachineWide ? " --machine-install" : " --legacy-user-install") + (c.Custom ? " \"--dir=" + c.AppFolder + "\"" : "");
  var args = "--remove --wait-pid=" + Process.GetCurrentProcess().Id + (silent ? " --silent" : "") + installTarget;
  Process.Start(new ProcessStartInfo(temp, args){UseShellExecute = false, WorkingDirectory = Path.GetTempPath()});
 }
 public static void Remove(InstallConfig c) {
  // Requires the marker and a closed browser. Startup ownership is removed before the folder is
  // deleted, and default-browser removal errors are ignored.
  if (!IsOurs(c.AppFolder)) throw new InvalidOperationException("Папка не отмечена как установленный Wave. Удаление остановлено.");
  if (IsRunning(c.AppFolder)) throw new InvalidOperationException("Сначала закрой Wave. Твой профиль и данные сохранятся.");
  var programTarget = Path.Combine(c.AppFolder, "Wave.exe");
  RemoveShortcuts(c, programTarget);
  if (!c.TestMode) {
   new Wave.StartupRegistration(programTarget, null).RemoveOwned();
   try { new Wave.DefaultBrowserRegistration(programTarget, null).RemoveOwned(); } catch (Exception) {}
  }
  Directory.Delete(c.AppFolder, true);
  if (!c.TestMode) c.RegistrationRoot.DeleteSubKeyTree(UninstallKey, false);
 }
}
}
