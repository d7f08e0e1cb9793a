/*
 * Stand-in for Microsoft.Web.WebView2.Core, which needs Windows and the Edge WebView2 Runtime.
 * Only the members the player calls. Each environment runs one headless Debian Chromium with its
 * data in the folder given and talks to it over the DevTools protocol (one WebSocket); each
 * CoreWebView2 is a page target, in its own browser context when a ProfileName is given. Mapped
 * virtual hosts are served from their folders through Fetch interception, the page's
 * window.chrome.webview is a Runtime binding, and events reach the host on the thread that
 * created the view.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException(string message) : Exception(message);
public enum CoreWebView2PermissionState { Default, Allow, Deny }
public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
public enum CoreWebView2ProcessKind { Browser, Renderer, Utility, SandboxHelper, Gpu, PpapiPlugin, PpapiBroker }
public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited, UtilityProcessExited, SandboxHelperProcessExited, GpuProcessExited, PpapiPluginProcessExited, PpapiBrokerProcessExited, UnknownProcessExited }

public class CoreWebView2ControllerOptions { public string ProfileName { get; set; } = ""; }
public class CoreWebView2ProcessInfo(int processId, CoreWebView2ProcessKind kind) { public int ProcessId { get; } = processId; public CoreWebView2ProcessKind Kind { get; } = kind; }
public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsWebMessageEnabled { get; set; } = true;
}
public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs { public string Uri { get; } = uri; public bool Cancel { get; set; } }
public class CoreWebView2NavigationCompletedEventArgs(bool success) : EventArgs { public bool IsSuccess { get; } = success; }
public class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs { public string Source { get; } = source; public string WebMessageAsJson { get; } = json; }
public class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs { public string Uri { get; } = uri; public bool Handled { get; set; } }
public class CoreWebView2PermissionRequestedEventArgs(string uri) : EventArgs { public string Uri { get; } = uri; public CoreWebView2PermissionState State { get; set; } }
public class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = kind; }

/// <summary>One DevTools WebSocket: commands answered by id, events handed on with their session.</summary>
sealed class DevTools
{
    readonly ClientWebSocket socket = new();
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    readonly object gate = new();
    Task sending = Task.CompletedTask;
    int next;
    public event Action<string?, string, JsonElement>? Event;
    public event Action? Closed;
    public async Task Connect(string url) { await socket.ConnectAsync(new Uri(url), CancellationToken.None); _ = Task.Run(Read); }
    public Task<JsonElement> Send(string method, object? parameters = null, string? session = null)
    {
        var id = Interlocked.Increment(ref next);
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = answer;
        var message = new Dictionary<string, object> { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new { } };
        if (session != null) message["sessionId"] = session;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        lock (gate) sending = sending.ContinueWith(_ => socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap()
            .ContinueWith(t => { if (t.IsFaulted && pending.TryRemove(id, out var a)) a.TrySetException(t.Exception!.InnerException!); });
        return answer.Task;
    }
    async Task Read()
    {
        var buffer = new byte[1 << 16];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do { result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None); message.Write(buffer, 0, result.Count); } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close) break;
                var root = JsonDocument.Parse(message.ToArray()).RootElement;
                if (root.TryGetProperty("id", out var id))
                {
                    if (!pending.TryRemove(id.GetInt32(), out var answer)) continue;
                    if (root.TryGetProperty("error", out var error)) answer.TrySetException(new InvalidOperationException(error.GetProperty("message").GetString()));
                    else answer.TrySetResult(root.GetProperty("result"));
                }
                else Event?.Invoke(root.TryGetProperty("sessionId", out var s) ? s.GetString() : null, root.GetProperty("method").GetString()!, root.TryGetProperty("params", out var p) ? p : default);
            }
        }
        catch { }
        foreach (var answer in pending.Values) answer.TrySetException(new InvalidOperationException("The browser closed"));
        Closed?.Invoke();
    }
}

public class CoreWebView2Environment
{
    static readonly Dictionary<string, CoreWebView2Environment> running = new(StringComparer.Ordinal);
    internal readonly DevTools Tools = new();
    internal readonly ConcurrentDictionary<string, CoreWebView2> Views = new();
    readonly Dictionary<string, Task<JsonElement>> contexts = new();
    readonly Process browser;
    readonly string folder;
    public string BrowserVersionString { get; }
    CoreWebView2Environment(Process browser, string folder, string version) { this.browser = browser; this.folder = folder; BrowserVersionString = version; }

    static string? Chromium() => (System.Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').SelectMany(d => new[] { Path.Combine(d, "chromium"), Path.Combine(d, "chromium-browser") }).FirstOrDefault(File.Exists);
    public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null)
    {
        var exe = Chromium() ?? throw new WebView2RuntimeNotFoundException("Couldn't find a compatible display engine (Chromium) installation.");
        using var version = Process.Start(new ProcessStartInfo(exe, "--version") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var text = version.StandardOutput.ReadToEnd(); version.WaitForExit();
        return text.Split(' ').FirstOrDefault(w => w.Count(c => c == '.') == 3) ?? text.Trim();
    }
    public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, object? options = null)
    {
        var version = GetAvailableBrowserVersionString();
        var folder = Path.GetFullPath(userDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2-" + Process.GetCurrentProcess().Id));
        lock (running) if (running.TryGetValue(folder, out var open) && !open.browser.HasExited) return open;
        Directory.CreateDirectory(folder);
        // A browser left by a host that was killed still holds the folder: end it, as its host is gone.
        foreach (var (id, _) in UsingFolder(folder))
            try { using var old = Process.GetProcessById(id); old.Kill(); old.WaitForExit(5000); } catch { }
        var portFile = Path.Combine(folder, "DevToolsActivePort");
        File.Delete(portFile);
        var browser = Process.Start(new ProcessStartInfo(Chromium()!, string.Join(" ", "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
            "--disable-component-update", "--disable-sync", "--disable-background-timer-throttling", "--disable-renderer-backgrounding", "--disable-backgrounding-occluded-windows",
            "--autoplay-policy=no-user-gesture-required", "--log-level=3", "--remote-debugging-port=0", "--remote-allow-origins=*", $"\"--user-data-dir={folder}\"", "about:blank"))
        { UseShellExecute = false })!; // its output is the host's: reading it would hold two pool threads per browser
        // The browser ends with its host: the process, or the AppDomain that a test runner unloads.
        EventHandler stop = (_, _) => { try { browser.Kill(); } catch { } };
        AppDomain.CurrentDomain.ProcessExit += stop; AppDomain.CurrentDomain.DomainUnload += stop;
        var end = DateTime.UtcNow.AddSeconds(30);
        string[] lines = [];
        while ((lines = File.Exists(portFile) ? File.ReadAllLines(portFile) : []).Length < 2)
        {
            if (browser.HasExited || DateTime.UtcNow > end) throw new WebView2RuntimeNotFoundException("The display engine did not start.");
            await Task.Delay(50);
        }
        var environment = new CoreWebView2Environment(browser, folder, version);
        environment.Tools.Event += environment.Dispatch;
        environment.Tools.Closed += () => { foreach (var view in environment.Views.Values) view.Failed(CoreWebView2ProcessFailedKind.BrowserProcessExited); };
        await environment.Tools.Connect($"ws://127.0.0.1:{lines[0]}{lines[1]}");
        await environment.Tools.Send("Target.setDiscoverTargets", new { discover = true });
        lock (running) running[folder] = environment;
        return environment;
    }
    public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new();
    /// <summary>The Chromium processes, from /proc, that run with this data folder, and their command lines.</summary>
    static IEnumerable<(int Id, string Command)> UsingFolder(string folder)
    {
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            // The browser keeps its arguments apart with NULs; the processes it forks show them as one line.
            string command; try { command = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ') + " "; } catch { continue; }
            if (command.Contains("--user-data-dir=" + folder + " ")) yield return (pid, command);
        }
    }
    /// <summary>The browser and its children: renderers carry --type=renderer.</summary>
    public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos() =>
        [new(browser.Id, CoreWebView2ProcessKind.Browser), .. UsingFolder(folder).Where(p => p.Id != browser.Id).Select(p =>
            new CoreWebView2ProcessInfo(p.Id, p.Command.Contains("--type=renderer") ? CoreWebView2ProcessKind.Renderer : p.Command.Contains("--type=gpu") ? CoreWebView2ProcessKind.Gpu : CoreWebView2ProcessKind.Utility))];
    internal async Task<CoreWebView2> CreateView(string profile, int width, int height)
    {
        Task<JsonElement>? context = null;
        if (profile != "") lock (contexts) if (!contexts.TryGetValue(profile, out context)) contexts[profile] = context = Tools.Send("Target.createBrowserContext", new { disposeOnDetach = false });
        var target = (await Tools.Send("Target.createTarget", context is null ? new { url = "about:blank" } : new { url = "about:blank", browserContextId = (await context).GetProperty("browserContextId").GetString() })).GetProperty("targetId").GetString()!;
        var session = (await Tools.Send("Target.attachToTarget", new { targetId = target, flatten = true })).GetProperty("sessionId").GetString()!;
        var view = new CoreWebView2(this, target, session);
        Views[session] = view;
        await view.Start(width, height);
        return view;
    }
    void Dispatch(string? session, string method, JsonElement parameters)
    {
        if (session != null && Views.TryGetValue(session, out var view)) { view.Dispatch(method, parameters); return; }
        if (method == "Target.targetCreated" && parameters.GetProperty("targetInfo").TryGetProperty("openerId", out var opener))
            foreach (var v in Views.Values.Where(v => v.TargetId == opener.GetString())) v.NewWindow(parameters.GetProperty("targetInfo"));
    }
}

public class CoreWebView2
{
    internal readonly string TargetId, Session;
    readonly SynchronizationContext? ui = SynchronizationContext.Current;
    readonly Dictionary<string, string> mappings = new(StringComparer.OrdinalIgnoreCase);
    string url = "about:blank";
    bool navigationFailed, closed;
    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; }
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
    internal event Action<byte[]>? Frame;
    internal CoreWebView2(CoreWebView2Environment environment, string target, string session) { Environment = environment; TargetId = target; Session = session; }

    internal Task<JsonElement> Send(string method, object? parameters = null) => Environment.Tools.Send(method, parameters, Session);
    internal async Task Start(int width, int height)
    {
        // The page's side of the bridge, as WebView2 gives it: postMessage to the host, 'message' events from it.
        const string bridge = "(()=>{const post=window.__webviewPost;const listeners=[];window.chrome=window.chrome||{};window.chrome.webview={postMessage:v=>post(JSON.stringify(v)),addEventListener:(t,f)=>{if(t==='message')listeners.push(f);},removeEventListener:(t,f)=>{const i=listeners.indexOf(f);if(i>=0)listeners.splice(i,1);}};Object.defineProperty(window,'__webviewDeliver',{value:d=>{const e=new MessageEvent('message',{data:d});listeners.slice().forEach(f=>f(e));}});})()";
        await Send("Page.enable"); await Send("Runtime.enable"); await Send("Inspector.enable");
        await Send("Runtime.addBinding", new { name = "__webviewPost" });
        await Send("Page.addScriptToEvaluateOnNewDocument", new { source = bridge });
        await Send("Fetch.enable", new { patterns = new[] { new { urlPattern = "*", requestStage = "Request" } } });
        await Resize(width, height);
        await Send("Page.startScreencast", new { format = "jpeg", quality = 80, everyNthFrame = 1 });
    }
    internal Task Resize(int width, int height) => Send("Emulation.setDeviceMetricsOverride", new { width = Math.Max(1, width), height = Math.Max(1, height), deviceScaleFactor = 1, mobile = false });
    internal void Input(string method, object parameters) { if (!closed) _ = Send(method, parameters); }
    internal void Close() { if (closed) return; closed = true; Environment.Views.TryRemove(Session, out _); _ = Environment.Tools.Send("Target.closeTarget", new { targetId = TargetId }); }

    void OnUi(Action action) { if (ui is null) action(); else ui.Post(_ => action(), null); }
    Task OnUiAsync(Action action)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        OnUi(() => { try { action(); done.SetResult(true); } catch (Exception e) { done.SetException(e); } });
        return done.Task;
    }
    internal void Failed(CoreWebView2ProcessFailedKind kind) => OnUi(() => ProcessFailed?.Invoke(this, new(kind)));
    internal void NewWindow(JsonElement target) => OnUi(() =>
    {
        var args = new CoreWebView2NewWindowRequestedEventArgs(target.GetProperty("url").GetString() ?? "");
        NewWindowRequested?.Invoke(this, args);
        if (args.Handled) _ = Environment.Tools.Send("Target.closeTarget", new { targetId = target.GetProperty("targetId").GetString() });
    });
    internal void Dispatch(string method, JsonElement p)
    {
        switch (method)
        {
            case "Fetch.requestPaused": _ = Paused(p); break;
            case "Page.frameNavigated":
                var frame = p.GetProperty("frame");
                if (!frame.TryGetProperty("parentId", out _)) url = frame.GetProperty("url").GetString() + (frame.TryGetProperty("urlFragment", out var fragment) ? fragment.GetString() : "");
                break;
            case "Page.loadEventFired":
                if (navigationFailed) navigationFailed = false;
                else _ = Loaded();
                break;
            case "Runtime.bindingCalled":
                var source = url; var json = p.GetProperty("payload").GetString()!;
                if (p.GetProperty("name").GetString() == "__webviewPost") OnUi(() => { if (Settings.IsWebMessageEnabled) WebMessageReceived?.Invoke(this, new(source, json)); });
                break;
            case "Inspector.targetCrashed": Failed(CoreWebView2ProcessFailedKind.RenderProcessExited); break;
            case "Page.screencastFrame":
                // Acknowledged once handled: Chromium sends the next frame only then, so frames never queue up.
                Frame?.Invoke(Convert.FromBase64String(p.GetProperty("data").GetString()!));
                _ = Send("Page.screencastFrameAck", new { sessionId = p.GetProperty("sessionId").GetInt32() });
                break;
        }
    }
    static readonly Dictionary<string, string> types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html", [".htm"] = "text/html", [".js"] = "text/javascript", [".css"] = "text/css", [".json"] = "application/json", [".svg"] = "image/svg+xml",
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".webp"] = "image/webp", [".gif"] = "image/gif",
        [".mp4"] = "video/mp4", [".webm"] = "video/webm", [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav",
    };
    async Task Paused(JsonElement p)
    {
        var id = p.GetProperty("requestId").GetString();
        var requested = p.GetProperty("request").GetProperty("url").GetString()!;
        try
        {
            if (p.GetProperty("resourceType").GetString() == "Document" && p.GetProperty("frameId").GetString() == TargetId)
            {
                var args = new CoreWebView2NavigationStartingEventArgs(requested);
                await OnUiAsync(() => NavigationStarting?.Invoke(this, args));
                if (args.Cancel) { await Send("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" }); return; }
            }
            var uri = new Uri(requested);
            if (!mappings.TryGetValue(uri.Host, out var folder)) { await Send("Fetch.continueRequest", new { requestId = id }); return; }
            var path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
            var found = path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(path);
            await Send("Fetch.fulfillRequest", new
            {
                requestId = id, responseCode = found ? 200 : 404,
                responseHeaders = new[] { new { name = "Content-Type", value = found ? types.TryGetValue(Path.GetExtension(path), out var type) ? type : "application/octet-stream" : "text/plain" }, new { name = "Access-Control-Allow-Origin", value = "*" } },
                body = Convert.ToBase64String(found ? File.ReadAllBytes(path) : Encoding.UTF8.GetBytes("Not found")),
            });
        }
        catch { try { await Send("Fetch.failRequest", new { requestId = id, errorReason = "Failed" }); } catch { } }
    }

    /// <summary>As WebView2 does, a main document that the server answered with an HTTP error (4xx, 5xx) is a failed navigation.</summary>
    async Task Loaded()
    {
        var status = 0;
        try { int.TryParse(await ExecuteScriptAsync("performance.getEntriesByType('navigation')[0]?.responseStatus ?? 0"), out status); } catch { }
        OnUi(() => NavigationCompleted?.Invoke(this, new(status < 400)));
    }
    public void Navigate(string uri) => _ = NavigateAsync(uri);
    async Task NavigateAsync(string uri)
    {
        try
        {
            var result = await Send("Page.navigate", new { url = uri });
            if (!result.TryGetProperty("errorText", out var error) || error.GetString() == "") return;
            navigationFailed = true;
        }
        catch { }
        OnUi(() => NavigationCompleted?.Invoke(this, new(false)));
    }
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) => mappings[hostName] = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar);
    public void PostWebMessageAsJson(string webMessageAsJson) { if (Settings.IsWebMessageEnabled && !closed) _ = Send("Runtime.evaluate", new { expression = "window.__webviewDeliver&&window.__webviewDeliver(" + webMessageAsJson + ")" }); }
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var result = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
        if (result.TryGetProperty("exceptionDetails", out _)) return "null";
        var value = result.GetProperty("result");
        return value.TryGetProperty("value", out var v) ? JsonSerializer.Serialize(v, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) : value.TryGetProperty("unserializableValue", out var u) ? u.GetString()! : "null";
    }
    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        var shot = await Send("Page.captureScreenshot", new { format = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" });
        var bytes = Convert.FromBase64String(shot.GetProperty("data").GetString()!);
        await imageStream.WriteAsync(bytes, 0, bytes.Length);
    }
}
