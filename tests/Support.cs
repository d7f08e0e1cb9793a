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
