using System.Text;

/// <summary>
/// DCX (zlib) wrapper header pieces, written in this order around the big-endian sizes:
/// DCX\0 ver hdrSize unknowns(12) | DCS\0 uncompSize compSize | DCP\0 DFLT size lvl unknowns(12) flags | DCA\0 size | zlib data at 0x4C.
/// Multi-byte values are big-endian.
/// </summary>
public static class Dcx
{
    internal static readonly byte[] Dcx_Signature = Encoding.ASCII.GetBytes("DCX\0");
    internal static readonly byte[] Dcx_Ver = { 0, 1, 0, 0 };
    internal static readonly byte[] Dcx_HeaderSize = { 0, 0, 0, 0x18 };
    internal static readonly byte[] Dcx_Unknowns = { 0, 0, 0, 0x24, 0, 0, 0, 0x24, 0, 0, 0, 0x2C };

    internal static readonly byte[] Dcs_Sig = Encoding.ASCII.GetBytes("DCS\0");

    internal static readonly byte[] Dcp_Sig = Encoding.ASCII.GetBytes("DCP\0");
    internal static readonly byte[] ZlibCompSig = Encoding.ASCII.GetBytes("DFLT");
    internal static readonly byte[] Dcp_Size = { 0, 0, 0, 0x20 };
    internal static readonly byte[] Dcp_Lvl = { 9, 0, 0, 0 };
    internal static readonly byte[] Dcp_Unknowns = new byte[12];
    internal static readonly byte[] Dcp_Flags = { 0, 1, 1, 0 };

    internal static readonly byte[] Dca_Sig = Encoding.ASCII.GetBytes("DCA\0");
    internal static readonly byte[] Dca_Size = { 0, 0, 0, 8 };
}
