/*
 * Checks OscEncoder.Encode byte for byte and its refusal of a blank address.
 */
namespace VelbeLia.Tests;

public sealed class OscEncoderTests
{
    [Fact]
    public void EncodesEachArgumentTypeOnTheWire()
    {
        // Each field is zero-padded to a multiple of four bytes. T and F add tags but no data.
        byte[] expected =
        [
            (byte)'/', (byte)'a', 0, 0,
            (byte)',', (byte)'i', (byte)'f', (byte)'s', (byte)'T', (byte)'F', 0, 0,
            0, 0, 0, 7,
            0x3F, 0xC0, 0, 0,
            (byte)'h', (byte)'i', 0, 0,
        ];

        Assert.Equal(expected, OscEncoder.Encode("/a", [7, 1.5f, "hi", true, false]));
    }

    [Fact]
    public void AnEmptyAddressIsRefused()
    {
        Assert.Throws<ArgumentException>(() => OscEncoder.Encode(" ", [1]));
    }
}
