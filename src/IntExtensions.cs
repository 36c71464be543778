/*
 * Decodes an index as Z-order: each base-4 digit adds one bit to x and one to y at doubling scale,
 * so 6 gives (2, 1).
 */
using UnityEngine;

public static class IntExtensions {
    public static void ToFractalCoordinate(this int index, out int x, out int y) {
        x = 0;
        y = 0;
        int mod, m = index, sz = 1;
        while (m > 0) {
            mod = m % 4;
            x += (mod % 2) * sz;
            y += (mod / 2) * sz;
            m /= 4;
            sz *= 2;
        }
    }
}
