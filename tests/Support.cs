using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using VelmeVel.Player;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelmeVel.Tests;

/// <summary>A fresh store root under the temp folder for each test that touches LocalStore.</summary>
public abstract class StoreTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "VelmeVel-reliability-" + Guid.NewGuid().ToString("N"));
    protected StoreTest() { Directory.CreateDirectory(Root); LocalStore.TestRoot = Root; }
    public void Dispose() { LocalStore.TestRoot = null; try { Directory.Delete(Root, true); } catch { } }
}

/// <summary>
/// The one thread on which tests run WinForms message loops: Mono's WindowsFormsSynchronizationContext posts every
/// continuation to the thread that created the process's first control, so a loop on another thread never resumes.
/// </summary>
public static class UiThread
{
    static readonly BlockingCollection<Action> work = new();
    static readonly Thread thread = new(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
    static UiThread() { thread.SetApartmentState(ApartmentState.STA); thread.Start(); }
    public static void Run(Action action)
    {
        if (Thread.CurrentThread == thread) { action(); return; }
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        work.Add(() => { try { action(); } catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); } });
        done.Wait();
        failure?.Throw();
    }
}
