// Stand-in for NGUI's UILabel: keeps its text, font and layout settings; nothing is drawn.
using UnityEngine;

public class UILabel : UIWidget
{
    [SerializeField] string mText = "";
    [SerializeField] UIFont mFont;

    public string text { get { return mText; } set { mText = value ?? ""; } }
    public UIFont bitmapFont { get { return mFont; } set { mFont = value; } }
    public UIFont font { get { return mFont; } set { mFont = value; } }
}
