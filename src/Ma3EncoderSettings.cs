/*
 * Holds one encoder's OSC target and turn behaviour with defaults. Clone returns a field-by-field
 * copy.
 */
namespace VelbeLia;

internal class Ma3EncoderSettings
{
    public string OscHost { get; set; } = "127.0.0.1";
    public int OscPort { get; set; } = 8000;
    public int Ma3Encoder { get; set; } = 1;
    public int Step { get; set; } = 3;
    public bool PressEnabled { get; set; } = true;
    public bool AccelEnabled { get; set; } = true;
    public int AccelMax { get; set; } = 8;
    public int AccelSensitivity { get; set; } = 3;

    /// <summary>
    /// Every member is a value type or an immutable string, so changing the copy never affects the
    /// original.
    /// </summary>
    public Ma3EncoderSettings Clone()
    {
        return new Ma3EncoderSettings
        {
            OscHost = OscHost,
            OscPort = OscPort,
            Ma3Encoder = Ma3Encoder,
            Step = Step,
            PressEnabled = PressEnabled,
            AccelEnabled = AccelEnabled,
            AccelMax = AccelMax,
            AccelSensitivity = AccelSensitivity
        };
    }
}
