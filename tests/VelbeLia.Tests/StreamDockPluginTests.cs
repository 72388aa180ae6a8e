/*
 * Runs the real Program.Main against a TestHost and checks the messages the plugin sends back.
 * Every test first reads the registration message. The tests expect no stored licence on the
 * machine.
 */
using System.Net;
using System.Net.Sockets;

namespace VelbeLia.Tests;

public sealed class StreamDockPluginTests
{
    /// <summary>
    /// Shared JSON fields that put every event on the same knob and device.
    /// </summary>
    private const string Knob = "\"action\":\"com.velbelia.ma3encoders.encoder\",\"context\":\"knob-1\",\"device\":\"ALNOLIA-0001\"";

    [Fact]
    public async Task MainRegistersWithTheHostAndReturnsWhenTheHostCloses()
    {
        var host = await TestHost.StartAsync();

        var registration = await host.ReceiveAsync();
        Assert.Equal("registerPlugin", registration.GetProperty("event").GetString());
        Assert.Equal("plugin-uuid", registration.GetProperty("uuid").GetString());

        await host.DisposeAsync();
        // The close handshake in DisposeAsync must let Main return without an exception.
        Assert.True(host.Plugin.IsCompletedSuccessfully);
    }

    [Fact]
    public async Task ATurnWithoutLicenceShowsAnAlertAndSendsNoOsc()
    {
        using var console = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var oscPort = ((IPEndPoint)console.Client.LocalEndPoint!).Port;
        await using var host = await TestHost.StartAsync();
        await host.ReceiveAsync();

        // The plugin must log this and go on, so the events after it are still handled.
        await host.SendAsync("not json"); // logged and passed over
        // OSC is aimed at the test's socket, so any packet sent would show up there.
        await host.SendAsync($$"""{"event":"willAppear",{{Knob}},"payload":{"settings":{"oscHost":"127.0.0.1","oscPort":{{oscPort}} } } }""");
        await host.SendAsync($$"""{"event":"dialRotate",{{Knob}},"payload":{"ticks":1} }""");

        var alert = await host.ReceiveAsync();
        Assert.Equal("showAlert", alert.GetProperty("event").GetString());
        Assert.Equal("knob-1", alert.GetProperty("context").GetString());
        // UseKnob returns before calling Turn, so the socket must have nothing to read.
        Assert.Equal(0, console.Available);
    }

    [Fact]
    public async Task ActivationWithABadEmailAnswersThePropertyInspector()
    {
        await using var host = await TestHost.StartAsync();
        await host.ReceiveAsync();

        // Empty settings are enough to register the knob and its device for the command that
        // follows.
        await host.SendAsync($$"""{"event":"willAppear",{{Knob}},"payload":{"settings":{} } }""");
        await host.SendAsync($$"""{"event":"sendToPlugin",{{Knob}},"payload":{"command":"activate","email":"sin-arroba","serial":"ABC-123"} }""");

        var answer = await host.ReceiveAsync();
        Assert.Equal("sendToPropertyInspector", answer.GetProperty("event").GetString());
        Assert.Equal("knob-1", answer.GetProperty("context").GetString());
        var payload = answer.GetProperty("payload");
        Assert.False(payload.GetProperty("success").GetBoolean());
        Assert.Equal("Ingresá un correo electrónico válido.", payload.GetProperty("message").GetString());
        // SendToPropertyInspector adds these status fields to every reply, here with no licence
        // stored.
        Assert.False(payload.GetProperty("hasLicense").GetBoolean());
        Assert.Equal("Plugin sin activar.", payload.GetProperty("status").GetString());
    }
}
