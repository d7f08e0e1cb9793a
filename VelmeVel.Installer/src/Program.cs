/*
 * Installs a per-user signage player from an embedded zip, or runs a headless mode chosen by the
 * arguments. Main dispatches to a lifecycle test, a payload check, a screenshot preview or the
 * install window. In the window, the install button first stops any running player for this
 * Windows user, using a named mutex, a stop event and a process kill. It then calls
 * Package.Install, which returns a rollback folder, and registers shortcuts, autostart and an
 * uninstall entry. Finally it launches the player; if anything fails, it puts the previous folder
 * back.
 */
using System.Diagnostics;
using System.IO.Compression;
using Microsoft.Win32;

namespace VelmeVel.Installer;
static class Program {
 /// <summary>
 /// Any exception from Run is logged and turns into exit code 1. The dialog is skipped when an
 /// argument contains "test" or is --verify-payload, so automated runs never block on a message
 /// box.
 /// </summary>
 [STAThread]
 static int Main(string[] args){try{Run(args);return 0;}catch(Exception e){Package.Log("installer-failed",e);if(!args.Any(a=>a.Contains("test")||a=="--verify-payload")) MessageBox.Show("Installation could not complete. Your saved settings are retained.\n"+e.Message+"\nLogs: %LOCALAPPDATA%\\VelmeVel\\Player\\logs","VelmeVel Player");return 1;}}
 static void Run(string[] args){
  // Needs at least two arguments; a third is passed on only when exactly three are given,
  // otherwise null. The async test is waited on synchronously.
  if(args.Length>=2&&args[0]=="--lifecycle-test"){Package.LifecycleTest(args[1],args.Length==3?args[2]:null).GetAwaiter().GetResult();return;}
  Package.Log("installer-start");
  // Every entry is read completely into Stream.Null, so a truncated or corrupt archive throws here
  // rather than during a real install. Names containing ".." or rooted paths are rejected. Each
  // Package.Required name must match an entry after backslashes become forward slashes. The pass
  // file is written only if every check succeeds.
  if(args.Contains("--verify-payload")){using var payload=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("player.zip")??throw new Exception("Missing payload");using var z=new ZipArchive(payload);foreach(var x in z.Entries){if(x.FullName.Contains("..")||Path.IsPathRooted(x.FullName))throw new Exception("Unsafe package path");using var stream=x.Open();stream.CopyTo(Stream.Null);}foreach(var required in Package.Required)if(!z.Entries.Any(e=>e.FullName.Replace("\\","/")==required))throw new Exception("Missing "+required);File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"installer-verification.txt"),"PASS embedded package, required files, extraction paths and complete archive read");return;}
  Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);Application.EnableVisualStyles();
  using var form=new InstallForm();
  // Once shown, the form renders itself into a bitmap of its current size, saves it beside the
  // executable and closes, so Application.Run returns.
  if(args.Contains("--preview")){form.Shown+=(_,_)=>{using var b=new Bitmap(form.Width,form.Height);form.DrawToBitmap(b,new Rectangle(Point.Empty,form.Size));b.Save(Path.Combine(AppContext.BaseDirectory,"installer-preview.png"));form.Close();};}
  Application.Run(form);
 }
}
public sealed class InstallForm:Form{
 readonly Label status;readonly ProgressBar progress;readonly Button next;
 readonly Color green=Color.FromArgb(21,63,53),ink=Color.FromArgb(22,26,24);
 /// <summary>
 /// Automatic scaling is off because all positions are fixed pixels; the Shown handler scales them
 /// by hand.
 /// </summary>
 public InstallForm(){AutoScaleMode=AutoScaleMode.None;Text="VelmeVel · Install Player";Size=new Size(900,620);MinimumSize=new Size(760,560);StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(245,246,244);Font=new Font("Segoe UI",11);
  var side=new Panel{Dock=DockStyle.Left,Width=265,BackColor=green,Padding=new Padding(26)};Controls.Add(side);
  AddLabel(side,"velmevel",new Point(26,34),new Size(215,52),28,Color.White,true);AddLabel(side,"SIGNAGE PLAYER",new Point(29,93),new Size(210,25),9,Color.White);
  AddLabel(side,"Your content.\nYour screens.",new Point(26,165),new Size(215,100),20,Color.White,true);
  AddLabel(side,"Pair once.\nManage screens online.",new Point(28,290),new Size(205,90),11,Color.White);
  AddLabel(side,"Your existing startup files\nstay safely in place.",new Point(28,475),new Size(205,70),10,Color.White);
  // BringToFront makes this panel dock last, so Fill takes only the space left beside the
  // left-docked side panel.
  var right=new Panel{Dock=DockStyle.Fill,Padding=new Padding(34),AutoScroll=true,AutoScrollMinSize=new Size(0,555)};Controls.Add(right);right.BringToFront();
  AddLabel(right,"SET UP THIS COMPUTER",new Point(34,38),new Size(460,25),9,Color.FromArgb(100,113,107));
  AddLabel(right,"Welcome to VelmeVel",new Point(32,92),new Size(500,50),24,ink,true);
  AddLabel(right,"We’ll install the player, check the components it needs,\nthen connect this computer to your signage.",new Point(34,158),new Size(500,65),11,ink);
  AddLabel(right,"1    Install the player automatically\n\n2    Enter your pairing code\n\n3    Manage your screens on the website",new Point(34,245),new Size(500,135),12,ink);
  status=AddLabel(right,"Installs for this Windows user. Your files are preserved.",new Point(34,400),new Size(500,52),10,Color.FromArgb(100,113,107));
  progress=new ProgressBar{Location=new Point(34,460),Size=new Size(500,7),Style=ProgressBarStyle.Continuous,Visible=false};right.Controls.Add(progress);
  next=new Button{Text="Install && continue",Location=new Point(310,490),Size=new Size(225,47),BackColor=green,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand};next.FlatAppearance.BorderSize=0;right.Controls.Add(next);
  // Labels and the progress bar stretch to the client width minus 68 DPI-scaled pixels, a 34-pixel
  // margin on each side, never below 180. At 96 DPI a 635-pixel client width gives 567. The button
  // stays right-aligned and its left edge never goes below 34.
  right.Resize+=(_,_)=>{float s=DeviceDpi/96f;foreach(var l in right.Controls.OfType<Label>())l.Width=Math.Max(180,(int)(right.ClientSize.Width-68*s));progress.Width=Math.Max(180,(int)(right.ClientSize.Width-68*s));next.Left=Math.Max(34,(int)(right.ClientSize.Width-next.Width-34*s));};
  next.Click+=async(_,_)=>await Install();AcceptButton=next;
  // At 144 DPI the scale is 1.5, so the window becomes 1350×930 and the scroll height 832. Both
  // the size and the minimum size are then clamped to the screen's working area so the window fits
  // on small displays.
  Shown+=(_,_)=>{float scale=DeviceDpi/96f;Scale(this,scale);right.AutoScrollMinSize=new Size(0,(int)(555*scale));Size=new Size((int)(900*scale),(int)(620*scale));var area=Screen.FromControl(this).WorkingArea;MinimumSize=new Size(Math.Min(MinimumSize.Width,area.Width),Math.Min(MinimumSize.Height,area.Height));Size=new Size(Math.Min(Width,area.Width),Math.Min(Height,area.Height));CenterToScreen();};
 }
 static Label AddLabel(Control parent,string text,Point at,Size size,float font,Color color,bool bold=false){var l=new Label{Text=text,Location=at,Size=size,Font=new Font("Segoe UI",font,bold?FontStyle.Bold:FontStyle.Regular),ForeColor=color};parent.Controls.Add(l);return l;}
 /// <summary>
 /// An existing per-user mutex means the player is running, and declining the prompt aborts with a
 /// message shown in the status label. The intentional-stop file is written before the stop event
 /// is signalled, and the code polls the mutex up to 80 times at 250 ms, about 20 seconds. After
 /// that, only processes whose module path equals the default install location are killed, and
 /// access errors are ignored. If the mutex still exists after 500 ms, another copy holds it and
 /// the install stops.
 /// </summary>
 async Task Install(){next.Enabled=false;progress.Visible=true;string?rollback=null,installedTarget=null;try{if(Mutex.TryOpenExisting("Local\\VelmeVelPlayer-"+Environment.UserName,out var playerRunning)){playerRunning.Dispose();if(MessageBox.Show(this,"The Player is running. Close it to install this update?\n\nSignage on this PC will pause and unsaved setup changes may be lost. Saved pairing and content will be retained.","Close Player for update",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)throw new Exception("Installation paused. Close the Player when convenient, then try again.");var current=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","VelmeVelPlayer","VelmeVelPlayer.exe");var supportParent=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VelmeVel","Player");Directory.CreateDirectory(supportParent);File.WriteAllText(Path.Combine(supportParent,"intentional-stop"),"installer confirmed stop");try{using var stopHandle=EventWaitHandle.OpenExisting("Local\\VelmeVelPlayer-UpdateStop-"+Environment.UserName);stopHandle.Set();for(int wait=0;wait<80;wait++){await Task.Delay(250);if(!Mutex.TryOpenExisting("Local\\VelmeVelPlayer-"+Environment.UserName,out var gone))break;gone.Dispose();}}catch(WaitHandleCannotBeOpenedException){}var processes=Process.GetProcessesByName("VelmeVelPlayer");for(int i=0;i<processes.Length;i++){using var p=processes[i];try{if(string.Equals(p.MainModule?.FileName,current,StringComparison.OrdinalIgnoreCase)){p.Kill(true);await p.WaitForExitAsync();}}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}}await Task.Delay(500);if(Mutex.TryOpenExisting("Local\\VelmeVelPlayer-"+Environment.UserName,out var stillRunning)){stillRunning.Dispose();throw new Exception("A Player launched from another folder is still running. Close that copy, then try again.");}}
 // installedTarget is set only after Package.Install returns its rollback folder, so the catch
 // attempts a restore only when that step completed.
 var programs=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs");Directory.CreateDirectory(programs);var target=Path.Combine(programs,"VelmeVelPlayer");status.Text="Installing the player…";rollback=await Package.Install(target,value=>progress.Value=value);installedTarget=target;var exe=Path.Combine(target,"VelmeVelPlayer.exe");InstallShortcuts(exe,new[]{Environment.GetFolderPath(Environment.SpecialFolder.Programs),Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)});
  // Starts the player with --background at each logon of this user.
  using(var run=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))run.SetValue("VelmeVelPlayer","\""+exe+"\" --background");
  // The uninstaller is uninstall.ps1 from the install folder, run by the system PowerShell.
  // NoModify and NoRepair hide those options in the installed-apps list.
  using(var uninstall=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelmeVelPlayer")){var powershell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe");uninstall.SetValue("DisplayName","VelmeVel Player");uninstall.SetValue("DisplayVersion","0.2.14");uninstall.SetValue("Publisher","VelmeVel");uninstall.SetValue("InstallLocation",target);uninstall.SetValue("DisplayIcon",exe);uninstall.SetValue("UninstallString","\""+powershell+"\" -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \""+Path.Combine(target,"uninstall.ps1")+"\"");uninstall.SetValue("NoModify",1,RegistryValueKind.DWord);uninstall.SetValue("NoRepair",1,RegistryValueKind.DWord);}
  // A player that exits within 2.5 s counts as a failure. Any exception moves the new folder aside
  // under a .failed-GUID name and moves the rollback folder back; a failed restore is only logged.
  // The button then reads "Try again".
  status.Text="Installed. Starting your player…";using var launched=Process.Start(new ProcessStartInfo(exe){UseShellExecute=true,WorkingDirectory=target})??throw new IOException("The installed Player could not start");await Task.Delay(2500);if(launched.HasExited)throw new IOException("The installed Player exited during startup. Export diagnostics using the download page tool. The previous release is retained alongside the installation.");Package.Log("installed-player-running");Close();
 }catch(Exception e){Package.Log("installation-needs-attention",e);if(rollback!=null&&installedTarget!=null){try{if(Directory.Exists(installedTarget))Directory.Move(installedTarget,installedTarget+".failed-"+Guid.NewGuid().ToString("N"));Directory.Move(rollback,installedTarget);Package.Log("previous-installation-restored");}catch(Exception restoreFailure){Package.Log("rollback-needs-attention",restoreFailure);}}status.Text=e.Message;next.Text="Try again";next.Enabled=true;progress.Visible=false;}}
 /// <summary>
 /// Works recursively. Undocked controls have position and size multiplied; left-docked ones only
 /// their width, since docking sets the rest, so the 265-pixel side panel becomes 397 at 1.5.
 /// Fill-docked controls are left as they are, but their children are still scaled.
 /// </summary>
 static void Scale(Control parent,float scale){foreach(Control c in parent.Controls){if(c.Dock==DockStyle.None)c.Bounds=new Rectangle((int)(c.Left*scale),(int)(c.Top*scale),(int)(c.Width*scale),(int)(c.Height*scale));else if(c.Dock==DockStyle.Left)c.Width=(int)(c.Width*scale);Scale(c,scale);}}

 internal static void InstallShortcuts(string exe,IEnumerable<string> folders)
 {
  // Mono has no COM and throws NotImplementedException where Windows returns null.
  Type? shellType;try{shellType=Type.GetTypeFromProgID("WScript.Shell");}catch(NotImplementedException){shellType=null;}
  // Without a COM shell no shortcuts are made and no error is raised.
  if(shellType==null) return;
  dynamic shell=Activator.CreateInstance(shellType);
  foreach(string folder in folders){
   string setupShortcut=Path.Combine(folder,"VelmeVel Screen setup.lnk");
   // An old "VelmeVel Screen setup" shortcut is removed only if it points at this same exe.
   // Shortcuts pointing anywhere else are left alone.
   if(File.Exists(setupShortcut)){dynamic old=shell.CreateShortcut(setupShortcut);if(string.Equals((string)old.TargetPath,exe,StringComparison.OrdinalIgnoreCase))File.Delete(setupShortcut);}
   // CreateShortcut opens or creates the file, so an existing Player shortcut is overwritten.
   // Empty arguments start the player without the --background flag the Run entry uses.
   dynamic shortcut=shell.CreateShortcut(Path.Combine(folder,"VelmeVel Player.lnk"));
   shortcut.TargetPath=exe;shortcut.Arguments="";shortcut.WorkingDirectory=Path.GetDirectoryName(exe);shortcut.Description="VelmeVel Player";shortcut.Save();
  }
 }
}
