/*
 * The start. No flag (or the old shortcut's --setup) opens the manager; --background is the
 * sign-in start. One player runs per user: the per-user mutex is what the installer looks for, and
 * its update-stop event stops this player. The other flags run the self-tests, their exit code
 * being the result.
 */
using System.Reflection;

namespace VelmeVel.Player;

public static class Program
{
    public static Action? OpenManager;
    [STAThread]
    internal static int Main(string[] args)
    {
        var flag = args.FirstOrDefault() ?? "";
        switch (flag)
        {
            case "--self-test": return SelfTest();
            case "--reliability-test": return NativeReliabilityTest.Run();
            case "--package-launch-test": LocalStore.TestRoot = Path.GetFullPath(args[1]); return WizardTest.Run();
            case "--wizard-test": return WizardTest.Run();
            case "--power-test": return PowerTests.Run();
            case "--dialog-test": return PlayerDialogTests.Run();
            case "--renderer-test": return RendererTest.Run();
            case "--video-test": return RendererTest.Run(true);
            case "--clock-regression": return SportsClockRegression.Run();
            case "--sports-renderer-test": return SportsRendererTest.Run();
            case "--outage-test": return SportsOutageTest.Run();
            case "--recovery-test": return SportsRecoveryTest.Run();
            case "--storage-writer": return StorageWriter.Run(args[1]);
        }
        using var running = new Mutex(true, "Local\\VelmeVelPlayer-" + Environment.UserName, out var first);
        if (!first) return 0;
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        using var form = new ManagerForm(flag == "--background");
        OpenManager = form.OpenSetup;
        using var updateStop = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\VelmeVelPlayer-UpdateStop-" + Environment.UserName);
        ThreadPool.RegisterWaitForSingleObject(updateStop, (_, _) => form.BeginInvoke(form.StopForUpdate), null, -1, true);
        Application.Run(form);
        return 0;
    }
    static int SelfTest()
    {
        try
        {
            foreach (var name in typeof(Program).Assembly.GetReferencedAssemblies()) Assembly.Load(name);
            return new[] { "renderer.html", "windows-setup.html", "windows-setup.js" }.All(f => File.Exists(Path.Combine(AppContext.BaseDirectory, "shell", f))) ? 0 : 1;
        }
        catch { return 1; }
    }
}
