// Stand-in for NGUI's UIFont, BMFont and BMGlyph: a bitmap font's glyph table on an atlas sprite.
using System.Collections.Generic;
using UnityEngine;

public class UIFont : MonoBehaviour
{
    [SerializeField] BMFont mFont = new BMFont();
    [SerializeField] UIAtlas mAtlas;

    public BMFont bmFont { get { return mFont; } set { mFont = value; } }
    public UIAtlas atlas { get { return mAtlas; } set { mAtlas = value; } }
}

[System.Serializable]
public class BMFont
{
    [SerializeField] List<BMGlyph> mSaved = new List<BMGlyph>();
    Dictionary<int, BMGlyph> mDict = new Dictionary<int, BMGlyph>();

    public int charSize = 16;
    public int baseOffset;
    public int texWidth;
    public int texHeight;
    public string spriteName;

    public List<BMGlyph> glyphs { get { return mSaved; } }

    public BMGlyph GetGlyph(int index, bool createIfMissing)
    {
        if (mDict.Count != mSaved.Count)
        {
            mDict.Clear();
            foreach (BMGlyph g in mSaved) mDict[g.index] = g;
        }
        BMGlyph glyph;
        if (!mDict.TryGetValue(index, out glyph) && createIfMissing)
        {
            glyph = new BMGlyph();
            glyph.index = index;
            mSaved.Add(glyph);
            mDict.Add(index, glyph);
        }
        return glyph;
    }
}

[System.Serializable]
public class BMGlyph
{
    public int index, x, y, width, height, offsetX, offsetY, advance;
}
