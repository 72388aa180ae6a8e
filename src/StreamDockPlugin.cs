/*
 * Connects to the StreamDock host's local WebSocket, registers, and then reads messages until the
 * socket closes. Each message is dispatched by its "event" field to one handler in _handlers. Knob
 * events find their Ma3EncoderAction and device in _knobs, which willAppear and didReceiveSettings
 * fill, and they go through the licence check first. The property inspector's licence commands go
 * to LicenseManager, and the result is sent back together with the current licence status.
 * Handlers can overlap, so every send goes through _sendLock.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelbeLia;

internal sealed class StreamDockPlugin
{
    /// <summary>
    /// Case-insensitive matching lets camelCase keys such as "oscHost" fill the settings
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions SettingsOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly LicenseManager _license;
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// ClientWebSocket allows only one send at a time, and overlapping handlers could otherwise
    /// start two sends.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Maps each context to its action and to the device id from that knob's last settings event.
    /// </summary>
    private readonly Dictionary<string, (Ma3EncoderAction Action, string? Device)> _knobs = new();
    private readonly Dictionary<string, Func<JsonElement, Task>> _handlers;

    public StreamDockPlugin(LicenseManager license)
    {
        _license = license;
        _handlers = new()
        {
            ["willAppear"] = ApplySettings,
            ["didReceiveSettings"] = ApplySettings,
            ["willDisappear"] = ForgetKnob,
            ["dialRotate"] = e => UseKnob(e, action => action.Turn(e.GetProperty("payload").GetProperty("ticks").GetInt32())),
            ["dialDown"] = e => UseKnob(e, action => action.Press(true)),
            ["dialUp"] = e => UseKnob(e, action => action.Press(false)),
            ["sendToPlugin"] = RunLicenseCommand,
            ["propertyInspectorDidAppear"] = e => SendToPropertyInspector(e, Device(Context(e)), new JsonObject()),
        };
    }

    public async Task RunAsync(int port, string uuid, string registerEvent)
    {
        await _socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), CancellationToken.None);
        // The anonymous @event member is serialized as "event", giving
        // {"event":registerEvent,"uuid":uuid}.
        await SendAsync(new { @event = registerEvent, uuid });

        // Messages longer than the buffer arrive over several receives, which the inner loop joins
        // in the MemoryStream.
        var buffer = new byte[16 * 1024];
        while (_socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult received;
            do
            {
                received = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, received.Count);
            } while (!received.EndOfMessage);

            // Sending our own close completes the handshake, so the socket leaves Open, the loop
            // ends and Main returns.
            if (received.MessageType == WebSocketMessageType.Close)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            else
                _ = HandleAsync(Encoding.UTF8.GetString(message.ToArray())); // a licence call must not hold up the knobs
        }
    }

    private async Task HandleAsync(string json)
    {
        try
        {
            // Input that is not JSON, or that lacks "event" or "context", throws here or in a
            // handler and is logged; the loop keeps going.
            using var document = JsonDocument.Parse(json);
            var e = document.RootElement;
            if (_handlers.TryGetValue(e.GetProperty("event").GetString() ?? string.Empty, out var handler))
                await handler(e);
        }
        catch (Exception ex)
        {
            Logger.Error("StreamDock event failed: " + ex.Message);
        }
    }

    private Task ApplySettings(JsonElement e)
    {
        var context = Context(e);
        // The existing action is reused so that a didReceiveSettings keeps the knob's acceleration
        // streak.
        var action = _knobs.TryGetValue(context, out var knob) ? knob.Action : new Ma3EncoderAction();
        action.ApplySettings(e.GetProperty("payload").GetProperty("settings").Deserialize<Ma3EncoderSettings>(SettingsOptions)!);
        _knobs[context] = (action, e.GetProperty("device").GetString());
        return Task.CompletedTask;
    }

    private Task ForgetKnob(JsonElement e)
    {
        _knobs.Remove(Context(e));
        return Task.CompletedTask;
    }

    private async Task UseKnob(JsonElement e, Action<Ma3EncoderAction> use)
    {
        var context = Context(e);
        var device = Device(context);
        if (!_license.IsActiveForDevice(device))
        {
            Logger.Info(_license.GetStatusMessage(device));
            await SendAsync(new { @event = "showAlert", context });
            return;
        }

        // If no willAppear came for this context, the indexer throws KeyNotFoundException, which
        // HandleAsync logs.
        use(_knobs[context].Action);
    }

    private async Task RunLicenseCommand(JsonElement e)
    {
        var payload = e.GetProperty("payload");
        // If the context is unknown, the licence calls get an empty device id.
        var device = Device(Context(e)) ?? string.Empty;
        // Only the matching arm runs, so only one licence call starts. An unknown command gives
        // null and no reply.
        var call = payload.GetProperty("command").GetString() switch
        {
            "activate" => _license.ActivateOnlineAsync(payload.GetProperty("email").GetString() ?? string.Empty, payload.GetProperty("serial").GetString() ?? string.Empty, device),
            "associate" => _license.AssociateDeviceOnlineAsync(device),
            "refresh" => _license.RefreshOnlineAsync(device),
            "deactivate" => _license.DeactivateOnlineAsync(device),
            _ => null,
        };
        if (call == null) return;

        // A slow server holds up only this handler, not the receive loop.
        var result = await call;
        await SendToPropertyInspector(e, device, new JsonObject
        {
            ["success"] = result.Success,
            ["message"] = result.Message,
            ["machinesUsed"] = result.MachinesUsed,
            ["maxMachines"] = result.MaxMachines,
        });
    }

    /// <summary>
    /// Adds the status, hasLicense, email and machineId fields, overwriting those keys in the
    /// payload. The triggering event's action and context route the reply to that knob's inspector.
    /// </summary>
    private Task SendToPropertyInspector(JsonElement e, string? device, JsonObject payload)
    {
        payload["status"] = _license.GetStatusMessage(device);
        payload["hasLicense"] = _license.HasStoredLicense;
        payload["email"] = _license.Email;
        payload["machineId"] = _license.MachineId;
        return SendAsync(new { @event = "sendToPropertyInspector", action = e.GetProperty("action").GetString(), context = Context(e), payload });
    }

    private async Task SendAsync(object message)
    {
        // Serializing before taking the lock keeps the lock held only for the send itself.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        await _sendLock.WaitAsync();
        try
        {
            await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private string? Device(string context) => _knobs.TryGetValue(context, out var knob) ? knob.Device : null;

    private static string Context(JsonElement e) => e.GetProperty("context").GetString() ?? string.Empty;
}
