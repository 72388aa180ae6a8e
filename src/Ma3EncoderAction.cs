/*
 * Turns a StreamDock knob's rotations and presses into OSC messages for one grandMA3 encoder.
 * ApplySettings replaces the settings, and Turn and Press read them again on each call, so new
 * settings take effect from the next event. Between calls, Turn keeps the last direction, the last
 * time and a streak count, and uses them to scale quick turns.
 */
namespace VelbeLia;

// One per StreamDock knob (context): its settings and its acceleration state.
internal sealed class Ma3EncoderAction
{
    private static readonly TimeSpan AccelWindow = TimeSpan.FromMilliseconds(100);

    private Ma3EncoderSettings _settings = new();
    private DateTime _lastTurnUtc = DateTime.MinValue;
    private int _lastDirection;
    private int _streak;

    public void ApplySettings(Ma3EncoderSettings settings)
    {
        _settings = settings.Clone();
    }

    public void Turn(int ticks)
    {
        var now = DateTime.UtcNow;
        var direction = Math.Sign(ticks);
        // The streak grows only for a turn in the same direction within 100 ms of the previous
        // one; anything else resets it to 0. The first turn starts at 0 because a time measured
        // from DateTime.MinValue is always past the window.
        _streak = direction == _lastDirection && now - _lastTurnUtc <= AccelWindow ? _streak + 1 : 0;
        _lastDirection = direction;
        _lastTurnUtc = now;

        // The integer sum is (streak * sensitivity) / 10, capped at AccelMax. With sensitivity 10
        // and AccelMax 3, streaks 0, 1, 2 and 3 give 1, 2, 3 and 3; with sensitivity 5, streak 1
        // still gives 1.
        var multiplier = _settings.AccelEnabled
            ? Math.Min(_settings.AccelMax, 1 + _streak * _settings.AccelSensitivity / 10)
            : 1;

        Send($"/Encoder{_settings.Ma3Encoder}", ticks * _settings.Step * multiplier);
    }

    public void Press(bool down)
    {
        if (_settings.PressEnabled)
            Send($"/Encoder{_settings.Ma3Encoder}/Press", down);
    }

    private void Send(string address, object value)
    {
        OscClient.GetOrCreate(_settings.OscHost, _settings.OscPort).Send(address, value);
    }
}
