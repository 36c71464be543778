using System;
using System.Runtime.InteropServices;

// Data exchanged with the native image loader.
namespace DevILDLLTypes
{
	/// <summary>
	/// Pixels points at Width * Height Color32_Internal, bottom row first, owned by the native side.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct ImageData_Internal
	{
		public int Width;
		public int Height;
		public IntPtr Pixels;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct Color32_Internal
	{
		public byte R;
		public byte G;
		public byte B;
		public byte A;
	}
}
