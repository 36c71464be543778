/*
 * Wraps a native image-loading library. Init registers warning and error callbacks. LoadImage
 * reads a file through native code, copies the returned pixels into managed colors, releases the
 * native buffer and builds a mipmapped Texture2D.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

public static class DevILDLL
{
	/// <summary>
	/// Stored in static fields so the delegates handed to native code stay reachable and are not
	/// collected while the library may still call them.
	/// </summary>
	internal static Callback WarningCallback;
	internal static Callback ErrorCallback;

	#region DevIL Functions
	[DllImport("DevIL Wrapper", CallingConvention = CallingConvention.Cdecl)]
	private static extern void InitDevIL(Callback wFn, Callback eFn);

	[DllImport("DevIL Wrapper", CallingConvention = CallingConvention.Cdecl)]
	private static extern void LoadImageFile(IntPtr filename, ref DevILDLLTypes.ImageData_Internal outputImage, int maxX, int maxY);

	[DllImport("DevIL Wrapper", CallingConvention = CallingConvention.Cdecl)]
	private static extern void DeleteImageBuffer();
	#endregion

	internal delegate void Callback(string text);

	internal static void Init(Callback wFn, Callback eFn)
	{
		WarningCallback = wFn;
		ErrorCallback = eFn;

		InitDevIL(wFn, eFn);
	}

	internal const int DiffuseMaxWidth = 2048;
	internal const int DiffuseMaxHeight = 2048;

	internal const int BumpSpecMaxWidth = 1024;
	internal const int BumpSpecMaxHeight = 1024;

	internal static Texture2D LoadImage(string filename, int maxX, int maxY)
	{
		// The name is copied to unmanaged memory as UTF-16 and freed as soon as the native call
		// returns.
		IntPtr filenameBuf = Marshal.StringToHGlobalUni(filename);

		DevILDLLTypes.ImageData_Internal retImage = new DevILDLLTypes.ImageData_Internal();

		LoadImageFile(filenameBuf, ref retImage, maxX, maxY);
		Marshal.FreeHGlobal(filenameBuf);

		Color32[] colors = new Color32[retImage.Width * retImage.Height];
		for (int y = 0; y < retImage.Height; y++)
		{
			for (int x = 0; x < retImage.Width; x++)
			{
				int i = (y * retImage.Width) + x;
				// Pixel i sits at Pixels + i * struct size, row by row: in a 4-wide image, x 1 and
				// y 2 give i = 9.
				IntPtr ptrToColor = new IntPtr((long)retImage.Pixels + (i * Marshal.SizeOf(typeof(DevILDLLTypes.Color32_Internal))));
				DevILDLLTypes.Color32_Internal c = (DevILDLLTypes.Color32_Internal)Marshal.PtrToStructure(ptrToColor, typeof(DevILDLLTypes.Color32_Internal));
				colors[i] = new Color32(c.R, c.G, c.B, c.A);
			}
		}

		DeleteImageBuffer();

		var tex = new Texture2D(retImage.Width, retImage.Height, TextureFormat.ARGB32, true);
		tex.SetPixels32(colors);
		tex.Apply();
		return tex;
	}
}
