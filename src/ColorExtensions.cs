/*
 * Converts Unity colors to a same-length Pixel32 array, passing r, g, b, a in order.
 */
using UnityEngine;

public static class ColorExtensions {
    public static Pixel32[] ToPixel32(this Color[] clrAry) {
        var pixels = new Pixel32[clrAry.Length];
        for (int i = 0; i < clrAry.Length; ++i) {
            Color clr = clrAry[i];
            pixels[i] = new Pixel32(clr.r, clr.g, clr.b, clr.a);
        }
        return pixels;
    }
}
