using System;

/// <summary>
/// A 32-bit pixel, one byte per channel, made from colour channels in 0..1.
/// </summary>
public struct Pixel32
{
    public byte R, G, B, A;

    public Pixel32(float r, float g, float b, float a)
    {
        R = ToByte(r);
        G = ToByte(g);
        B = ToByte(b);
        A = ToByte(a);
    }

    private static byte ToByte(float value)
    {
        return (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
    }
}
