/*
 * Stand-in for Microsoft.Web.WebView2.WinForms.WebView2, which hosts the Windows-only runtime.
 * The control paints the frames Chromium renders for its page (a DevTools screencast at the
 * control's size) and passes mouse clicks, the wheel and typed keys to the page.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    Image? frame;
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;
    public WebView2()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        BackColor = Color.White;
    }
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null, CoreWebView2ControllerOptions? controllerOptions = null)
    {
        // A second call returns here whatever environment it is given, whereas the WinForms
        // control throws ArgumentException when a different environment is passed after
        // initialisation.
        if (CoreWebView2 != null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        var view = await environment.CreateView(controllerOptions?.ProfileName ?? "", Width, Height);
        view.Frame += bytes =>
        {
            if (!IsHandleCreated || IsDisposed) return;
            // A copy in memory: libgdiplus left the decoded JPEG itself undrawn at the origin.
            using var decoded = Image.FromStream(new MemoryStream(bytes)); Image image = new Bitmap(decoded);
            BeginInvoke(new Action(() => { var old = frame; frame = image; old?.Dispose(); Invalidate(); }));
        };
        if (IsDisposed) view.Close(); else CoreWebView2 = view;
    }
    protected override void OnResize(EventArgs e) { base.OnResize(e); if (CoreWebView2 != null) _ = CoreWebView2.Resize(Width, Height); }
    protected override void OnPaint(PaintEventArgs e) { if (frame is null) base.OnPaint(e); else e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height); }

    static string Button(MouseButtons button) => button == MouseButtons.Right ? "right" : button == MouseButtons.Middle ? "middle" : "left";
    void Mouse(string type, MouseEventArgs e, int clicks = 0) =>
        CoreWebView2?.Input("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button = type == "mouseMoved" ? "none" : Button(e.Button), clickCount = clicks });
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); Mouse("mousePressed", e, 1); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { Mouse("mouseReleased", e, 1); base.OnMouseUp(e); }
    protected override void OnMouseMove(MouseEventArgs e) { Mouse("mouseMoved", e); base.OnMouseMove(e); }
    protected override void OnMouseWheel(MouseEventArgs e) { CoreWebView2?.Input("Input.dispatchMouseEvent", new { type = "mouseWheel", x = e.X, y = e.Y, deltaX = 0, deltaY = -e.Delta }); base.OnMouseWheel(e); }

    /// <summary>
    /// Only these keys reach the page as key-down and key-up events; any other key reaches it only
    /// as the characters OnKeyPress sends, whereas the WinForms control passes every key to its
    /// page.
    /// </summary>
    static readonly Dictionary<Keys, string> named = new()
    {
        [Keys.Back] = "Backspace", [Keys.Tab] = "Tab", [Keys.Enter] = "Enter", [Keys.Escape] = "Escape", [Keys.Delete] = "Delete", [Keys.Home] = "Home", [Keys.End] = "End",
        [Keys.Left] = "ArrowLeft", [Keys.Right] = "ArrowRight", [Keys.Up] = "ArrowUp", [Keys.Down] = "ArrowDown", [Keys.PageUp] = "PageUp", [Keys.PageDown] = "PageDown",
    };
    protected override bool IsInputKey(Keys keyData) => named.ContainsKey(keyData & Keys.KeyCode) || base.IsInputKey(keyData);
    void Key(string type, KeyEventArgs e)
    {
        if (named.TryGetValue(e.KeyCode, out var key)) CoreWebView2?.Input("Input.dispatchKeyEvent", new { type, key, code = key, windowsVirtualKeyCode = (int)e.KeyCode, text = type == "rawKeyDown" && e.KeyCode == Keys.Enter ? "\r" : "" });
    }
    protected override void OnKeyDown(KeyEventArgs e) { Key("rawKeyDown", e); base.OnKeyDown(e); }
    protected override void OnKeyUp(KeyEventArgs e) { Key("keyUp", e); base.OnKeyUp(e); }
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        if (!char.IsControl(e.KeyChar)) CoreWebView2?.Input("Input.dispatchKeyEvent", new { type = "char", text = e.KeyChar.ToString() });
        base.OnKeyPress(e);
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) { CoreWebView2?.Close(); frame?.Dispose(); frame = null; }
        base.Dispose(disposing);
    }
}
