/*
 * Holds raw Havok bytes read from a file or a stream, and loads the skeleton through HavokDLL only
 * the first time Skeleton is read. Dispose unloads the skeleton only if it was loaded.
 */
using System;
using System.IO;
using UnityEngine;

public class Hkx : IDisposable
{
  private bool _skeletonLoaded;
  private HavokDLLTypes.SkeletonData _skeleton;

  private byte[] _data;

  protected Hkx(byte[] data)
  {
    _data = data;
  }

  public HavokDLLTypes.SkeletonData Skeleton
  {
    get
    {
      if (!_skeletonLoaded)
      {
        _skeleton = HavokDLL.LoadSkeleton(_data);
        _skeletonLoaded = true;
      }
      return _skeleton;
    }

  }

  public byte[] GetData()
  {
    return _data;
  }

  /// <summary>
  /// Returns null when the file is not found; other exceptions are not caught.
  /// </summary>
  public static Hkx FromFile(string filename)
  {
    Debug.Log(string.Format("Parsing {0}", filename));
    try
    {
      using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
        return FromStream(stream, (int)new FileInfo(filename).Length);
    }
    catch (FileNotFoundException)
    {
      Debug.LogError($"Hkx: File not found: \"{filename}\"");
    }

    return null;
  }

  public static Hkx FromStream(Stream stream, int size)
  {
    using (var nstream = new NonClosingStreamWrapper(stream))
    using (var reader = new BinaryReader(nstream))
    {
      // Reads size bytes from the stream's current position.
      var data = reader.ReadBytes(size);
      return new Hkx(data);
    }
  }

  public void Dispose()
  {
    // This check keeps Dispose from unloading a skeleton that was never loaded.
    if (_skeletonLoaded)
    {
      HavokDLL.UnloadSkeleton(_skeleton);
    }
  }
}
