// Stand-in for NGUI's UIAtlas and UISpriteData: a material and the named rectangles of its texture.
using System.Collections.Generic;
using UnityEngine;

public class UIAtlas : MonoBehaviour
{
    [SerializeField] Material material;
    [SerializeField] List<UISpriteData> mSprites = new List<UISpriteData>();

    public Material spriteMaterial { get { return material; } set { material = value; } }
    public List<UISpriteData> spriteList { get { return mSprites; } set { mSprites = value; } }

    public UISpriteData GetSprite(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (UISpriteData s in mSprites) if (s != null && s.name == name) return s;
        return null;
    }

    // Nothing is drawn, so sprites using this atlas have nothing to rebuild.
    public void MarkAsChanged() { }
}

[System.Serializable]
public class UISpriteData
{
    public string name = "Sprite";
    public int width, height;
    public int paddingLeft, paddingRight, paddingTop, paddingBottom;

    public void SetRect(int x, int y, int width, int height)
    {
        this.width = width;
        this.height = height;
    }
}
