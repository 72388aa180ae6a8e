/*
 * Tests Ma3EncoderAction's OSC output by receiving its packets on a loopback UDP socket. xUnit
 * builds a new instance for each test, so each test gets a fresh action, streak and socket. Apply
 * points OscPort at that socket, and every expected packet is built with OscEncoder, so packets
 * are compared byte for byte.
 */
using System.Net;
using System.Net.Sockets;

namespace VelbeLia.Tests;

// Behind the licence gate: the action itself, with a UDP socket standing where the console listens.
public sealed class Ma3EncoderActionTests : IDisposable
{
    private readonly UdpClient _console = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly Ma3EncoderAction _action = new();

    public Ma3EncoderActionTests()
    {
        // With a timeout, a packet that never comes makes Receive throw instead of hanging the
        // test.
        _console.Client.ReceiveTimeout = 2000;
    }

    [Fact]
    public void TurnsSendTicksTimesStepWithoutAcceleration()
    {
        // With step 3 and no acceleration, ticks 2 give 6 and ticks -1 give -3.
        Apply(new Ma3EncoderSettings { Ma3Encoder = 4, Step = 3, AccelEnabled = false, AccelSensitivity = 10 });

        _action.Turn(2);
        _action.Turn(2);
        _action.Turn(-1);

        Assert.Equal(Osc("/Encoder4", 6), Receive());
        Assert.Equal(Osc("/Encoder4", 6), Receive());
        Assert.Equal(Osc("/Encoder4", -3), Receive());
    }

    [Fact]
    public void QuickTurnsOneWayAccelerateUpToAccelMax()
    {
        Apply(new Ma3EncoderSettings { Step = 1, AccelEnabled = true, AccelMax = 3, AccelSensitivity = 10 });

        // The four turns must fall within 100 ms of each other. With sensitivity 10 their streaks
        // 0 to 3 give multipliers 1, 2, 3 and 3.
        for (var i = 0; i < 4; i++)
            _action.Turn(1);
        // Waiting longer than the 100 ms window resets the streak, so the next turn sends 1. The
        // reversal after it also resets, so it sends -1.
        Thread.Sleep(150);
        _action.Turn(1);
        _action.Turn(-1);

        foreach (var delta in new[] { 1, 2, 3, 3, 1, -1 })
            Assert.Equal(Osc("/Encoder1", delta), Receive());
    }

    [Fact]
    public void PressFollowsPressEnabledAndLaterSettings()
    {
        Apply(new Ma3EncoderSettings { PressEnabled = true });
        _action.Press(true);
        _action.Press(false);
        Assert.Equal(Osc("/Encoder1/Press", true), Receive());
        Assert.Equal(Osc("/Encoder1/Press", false), Receive());

        // With presses disabled, the two presses send nothing, so the next packet received is the
        // turn on encoder 2.
        Apply(new Ma3EncoderSettings { Ma3Encoder = 2, Step = 1, PressEnabled = false });
        _action.Press(true);
        _action.Press(false);
        _action.Turn(1);
        Assert.Equal(Osc("/Encoder2", 1), Receive());
    }

    public void Dispose()
    {
        _console.Dispose();
    }

    private void Apply(Ma3EncoderSettings settings)
    {
        // Only the port is set, so the tests rely on the default host reaching this loopback
        // socket.
        settings.OscPort = ((IPEndPoint)_console.Client.LocalEndPoint!).Port;
        _action.ApplySettings(settings);
    }

    private byte[] Receive()
    {
        IPEndPoint? from = null;
        return _console.Receive(ref from);
    }

    private static byte[] Osc(string address, object value)
    {
        return OscEncoder.Encode(address, [value]);
    }
}
