/*
 * Hosts renderer pages in WebView2 windows, keeps groups of those windows starting content
 * together, and holds off sleep while a presentation runs. PlayerWindow either navigates to an
 * external page in its own browser profile or loads the local renderer from a mapped folder,
 * answers its boot message, and forwards other messages through delegate fields.
 * PlaybackCoordinator takes over each member window's Message delegate and drives a prepare, ready
 * and play cycle, numbered by a sequence counter, from a 50 ms UI timer. PowerProtection re-issues
 * its execution-state request on a dedicated thread and publishes a static flag that
 * PlayerWindow.WndProc reads to cancel screen-save commands.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VelmeVel.Player;

public class PlayerWindow : Form
{
 public readonly WebView2 View=new(){Dock=DockStyle.Fill};
 public readonly Assignment Assignment;
 public readonly string ScreenId,DisplayId;
 /// <summary>
 /// Set true by a successful external navigation or by the renderer's "loaded" message, and cleared
 /// when Send fails.
 /// </summary>
 public bool Loaded;
 /// <summary>
 /// Holds a readable status; the coordinator also writes it, and a failed renderer message leaves
 /// the exception text here.
 /// </summary>
 public string State="loading";
 public double Drift;
 public string CurrentItem="";
 public Action<PlayerWindow,JsonElement>? PlaybackEvent;
 /// <summary>
 /// Receives every renderer message whose type is not handled below; a PlaybackCoordinator
 /// overwrites this field.
 /// </summary>
 public Action<PlayerWindow,JsonElement>? Message;
 public Action<PlayerWindow>? Crashed;
 public Action<PlayerWindow,Rectangle>? PositionChanged;
 /// <summary>
 /// Only Shutdown sets this; without it, a close request hides the window and opens the manager
 /// instead.
 /// </summary>
 public bool ManagedClose;
 /// <summary>
 /// The bounds given at construction; ResizeEnd snaps back to them, and they size the init canvas
 /// and anchor span offsets.
 /// </summary>
 public Rectangle Target;
 public AudioOutput[] AudioOutputs=[];
 public string AudioOutputDeviceId="";
 /// <summary>
 /// A message that Suppress accepts is answered with zero and never reaches the base handler, which
 /// cancels it; all others pass on.
 /// </summary>
 protected override void WndProc(ref System.Windows.Forms.Message m)
 {
  if(PowerProtection.Suppress(m.Msg,m.WParam)){m.Result=IntPtr.Zero;return;}
  base.WndProc(ref m);
 }
 public PlayerWindow(Assignment a,PhysicalScreen screen,string displayId,Rectangle bounds)
 {
  Diagnostics.Log("window-create",$"assignment={a.Id} screen={screen.Id} mode={a.Mode} bounds={bounds}");
  Assignment=a;ScreenId=screen.Id;DisplayId=displayId;Target=bounds;Text=a.Name;
  StartPosition=FormStartPosition.Manual;
  FormBorderStyle=a.Mode=="window"&&a.GroupMode=="single"?FormBorderStyle.Sizable:FormBorderStyle.None;
  // A headless test keeps the requested size but places the window far off-screen at
  // -20000,-20000.
  Bounds=LocalStore.HeadlessTest?new Rectangle(-20000,-20000,bounds.Width,bounds.Height):bounds;TopMost=a.AlwaysOnTop&&!PlayerDialogScope.Active;BackColor=Color.Black;
  ShowInTaskbar=a.Mode=="window";Controls.Add(View);
  KeyPreview=true;
  KeyDown+=(_,e)=>{if(e.Control&&e.Shift&&e.KeyCode==Keys.F12){Hide();Program.OpenManager?.Invoke();}};
  FormClosing+=(_,e)=>{if(!ManagedClose){e.Cancel=true;Hide();Program.OpenManager?.Invoke();}};
  // Windows in a mode other than "window", or not allowed to move, snap back to Target. A movable
  // window must lie wholly inside its screen as detected now; for example, an 800×600 window
  // dragged to x 1500 on a 1920-wide screen ends at 2300 and snaps back. Otherwise PositionChanged
  // reports the new bounds.
  ResizeEnd+=(_,_)=>
  {
   if(a.Mode!="window"||!a.AllowMove)Bounds=Target;
   else
   {
    var current=MonitorCatalog.Detect().FirstOrDefault(s=>s.Id==ScreenId);
    if(current==null||!current.Bounds.Contains(Bounds))Bounds=Target;
    else PositionChanged?.Invoke(this,Bounds);
   }
  };
 }
 /// <summary>
 /// For an external URL this method navigates and returns early, so web messaging stays off and
 /// none of the renderer handlers are attached.
 /// </summary>
 public async Task Initialize(CoreWebView2Environment environment,string shell,JsonElement plan,Dictionary<string,string> assets,long offset)
 {
 var options=environment.CreateCoreWebView2ControllerOptions();
 options.ProfileName=Assignment.ExternalUrl!=""?"cctv-"+Assignment.Id:"signage"; // each CCTV assignment is isolated by its native WebView2 profile
 await View.EnsureCoreWebView2Async(environment,options);
 var web=View.CoreWebView2;
 web.Settings.AreDevToolsEnabled=false;
 web.Settings.AreDefaultContextMenusEnabled=false;
 web.Settings.IsStatusBarEnabled=false;
 web.Settings.AreBrowserAcceleratorKeysEnabled=false;
 // Password autosave is only for external pages, and web messaging only for the local renderer, so
 // an external page cannot post into the handler below.
 web.Settings.IsPasswordAutosaveEnabled=Assignment.ExternalUrl!="";
 web.Settings.IsWebMessageEnabled=Assignment.ExternalUrl=="";
 // Marking the request handled without supplying a window means no popup opens; every permission
 // request is denied.
 web.NewWindowRequested+=(_,e)=>e.Handled=true;
 web.PermissionRequested+=(_,e)=>e.State=CoreWebView2PermissionState.Deny;
 // Recovery is left to whoever subscribes to Crashed; the failure kind is only logged here.
 web.ProcessFailed+=(_,e)=>{Diagnostics.Log("webview-process-failed",e.ProcessFailedKind.ToString());Crashed?.Invoke(this);};
 if(Assignment.ExternalUrl!="")
 {
  // Only absolute http or https targets are allowed; schemes such as file or javascript are
  // cancelled.
  web.NavigationStarting+=(_,e)=>{if(!Uri.TryCreate(e.Uri,UriKind.Absolute,out var u)||!new[]{"https","http"}.Contains(u.Scheme))e.Cancel=true;};
  // Each completed navigation overwrites Loaded and State, so a later failure marks the page
  // unavailable again.
  web.NavigationCompleted+=(_,e)=>{Loaded=e.IsSuccess;State=e.IsSuccess?"playing":"webpage unavailable";};
  web.Navigate(Assignment.ExternalUrl);return;
 }
 web.SetVirtualHostNameToFolderMapping("player.velmevel.local",shell,CoreWebView2HostResourceAccessKind.DenyCors);
 // The ordinal prefix check keeps the renderer on the mapped host; every other target is
 // cancelled.
 web.NavigationStarting+=(_,e)=>{if(!e.Uri.StartsWith("https://player.velmevel.local/",StringComparison.Ordinal))e.Cancel=true;};
 web.WebMessageReceived+=(_,e)=>
 {
  if(!e.Source.StartsWith("https://player.velmevel.local/",StringComparison.Ordinal))return;
  try
  {
   // The root is cloned so the message outlives the disposed document. A message without a "type"
   // property throws, and the catch block logs it.
   using var doc=JsonDocument.Parse(e.WebMessageAsJson);var message=doc.RootElement.Clone();
   // In span mode each member screen is sent relative to Target's origin; for example, Target at x
   // -1920 and a screen at x 0 gives x 1920. Its cx and cy come from the assignment's Canvas
   // entry, or else from that same relative origin. Outside span mode, displays is null.
   if(message.GetProperty("type").GetString()=="boot")
    Send(new{type="init",plan,assets,audioOutput=AudioOutputDeviceId,mode=Assignment.GroupMode,fit=Assignment.Fit,offset,bezel=Assignment.Bezel,canvas=new{w=Target.Width,h=Target.Height},displays=Assignment.GroupMode=="span"?MonitorCatalog.Detect().Where(s=>Assignment.ScreenIds.Contains(s.Id)).Select(s=>new{x=s.X-Target.X,y=s.Y-Target.Y,w=s.Width,h=s.Height,cx=Assignment.Canvas.FirstOrDefault(c=>c.ScreenId==s.Id)?.X??s.X-Target.X,cy=Assignment.Canvas.FirstOrDefault(c=>c.ScreenId==s.Id)?.Y??s.Y-Target.Y}).ToArray():null});
   else if(message.GetProperty("type").GetString()=="audio-outputs")AudioOutputs=Json.Read<AudioOutput[]>(message.GetProperty("outputs").GetRawText());
   else if(message.GetProperty("type").GetString()=="loaded"){Loaded=true;State="ready";}
   else if(message.GetProperty("type").GetString()=="event")PlaybackEvent?.Invoke(this,message.GetProperty("event").Clone());
   else Message?.Invoke(this,message);
  }catch(Exception ex){Diagnostics.Log("renderer-message-failed","",ex);State=ex.Message;}
 };
 // Every handler is attached before this navigation, so the page's first boot message has a
 // listener.
 web.Navigate("https://player.velmevel.local/renderer.html");
 }
 /// <summary>
 /// Sending is skipped once the window is disposed or before the browser exists. A posting failure
 /// clears Loaded and raises Crashed.
 /// </summary>
 public void Send(object message)
 {try{if(!IsDisposed&&View.CoreWebView2!=null)View.CoreWebView2.PostWebMessageAsJson(Json.Write(message));}catch(Exception ex){Diagnostics.Log("renderer-send-failed","",ex);Loaded=false;Crashed?.Invoke(this);}}
 public void Shutdown(){ManagedClose=true;Close();Dispose();}
}

/// <summary>
/// Stopwatch milliseconds serve as the shared timeline. Prepare asks every window to load the
/// current sequence, and each answers "ready" with a duration. Once all have answered, Tick starts
/// them together 300 ms ahead and sets the deadline by the longest duration. The next generation is
/// prepared 1200 ms before that deadline and starts when it arrives. The timer ticks on the UI
/// thread, as do the window callbacks.
/// </summary>
public sealed class PlaybackCoordinator:IDisposable
{
 private readonly List<PlayerWindow> windows;
 private readonly Stopwatch clock=Stopwatch.StartNew();
 private readonly System.Windows.Forms.Timer timer=new(){Interval=50};
 /// <summary>
 /// Durations for the current sequence only, clamped to 2000–3605000 ms.
 /// </summary>
 private readonly Dictionary<PlayerWindow,double> ready=[];
 /// <summary>
 /// While waiting is true, nothing is playing, so a fully ready generation starts at once rather
 /// than at the deadline; preloading marks an open prepare round.
 /// </summary>
 private int sequence;long started,deadline,loadingSince,lastClock;bool waiting=true,preloading,paused;long pausedAt;
 public string Status="preparing";
 /// <summary>
 /// The windows' Message delegates are replaced, the timer starts, and sequence 0 is prepared
 /// immediately.
 /// </summary>
 public PlaybackCoordinator(IEnumerable<PlayerWindow> members)
 {
  windows=[.. members];
  foreach(var w in windows)
  {
   w.Message=Handle;
  }
  timer.Tick+=(_,_)=>Tick();timer.Start();Prepare();
 }
 private void Prepare()
 {
  // Resetting loadingSince restarts the 20 s load timeout that Tick checks.
  ready.Clear();loadingSince=clock.ElapsedMilliseconds;
  foreach(var w in windows)w.Send(new{type="prepare",sequence});
  preloading=true;
 }
 private void Handle(PlayerWindow window,JsonElement message)
 {
  var type=message.GetProperty("type").GetString();
  if(type=="ready")
  {
   // Late readiness from an old content generation must never reopen the
   // deadline that now belongs to the ongoing playback.
   if(message.GetProperty("sequence").GetInt32()!=sequence)return;
   // For example, a reported 500 ms becomes 2000 and 4000000 becomes 3605000.
   ready[window]=Math.Clamp(message.GetProperty("duration").GetDouble(),2000,3605000);window.State="ready";
  }
  else if(type=="playing"){window.State="playing";window.CurrentItem=message.TryGetProperty("item",out var item)?item.GetString()??"":"";}
  else if(type=="drift")window.Drift=message.GetProperty("driftMs").GetDouble();
  else if(type=="error"){window.State=message.GetProperty("message").GetString()??"Render failed";Status=window.State;}
  else if(type=="expired")
  {
   // Pulling the deadline to now triggers the early prepare, and the prepared generation starts on
   // the first tick after every window is ready.
   deadline=clock.ElapsedMilliseconds;
  }
 }
 public void Control(string action)
 {
  if(action is "pause" or "stop")
  {
   // Only the first pause records pausedAt, so a stop that follows a pause keeps the earlier time.
   if(!paused)pausedAt=clock.ElapsedMilliseconds;paused=true;
   foreach(var window in windows){window.State=action=="stop"?"stopped":"paused";window.Send(new{type="control",action});}
  }
  else if(action is "resume" or "play")
  {
   // The paused span shifts every timestamp, so Tick sees no time passing; paused at 10000 and
   // resumed at 13000, a deadline of 40000 becomes 43000.
   if(paused){var offset=clock.ElapsedMilliseconds-pausedAt;started+=offset;deadline+=offset;loadingSince+=offset;}
   paused=false;
   foreach(var window in windows){window.State="playing";window.Send(new{type="control",action});}
  }
  else if(action is "next" or "previous" or "reload")
  {
   paused=false;
   foreach(var window in windows)window.Send(new{type="control",action});
   // Raising the sequence discards late readiness from the old generation, and waiting lets the
   // new one start as soon as every window reports.
   waiting=true;sequence++;Prepare();
  }
 }
 private void Tick()
 {
  if(paused)return;
  var elapsed=clock.ElapsedMilliseconds;
  if(preloading&&ready.Count==windows.Count&&(waiting||elapsed>=deadline))
  {
   // Example: at 5000 with durations 10000 and 12000, started is 5300 and the deadline 17300, so
   // the next prepare begins at 16100.
   started=elapsed+300;deadline=started+(long)ready.Values.Max();
   foreach(var window in windows)window.Send(new{type="play",sequence,started,serverNow=elapsed});
   waiting=false;preloading=false;Status="playing";
  }
  if(!waiting&&!preloading&&elapsed>=deadline-1200)
  {sequence++;Prepare();}
  // A round that stays open for more than 20 s is abandoned and restarted under a new sequence.
  if(preloading&&elapsed-loadingSince>20000)
  {
   foreach(var window in windows)window.Send(new{type="hold",message="Content is taking longer to load. Retrying together…"});
   Status="recovering";
   // Any renderer that completed belongs to the abandoned generation.
   // Cross-monitor sync needs every boundary from the new generation.
   waiting=true;sequence++;Prepare();
  }
  // Clock updates go out once a second while something is playing, and both values are clamped at
  // zero.
  if(elapsed-lastClock>=1000&&!waiting)
  {
   lastClock=elapsed;
   foreach(var window in windows)window.Send(new{type="clock",serverElapsed=Math.Max(0,elapsed-started),serverRemaining=Math.Max(0,deadline-elapsed)});
  }
 }
 /// <summary>
 /// Clearing Message stops the windows from calling into this disposed coordinator.
 /// </summary>
 public void Dispose(){timer.Stop();timer.Dispose();foreach(var w in windows)w.Message=null;}
}

/// <summary>
/// Update sets the wanted flag and wakes the owner thread. That thread writes Active, Error,
/// Status, Warning and the static ScreensaverBlocked, which other threads read. Dispose makes the
/// thread leave its loop, and its finally block issues the continuous flag alone before Dispose
/// returns.
/// </summary>
public sealed class PowerProtection:IDisposable
{
 // Windows ties SetThreadExecutionState to the calling thread, so every
 // call below deliberately belongs to this one persistent owner thread.
 [DllImport("kernel32.dll",SetLastError=true)]private static extern uint SetThreadExecutionState(uint flags);
 [DllImport("user32.dll",SetLastError=true)]private static extern bool SystemParametersInfo(uint action,uint parameter,out bool value,uint flags);
 // While protection is active, player windows suppress the system WM_SYSCOMMAND
 // screen-save request. Secure screen savers are reported below instead of bypassed.
 private readonly AutoResetEvent changed=new(false);
 private readonly Thread owner;
 /// <summary>
 /// Injectable so tests can record or fail calls; the default is the native function.
 /// </summary>
 private readonly Func<uint,uint> request;
 private volatile bool wanted;
 private volatile bool closing;
 public volatile bool Active;
 public string Status="Protection Inactive";
 public string Warning="";
 public int Error;
 /// <summary>
 /// Static, so it reflects the last instance that wrote it; WndProc reads it through Suppress.
 /// </summary>
 public static bool ScreensaverBlocked;
 public PowerProtection(Func<uint,uint>? request=null)
 {
  this.request=request??SetThreadExecutionState;
  owner=new Thread(Run){IsBackground=true,Name="VelmeVel power protection"};
  owner.Start();
 }
 /// <summary>
 /// Protection is wanted only when both the setting and a presentation are active.
 /// </summary>
 public void Update(bool enabled,bool presentationActive)
 {wanted=enabled&&presentationActive;changed.Set();}
 private void Run()
 {
  try
  {
   const uint Continuous=0x80000000,Display=0x00000002,System=0x00000001;
   while(!closing)
   {
    // Display is part of the request; Windows releases it when this thread
    // closes, so no UI-thread state can be stranded.
    var flags=wanted?Continuous|Display|System:Continuous;
    var result=request(flags);Active=wanted&&result!=0;ScreensaverBlocked=Active;
    Error=result==0?Marshal.GetLastWin32Error():0;
    Status=wanted&&!Active?"Unable to Prevent Sleep – Check Windows Settings":Active?"Protection Active":"Protection Inactive";
    // Windows can still use a device-scoped secure screen saver/lock policy.
    // Never mislabel this as prevented sleep, and do not attempt to defeat an
    // explicit security policy.
    if(Active&&SystemParametersInfo(0x0076,0,out var secure,0)&&secure)Warning="Windows has a secure screen saver. Security policy may still lock the screen; ask your administrator to check the signage PC policy.";
    else if(Active&&SystemParametersInfo(0x0010,0,out var active,0)&&active)Warning="Screen saver suppression requires a player window in the foreground. If another application takes focus, check the screen saver policy with your administrator. Security locks remain controlled by Windows.";
    else Warning="Security locks and user-initiated sleep remain controlled by Windows.";
    // The thread wakes on Update or Dispose, or else after 15 s, and re-issues the request.
    // Because the event auto-resets, several Updates before a wait collapse into one pass that
    // reads the latest wanted value.
    changed.WaitOne(15000);
   }
  }
  finally{request(0x80000000);Active=false;ScreensaverBlocked=false;Status="Protection Inactive";}
 }
 // WM_SYSCOMMAND: SC_SCREENSAVE=0xF140. Only that command with the low bit clear
 // is cancelled; other system commands pass through unchanged.
 public static bool Suppress(int message,IntPtr parameter)=>ScreensaverBlocked&&message==0x0112&&(parameter.ToInt64()&0xFFF0)==0xF140&&(parameter.ToInt64()&1)==0;
 /// <summary>
 /// Join waits for the finally block's release before the event is disposed.
 /// </summary>
 public void Dispose(){closing=true;changed.Set();owner.Join();changed.Dispose();}
}

/// <summary>
/// Three instances are checked in turn: one with a recording request, one whose request always
/// fails, and one with the native call. The outcome is written to a text file, and the method
/// returns 0 or 1.
/// </summary>
public static class PowerTests
{
 public static int Run()
 {
  try
  {
   var calls=new ConcurrentQueue<(int Thread,uint Flags)>();
   using(var pp=new PowerProtection(flags=>{calls.Enqueue((Environment.CurrentManagedThreadId,flags));return 1;}))
   {
    pp.Update(true,true);
    if(!SpinWait.SpinUntil(()=>pp.Active,2000))throw new Exception("Power request did not activate");
    // 0xF141 has the low bit set and 0xF170 is another command, so neither may be suppressed.
    if(!PowerProtection.Suppress(0x0112,new IntPtr(0xF140))||PowerProtection.Suppress(0x0112,new IntPtr(0xF141))||PowerProtection.Suppress(0x0112,new IntPtr(0xF170)))throw new Exception("Screen saver security or manual power handling failed");
    pp.Update(true,false);
    if(!SpinWait.SpinUntil(()=>!pp.Active,2000))throw new Exception("Power request did not release");
    pp.Update(false,true);Thread.Sleep(50);
    if(pp.Active)throw new Exception("Disabled setting ignored");
   }
   // Every recorded call must come from a single thread, and the last one must be the bare
   // continuous release from the finally block.
   if(calls.Select(c=>c.Thread).Distinct().Count()!=1||calls.Last().Flags!=0x80000000)throw new Exception("Power owner thread/lifetime incorrect");
   using(var pp=new PowerProtection(_=>0))
   {pp.Update(true,true);Thread.Sleep(100);if(pp.Active||!pp.Status.StartsWith("Unable"))throw new Exception("Power API failure not surfaced");}
   using(var real=new PowerProtection())
   {
    real.Update(true,true);
    if(!SpinWait.SpinUntil(()=>real.Active,2000))throw new Exception("Windows rejected the actual power request");
    real.Update(false,false);
    if(!SpinWait.SpinUntil(()=>!real.Active,2000))throw new Exception("Actual power request not released");
   }
   File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"power-test-result.txt"),"PASS persistent owner thread, active/stop/disabled lifecycle, failure status, secure-screen-saver and user power exclusions, native Windows request and release. Timeout/reboot/multiple-monitor acceptance still required.");
   return 0;
  }catch(Exception ex){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"power-test-result.txt"),ex.ToString());return 1;}
 }
}
