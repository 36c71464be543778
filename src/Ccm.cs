using System.IO;

/// <summary>
/// The game's font glyph table (.ccm), little-endian, offsets from the start of the file:
/// header 0x14 bytes: int32 version (0x100), int32 file size, int16 page width, int16 page height,
/// int16 glyph height, int16 glyph count, int32 glyph offset (0x14);
/// at the glyph offset, 16 bytes per glyph: int32 code, int16 page index (0 = _0000, 1 = _0001,
/// 2 = _1000), int16 x, int16 y (pixels from the page's top-left), int16 width, int16 pre-space,
/// int16 advance.
/// </summary>
public class Ccm
{
    private struct Glyph
    {
        internal int Code;
        internal short Page, X, Y, Width, PreSpace, Advance;
    }

    private int _pageWidth, _pageHeight, _glyphHeight;
    private Glyph[] _glyphs;

    /// <summary>
    /// The size argument is not used; reading follows the counts in the header.
    /// </summary>
    public static Ccm FromStream(Stream stream, int size)
    {
        var ccm = new Ccm();
        long rootPos = stream.Position;

        using (var nstream = new NonClosingStreamWrapper(stream))
        using (var reader = new BinaryReader(nstream))
        {
            reader.BaseStream.Seek(8, SeekOrigin.Current); // version, file size
            ccm._pageWidth = reader.ReadInt16();
            ccm._pageHeight = reader.ReadInt16();
            ccm._glyphHeight = reader.ReadInt16();
            int glyphCount = reader.ReadInt16();
            int glyphOffset = reader.ReadInt32();

            reader.BaseStream.Position = rootPos + glyphOffset;
            ccm._glyphs = new Glyph[glyphCount];
            for (int i = 0; i < glyphCount; i++)
            {
                ccm._glyphs[i] = new Glyph
                {
                    Code = reader.ReadInt32(),
                    Page = reader.ReadInt16(),
                    X = reader.ReadInt16(),
                    Y = reader.ReadInt16(),
                    Width = reader.ReadInt16(),
                    PreSpace = reader.ReadInt16(),
                    Advance = reader.ReadInt16()
                };
            }
        }
        return ccm;
    }

    /// <summary>
    /// Adds the glyphs to a font whose sheet holds the pages in a 2x2 grid (page i at its fractal
    /// coordinate, as Workspace.LoadFont lays them out); glyph positions count from the sheet's top-left.
    /// </summary>
    internal void HydrateBmFont(BMFont font)
    {
        for (int i = 0; i < _glyphs.Length; i++)
        {
            var g = _glyphs[i];
            int col, row;
            ((int)g.Page).ToFractalCoordinate(out col, out row);

            BMGlyph glyph = font.GetGlyph(g.Code, true);
            glyph.x = col * _pageWidth + g.X;
            glyph.y = row * _pageHeight + g.Y;
            glyph.width = g.Width;
            glyph.height = _glyphHeight;
            glyph.offsetX = g.PreSpace;
            glyph.offsetY = 0;
            glyph.advance = g.Advance;
        }
    }
}
