using UnityEngine;

/// <summary>
/// One decoded DDS image level.
/// </summary>
public class Dds_Level
{
    /// <summary>
    /// Level width.
    /// </summary>
    public int Width;

    /// <summary>
    /// Level height.
    /// </summary>
    public int Height;

    /// <summary>
    /// Level pixels.
    /// </summary>
    public Color32[] Pixels;
}
