/*
 * Builds a new RGBA32 texture with mipmaps: source green goes to red and blue, 255 minus green to
 * green, and source red to alpha. For example, g=200 gives green 55.
 */
using UnityEngine;

public static class Texture2DExtensions {
    internal static Texture2D ToBumpmap(this Texture2D tex) {
        Color32[] pixels = tex.GetPixels32();
        Color32[] newPixels = new Color32[pixels.Length];
        for(int i = 0; i < pixels.Length; ++i) {
            var c32 = pixels[i];
            newPixels[i] = new Color32(c32.g, (byte)(255 - c32.g), c32.g, c32.r);
        }
        var t2D = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, true);
        t2D.SetPixels32(newPixels);
        t2D.Apply();
        return t2D;
    }
}
