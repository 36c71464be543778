/*
 * Copies up to length bytes in buffered chunks. The first read shorter than requested is still
 * written, then ends the copy, so fewer bytes may arrive.
 */
using System;
using System.IO;
using System.Linq;

internal static class StreamExtensions {
    public static void CopyStreamTo(this Stream src, Stream dest, long length, int bufferSize = 40000) {
        var toTransfer = length;
        var buffer = new byte[bufferSize];
        while (toTransfer > 0) {
            int count = (int)Math.Min(toTransfer, buffer.Length);
            int read = src.Read(buffer, 0, count);
            if (read != count) {
                toTransfer = 0;
            } else {
                toTransfer -= count;
            }
            dest.Write(buffer, 0, read);
        }
    }
}
