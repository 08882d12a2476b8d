/*
 * Launches a local browser in a throwaway profile with remote debugging on a loopback port,
 * connects to its about:blank page over the DevTools WebSocket and enables network events. A
 * background pump then raises each complete text message through Message until the connection
 * ends, and raises Ended when it stops. StartAsync must run once before SendAsync. The pump reads
 * the socket while SendAsync writes through a one-slot semaphore. DisposeAsync asks the browser to
 * close, tears down the socket, pump and process in order, and deletes the profile only when its
 * path has the expected session-folder shape.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace JalsaNex;

internal sealed class BrowserCapture : IAsyncDisposable
{
    /// <summary>
    /// _profile becomes non-null as soon as StartAsync begins, and that blocks a second start;
    /// _process is set either by the launch callback or by Process.Start.
    /// </summary>
    private Process? _process;
    private string? _profile;
    private readonly CancellationTokenSource _cancel = new();
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _send = new(1);
    private Task? _pump;
    /// <summary>
    /// _id is incremented atomically, so every sent command gets a distinct id; _stopped flips from
    /// 0 to 1 through Interlocked.Exchange, so DisposeAsync tears down only once.
    /// </summary>
    private int _id;
    private int _stopped;

    internal string? BrowserName { get; private set; }
    internal string? ProfileDirectory => _profile;
    internal event Action<string>? Message;
    internal event Action? Ended;

    /// <summary>
    /// The two install paths are checked in order and the first existing one wins, so chrome.exe is
    /// preferred when both are present; the result is null when neither exists.
    /// </summary>
    internal static string? FindBrowser() =>
        new[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google/Chrome/Application/chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft/Edge/Application/msedge.exe")
        }.FirstOrDefault(File.Exists);

    internal async Task StartAsync(bool headless = false)
    {
        if (_profile != null) throw new InvalidOperationException("capture_already_started");
        if (!Ops.HkcuIsInteractiveUser()) throw new InvalidOperationException("capture_user_mismatch");
        var browser = FindBrowser() ?? throw new InvalidOperationException("capture_browser_missing");
        BrowserName = Path.GetFileName(browser).Equals("chrome.exe", StringComparison.OrdinalIgnoreCase) ? "Chrome" : "Edge";
        // Each session gets a fresh directory named with a 32-hex-digit GUID in "N" format;
        // DisposeAsync checks for this exact shape before it deletes anything.
        _profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO Privacy", "capture-sessions", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_profile);
        // Port 0 lets the browser pick a free port and write it to DevToolsActivePort in the
        // profile, which the loop below polls; the address flag keeps the endpoint on loopback.
        string args = "--user-data-dir=" + '"' + _profile + '"' + " --remote-debugging-port=0 --remote-debugging-address=127.0.0.1 --incognito --no-first-run --no-default-browser-check --disable-background-networking " + (headless ? "--headless=new " : "") + "about:blank";
        // When elevated, the browser starts through Ops.TryStartAsInteractiveUser and the callback
        // wraps the reported pid; reading SafeHandle makes the Process object open its handle at
        // once, so HasExited and WaitForExitAsync work later.
        if (Ops.IsAdmin())
        {
            if (!Ops.TryStartAsInteractiveUser(browser, out _, args, pid =>
            {
                _process = Process.GetProcessById(pid);
                _ = _process.SafeHandle;
            })) throw new InvalidOperationException("capture_launch_denied");
        }
        else _process = Process.Start(new ProcessStartInfo(browser, args) { UseShellExecute = false });
        // Both polling loops share one 15-second deadline that is linked to _cancel, so disposing
        // during startup also aborts them.
        using var launchTimeout = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
        launchTimeout.CancelAfter(TimeSpan.FromSeconds(15));
        var launchCancel = launchTimeout.Token;
        int port = 0; string active = Path.Combine(_profile, "DevToolsActivePort");
        while (port == 0)
        {
            launchCancel.ThrowIfCancellationRequested();
            if (_process.HasExited) throw new InvalidOperationException("capture_browser_closed");
            // The port is taken from the first line, but only once the file has at least two
            // lines. IOExceptions are swallowed, and the loop retries every 100 ms.
            try { if (File.Exists(active)) { var lines = File.ReadAllLines(active); if (lines.Length >= 2) int.TryParse(lines[0], out port); } } catch (IOException) { }
            await Task.Delay(100, launchCancel);
        }
        // Ports outside 1024–65535 are rejected; for example, a parsed 80 fails here before any
        // request is sent.
        if (port < 1024 || port > 65535) throw new InvalidOperationException("capture_invalid_endpoint");
        // Proxy and redirects are disabled so the request goes straight to loopback; a response
        // over 64 KB or slower than 3 s throws.
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(3), MaxResponseContentBufferSize = 65536 };
        string? ws = null;
        while (ws == null)
        {
            launchCancel.ThrowIfCancellationRequested();
            string json = await http.GetStringAsync($"http://127.0.0.1:{port}/json/list", launchCancel);
            using var doc = JsonDocument.Parse(json);
            // The first page target still on about:blank is chosen and all other targets are
            // skipped; if none exists yet, the loop polls again after 100 ms.
            foreach (var item in doc.RootElement.EnumerateArray()) if (item.GetProperty("type").GetString() == "page" && item.GetProperty("url").GetString() == "about:blank") { ws = item.GetProperty("webSocketDebuggerUrl").GetString(); break; }
            if (ws == null) await Task.Delay(100, launchCancel);
        }
        var uri = new Uri(ws);
        // The debugger URL must be plain ws to a loopback IP literal on the same port with a
        // /devtools/page/ path; a host name such as localhost fails TryParse and is rejected.
        if (uri.Scheme != "ws" || !IPAddress.TryParse(uri.Host, out var address) || !IPAddress.IsLoopback(address) || uri.Port != port || !uri.AbsolutePath.StartsWith("/devtools/page/", StringComparison.Ordinal)) throw new InvalidOperationException("capture_invalid_endpoint");
        _socket.Options.Proxy = null;
        await _socket.ConnectAsync(uri, launchCancel);
        // The buffer limits passed to Network.enable are 2 MB in total, 128 KB per resource and 64
        // KB of post data.
        await SendAsync("Network.enable", new { maxTotalBufferSize = 2048 * 1024, maxResourceBufferSize = 128 * 1024, maxPostDataSize = 64 * 1024 });
        // The pump runs without being awaited here; its completion, for any reason, raises Ended.
        _pump = PumpAsync();
    }

    internal async Task SendAsync(string method, object parameters)
    {
        // The id is assigned before waiting on the semaphore, so ids stay unique but may reach the
        // socket out of numeric order.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id = Interlocked.Increment(ref _id), method, @params = parameters });
        // ClientWebSocket allows only one send at a time, so this semaphore serializes concurrent
        // SendAsync callers.
        await _send.WaitAsync(_cancel.Token);
        try { await _socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, true, _cancel.Token); }
        finally { _send.Release(); }
    }

    private async Task PumpAsync()
    {
        var buffer = new byte[8192];
        try
        {
            while (!_cancel.IsCancellationRequested && _socket.State == WebSocketState.Open)
            {
                using var data = new MemoryStream();
                ValueWebSocketReceiveResult result;
                do
                {
                    // Fragments are appended to one MemoryStream until EndOfMessage, and a Close
                    // frame ends the pump.
                    result = await _socket.ReceiveAsync(buffer.AsMemory(), _cancel.Token);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    // A message over 524288 bytes (512 KB) throws, and the catch below turns that
                    // into a quiet pump exit that still raises Ended.
                    if (data.Length + result.Count > 524288L) throw new InvalidDataException("capture_message_limit");
                    data.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                // Binary messages are read fully but dropped. GetBuffer avoids a copy, but its
                // array can be longer than the data, so the decode is bounded by data.Length.
                if (result.MessageType == WebSocketMessageType.Text) Message?.Invoke(Encoding.UTF8.GetString(data.GetBuffer(), 0, (int)data.Length));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
        finally { Ended?.Invoke(); }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
        try
        {
            if (_socket.State == WebSocketState.Open)
            {
                // Browser.close is sent directly, bypassing the semaphore and _cancel, with its
                // own 1.5-second timeout; any failure is ignored and teardown continues.
                using var closeTimeout = new CancellationTokenSource(1500);
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id = Interlocked.Increment(ref _id), method = "Browser.close" });
                await _socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, true, closeTimeout.Token);
            }
        }
        catch { }
        // Cancel plus Abort unblocks the pending ReceiveAsync, so the await on _pump below can
        // complete.
        _cancel.Cancel();
        _socket.Abort();
        if (_pump != null) try { await _pump; } catch { }
        if (_process != null)
        {
            // The browser gets 3 seconds to exit after Browser.close; on timeout or error, the
            // whole process tree is killed and then awaited.
            try { using var exit = new CancellationTokenSource(3000); await _process.WaitForExitAsync(exit.Token); }
            catch
            {
                try { if (!_process.HasExited) { _process.Kill(true); await _process.WaitForExitAsync(); } } catch { }
            }
            _process.Dispose();
        }
        _socket.Dispose();
        try
        {
            var root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO Privacy", "capture-sessions"));
            // The profile is deleted only if its parent is exactly the capture-sessions root, its
            // name parses as an N-format GUID and it is not a reparse point; otherwise the
            // directory is left in place.
            if (_profile != null && Path.GetDirectoryName(Path.GetFullPath(_profile)) == root && Guid.TryParseExact(Path.GetFileName(_profile), "N", out _) && Directory.Exists(_profile) && (File.GetAttributes(_profile) & FileAttributes.ReparsePoint) == 0) Directory.Delete(_profile, true);
        }
        catch { }
    }
}
