/*
 * Plays StreamDock's side of the socket for the tests. StartAsync finds a free port, listens on
 * it, starts Program.Main with that port, and accepts the plugin's WebSocket. Tests then exchange
 * JSON text over that socket, and DisposeAsync closes it and waits for Main to end.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace VelbeLia.Tests;

// StreamDock's side of the socket: starts the plugin through Program.Main, as StreamDock does, and talks to it.
internal sealed class TestHost : IAsyncDisposable
{
    private readonly HttpListener _http = new();
    private WebSocket _socket = null!;

    /// <summary>
    /// Holds the task that Main returns, so tests can check that it ended.
    /// </summary>
    public Task Plugin { get; private set; } = Task.CompletedTask;

    public static async Task<TestHost> StartAsync()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();

        var host = new TestHost();
        host._http.Prefixes.Add($"http://127.0.0.1:{port}/");
        host._http.Start();
        // Main is not awaited: it runs until its first unfinished await, and the accept below then
        // takes its connection.
        host.Plugin = Program.Main(["-port", port.ToString(), "-pluginUUID", "plugin-uuid", "-registerEvent", "registerPlugin", "-info", "{}"]);
        host._socket = (await (await host._http.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
        return host;
    }

    public Task SendAsync(string json)
    {
        return _socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    public async Task<JsonElement> ReceiveAsync()
    {
        var buffer = new byte[16 * 1024];
        // Each reply must arrive in a single read of at most 16 KiB. If none comes within 5 s, the
        // receive is cancelled.
        var received = await _socket.ReceiveAsync(buffer, new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
        return JsonDocument.Parse(buffer.AsMemory(0, received.Count)).RootElement;
    }

    public async ValueTask DisposeAsync()
    {
        await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        // Main returns only after it answers the close, so waiting here shows that the receive
        // loop ended.
        await Plugin.WaitAsync(TimeSpan.FromSeconds(5));
        _http.Close();
    }
}
