using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace VelmeVel.Installer;

static class Package
{
    /// <summary>
    /// Paths are relative to the install folder. A release missing any of these fails
    /// ValidateFolder.
    /// </summary>
    public static readonly string[] Required = ["VelmeVelPlayer.exe","VelmeVelPlayer.exe.config","libvelmevelwin32.so","System.Text.Json.dll","System.Text.Encodings.Web.dll","System.Memory.dll","System.Buffers.dll","System.Numerics.Vectors.dll","System.Runtime.CompilerServices.Unsafe.dll","System.Threading.Tasks.Extensions.dll","System.ValueTuple.dll","Microsoft.Bcl.AsyncInterfaces.dll","Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","shell/renderer.html","shell/windows-setup.html","shell/windows-setup.js","player-settings.json","uninstall.ps1","MicrosoftEdgeWebview2Setup.exe"];
    public static void Log(string stage,Exception? error=null)
    {
        // Logging must never abort setup, so any failure to write the log is swallowed. Only the
        // exception type and HRESULT are recorded, not its message.
        try{var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VelmeVel","Player","logs");Directory.CreateDirectory(dir);File.AppendAllText(Path.Combine(dir,"installer.log"),DateTimeOffset.UtcNow.ToString("O")+" 0.2.14 "+stage+(error is null?"":" "+error.GetType().Name+" HRESULT="+error.HResult.ToString("X8"))+Environment.NewLine);}catch{}
    }
    public static void ValidateFolder(string folder){foreach(var r in Required)if(!File.Exists(Path.Combine(folder,r)))throw new IOException("The package is incomplete: "+r);}
    static async Task MoveFolder(string source,string destination)
    {
        // Retries only access-denied (5) and sharing-violation (32) errors, up to 20 extra
        // attempts 250 ms apart, about five seconds in all. Any other error, or the 21st failure,
        // propagates.
        for(var attempt=0;;attempt++)
        {
            try{Directory.Move(source,destination);return;}
            catch(IOException e) when(attempt<20&&((e.HResult&0xffff)==5||(e.HResult&0xffff)==32))
            {
                // Security products and Windows Search commonly hold new DLLs
                // briefly. Waiting is transactional; mixing a half-moved tree with
                // the working release would create exactly the partial update we
                // are trying to prevent.
                await Task.Delay(250);
            }
        }
    }
    public static async Task<int> Run(string exe,string arguments,int seconds=90)
    {
        var info=new System.Diagnostics.ProcessStartInfo(exe,arguments){UseShellExecute=false,CreateNoWindow=true,WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden,WorkingDirectory=Path.GetDirectoryName(exe)!};
        using var process=System.Diagnostics.Process.Start(info)??throw new IOException("The Player could not start");
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        try{await process.WaitForExitAsync(timeout.Token);}
        catch(OperationCanceledException){process.Kill(true);throw new IOException("The packaged Player did not finish its launch check");}
        return process.ExitCode;
    }
    public static async Task<string?> Install(string target,Action<int>? progress=null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temp=target+".setup-"+Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(temp);
        using(var zip=Assembly.GetExecutingAssembly().GetManifestResourceStream("player.zip")??throw new IOException("Missing package"))
        using(var archive=new System.IO.Compression.ZipArchive(zip))
        {
            var completed=0;
            foreach(var entry in archive.Entries)
            {
                var path=Path.GetFullPath(Path.Combine(temp,entry.FullName));
                // Resolve the entry against the staging folder and reject anything that lands
                // outside it, such as an entry name using "..". The trailing separator stops a
                // sibling like "X.setup-abcX" from passing as a prefix match.
                if(!path.StartsWith(temp+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Invalid package entry");
                // Directory entries have an empty Name and only count toward progress; their
                // folders are created when a file beneath them is written.
                if(entry.Name!="")
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    using var source=entry.Open();using var destination=File.Create(path);await source.CopyToAsync(destination);
                }
                // Progress is entries done times 100 over the total, so 3 of 12 entries reports
                // 25, and the last entry reports 100.
                if(progress is not null)progress(++completed*100/archive.Entries.Count);
            }
        }
        ValidateFolder(temp);
        // Prove the staged binaries can start before any user file or previous
        // installation is disturbed.
        var selfTest=await Run(Path.Combine(temp,"VelmeVelPlayer.exe"),"--self-test");
        if(selfTest!=0)throw new IOException("The packaged Player cannot run on this Windows installation. Existing installation retained. Run the diagnostic tool.");
        string? recovery=null;
        if(Directory.Exists(target))
        {
            // The timestamp plus a GUID keeps repeated upgrades within the same second from
            // colliding on the recovery folder name.
            recovery=target+".previous-"+DateTime.UtcNow.ToString("yyyyMMddHHmmss")+"-"+Guid.NewGuid().ToString("N");
            await MoveFolder(target,recovery);
        }
        try
        {
            await MoveFolder(temp,target);
        }
        catch(Exception install)
        {
            // The new release has not been proved on this path. Restore the
            // complete previous tree when possible, then preserve the precise
            // first failure; a second aggregate exception would hide the cause.
            if(recovery is not null&&!Directory.Exists(target))
                await MoveFolder(recovery,target);
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace; the throw
            // below it is never reached.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(install).Throw();
            throw;
        }
        // Null means there was no previous release; otherwise this is the folder holding it, left
        // on disk for rollback.
        return recovery;
    }
    public static async Task LifecycleTest(string root,string? previousRelease=null)
    {
        root=Path.GetFullPath(root);
        // The test refuses any path outside the temp folder and any folder that already exists,
        // because it moves, overwrites and reinstalls under this root.
        if(!root.StartsWith(Path.GetFullPath(Path.GetTempPath()),StringComparison.OrdinalIgnoreCase)||Directory.Exists(root))throw new IOException("Lifecycle test requires a new temporary directory");
        Directory.CreateDirectory(root);
        var target=Path.Combine(root,"Player");
        var checks=new List<string>();
        await Install(target);
        checks.Add("PASS fresh extraction and native executable preflight");
        ValidateFolder(target);
        // Hide one required runtime file to prove validation rejects the gap, then put it back
        // before the next step needs it.
        var removed=Path.Combine(target,"System.Text.Json.dll");File.Move(removed,removed+".held");
        var rejected=false;try{ValidateFolder(target);}catch(IOException){rejected=true;}
        File.Move(removed+".held",removed);if(!rejected)throw new Exception("Missing dependency accepted");
        checks.Add("PASS missing runtime dependency rejected");
        if(await Run(Path.Combine(target,"VelmeVelPlayer.exe"),"--reliability-test")!=0)throw new Exception("Reliability tests failed");
        checks.Add("PASS configuration/cache/monitor/redaction regression checks");
        var data=Path.Combine(root,"UserData");Directory.CreateDirectory(data);File.WriteAllText(Path.Combine(data,"preserved.txt"),"retain me");
        // A clean install has no previous release. Exercise the upgrade path by
        // staging an actual 0.2.13 package, excluding every test payload so the
        // next extraction contains exactly the production setup/runtime set.
        if(previousRelease!=null)
        {
            previousRelease=Path.GetFullPath(previousRelease);ValidateFolder(previousRelease);
            var previousVersion=System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(previousRelease,"VelmeVelPlayer.exe")).FileVersion;
            if(previousVersion==null||!previousVersion.StartsWith("0.2.13"))throw new IOException("Expected previous 0.2.13 release");
            // Keep the fresh install aside so the following Install call sees the older tree as
            // the release to replace.
            await MoveFolder(target,Path.Combine(root,"fresh-install"));Directory.CreateDirectory(target);
            foreach(var source in Directory.GetFiles(previousRelease,"*",SearchOption.AllDirectories))
            {
                var relative=Path.GetRelativePath(previousRelease,source);
                // The filter is a substring match, so any path containing "test" in any casing is
                // skipped, including directory names.
                if(relative.Contains("test",StringComparison.OrdinalIgnoreCase)||relative.Contains("recovery-state"))continue;
                var destination=Path.Combine(target,relative);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);File.Copy(source,destination);
            }
            checks.Add("PASS previous 0.2.13 binaries staged for upgrade");
        }
        var recovery=await Install(target);
        // User data sits outside the install folder, so it must survive the swap untouched.
        if(recovery==null||!File.Exists(Path.Combine(recovery,"VelmeVelPlayer.exe"))||!File.Exists(Path.Combine(data,"preserved.txt")))throw new Exception("Upgrade preservation failed");
        checks.Add("PASS upgrade retains previous binaries and separate user data");
        var powerShell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell\\v1.0\\powershell.exe");
        if(await Run(powerShell,"-NoProfile -ExecutionPolicy Bypass -File \""+Path.Combine(target,"uninstall.ps1")+"\" -VerifyOnly")!=0)throw new Exception("Uninstall checks failed");
        checks.Add("PASS actual packaged uninstaller keep/remove settings checks");
        // Stands in for uninstall by moving the binaries out, so the next Install runs as a fresh
        // install with no recovery folder.
        await MoveFolder(target,Path.Combine(root,"uninstalled-binaries"));
        await Install(target);
        checks.Add("PASS reinstall after removal");
        if(await Run(Path.Combine(target,"VelmeVelPlayer.exe"),"--package-launch-test \""+Path.Combine(root,"LaunchData")+"\"",120)!=0)throw new Exception("Packaged setup launch failed");
        checks.Add("PASS actual packaged setup UI and browser bridge launch");
        var shortcuts=Path.Combine(root,"Shortcuts");Directory.CreateDirectory(shortcuts);
        var exe=Path.Combine(target,"VelmeVelPlayer.exe");
        var shellType=Type.GetTypeFromProgID("WScript.Shell");dynamic shell=Activator.CreateInstance(shellType!)!;
        var link=shell.CreateShortcut(Path.Combine(shortcuts,"VelmeVel Screen setup.lnk"));
        link.TargetPath=exe;link.Arguments="--setup";link.Save();
        // Called twice to show that repeated installs do not duplicate shortcuts and that the
        // older "--setup" shortcut is replaced.
        InstallForm.InstallShortcuts(exe,new[]{shortcuts});
        InstallForm.InstallShortcuts(exe,new[]{shortcuts});
        var links=Directory.GetFiles(shortcuts,"*.lnk");
        if(links.Length!=1||Path.GetFileName(links[0])!="VelmeVel Player.lnk")throw new Exception("Shortcut upgrade did not leave only Player");
        var repaired=shell.CreateShortcut(links[0]);
        // The remaining shortcut must open the player directly, with no arguments.
        if(string.Equals((string)repaired.TargetPath,exe,StringComparison.Ordinal)&&string.Equals((string)repaired.Arguments,"",StringComparison.Ordinal))
        {
            checks.Add("PASS upgrade removes obsolete setup shortcut and repeated install leaves one direct Player shortcut");
            File.WriteAllLines(Path.Combine(root,"lifecycle-result.txt"),checks);
            return;
        }
        throw new Exception("Player shortcut opens setup");
    }
}
