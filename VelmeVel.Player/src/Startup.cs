/*
 * Manages sign-in startup through the current user's Run registry value. It also moves old script
 * and shortcut files out of the Startup folder and back, and copies the program into a per-user
 * folder. StorageWriter repeatedly saves state into a temporary test root and reports the result
 * as an exit code.
 */
using Microsoft.Win32;
namespace VelmeVel.Player;

public static class Startup {
  const string Key=@"Software\Microsoft\Windows\CurrentVersion\Run",Name="VelmeVelPlayer";
  /// <summary>
  /// Enabled is true only when the value exactly equals the quoted current process path followed by
  /// --background. An entry pointing to another copy reads as disabled.
  /// </summary>
  public static bool Enabled { get {using var r=Registry.CurrentUser.OpenSubKey(Key); var v=r?.GetValue(Name) as string;return v!=null&&v==$"\"{Environment.ProcessPath}\" --background";}}
  public static void Set(bool enabled) {
    // With a test root set, the registry is never touched.
    if(LocalStore.TestRoot!=null)return;
    using var key=Registry.CurrentUser.CreateSubKey(Key)!;
    WriteRegistration(key,enabled,Environment.ProcessPath!);Diagnostics.Log("startup-registration",enabled?"enabled for Windows sign-in":"disabled");
  }
  /// <summary>
  /// DeleteValue with false does not throw when the value is already absent.
  /// </summary>
  internal static void WriteRegistration(RegistryKey key,bool enabled,string executable){ if(enabled)key.SetValue(Name,$"\"{executable}\" --background");else key.DeleteValue(Name,false); }
  // Mono names no Startup folder (""): the sign-in folder there is the desktop's autostart folder.
  public static string Folder=>Environment.GetFolderPath(Environment.SpecialFolder.Startup) is {Length:>0} folder?folder:Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"autostart");
  /// <summary>
  /// Extensions are compared in lower case, so .LNK matches. A missing folder gives an empty array.
  /// </summary>
  public static string[] LegacyEntries()=>Directory.Exists(Folder)?Directory.GetFiles(Folder).Where(p=>new[]{".bat",".cmd",".lnk"}.Contains(Path.GetExtension(p).ToLowerInvariant())).ToArray():[];
  /// <summary>
  /// Moving is refused until a restart has been verified on the current boot ID. The path must then
  /// resolve to an existing entry directly inside the Startup folder, compared case-insensitively.
  /// An existing file of the same name in legacy-startup makes File.Move throw.
  /// </summary>
  public static void DisableLegacy(string path,SavedState saved){ if(saved.RestartVerifiedBoot==""||saved.RestartVerifiedBoot!=LocalStore.BootId)throw new Exception("First restart Windows and confirm the new player restores all screens."); var full=Path.GetFullPath(path); if(!string.Equals(Path.GetDirectoryName(full),Path.GetFullPath(Folder),StringComparison.OrdinalIgnoreCase)||!LegacyEntries().Contains(full))throw new Exception("Select an existing startup entry"); var dir=Path.Combine(LocalStore.Root,"legacy-startup");Directory.CreateDirectory(dir);File.Move(full,Path.Combine(dir,Path.GetFileName(full)));}
  /// <summary>
  /// With overwrite false, a file that already exists in the Startup folder throws and stops the
  /// loop, leaving later files in place.
  /// </summary>
  public static void RestoreLegacy(){var dir=Path.Combine(LocalStore.Root,"legacy-startup");if(!Directory.Exists(dir))return;foreach(var file in Directory.GetFiles(dir))File.Move(file,Path.Combine(Folder,Path.GetFileName(file)),false);}
  /// <summary>
  /// Returns at once when already running from the target. Otherwise every file is copied with its
  /// relative path kept, overwriting older copies.
  /// </summary>
  public static string Install() { var target=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","VelmeVelPlayer"); if(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar).Equals(target,StringComparison.OrdinalIgnoreCase))return target; Directory.CreateDirectory(target); foreach(var file in Directory.GetFiles(AppContext.BaseDirectory,"*",SearchOption.AllDirectories)) {var rel=Path.GetRelativePath(AppContext.BaseDirectory,file);var dest=Path.Combine(target,rel);Directory.CreateDirectory(Path.GetDirectoryName(dest)!);File.Copy(file,dest,true);} return target;}
}
/// <summary>
/// A root outside a temp folder with the expected prefix, or a missing one, returns 2. The method
/// saves revisions 0 to 11 and returns 0, and any exception returns 1.
/// </summary>
static class StorageWriter { public static int Run(string root){var full=Path.GetFullPath(root);if(!full.StartsWith(Path.Combine(Path.GetTempPath(),"VelmeVel-reliability-"),StringComparison.OrdinalIgnoreCase)||!Directory.Exists(full))return 2;LocalStore.TestRoot=full;try{for(int i=0;i<12;i++){var saved=new SavedState{Origin="https://example.invalid",Secret="TEST-SECRET-MUST-NOT-EXPORT",Revision=i,Config=new(){Assignments=[new(){Id="screen-a",DisplayId="d",ScreenIds=["stable-monitor"]}]}};LocalStore.Save(saved);}return 0;}catch{return 1;}}}
