/*
 * A row button that, when enabled and wired, reports its bound element's id and both names to
 * OnClickCallback. Disabled rows ignore clicks.
 */
using UnityEngine;

public class ModalCharInitSelectButton : MonoBehaviour
{
	internal delegate void CharInitOnClickDelegate(int charInitId, string displayNameEN, string displayNameJP);
	
	public UILabel NameLabel;
	
	internal CharInitElement MyElement;

	internal CharInitOnClickDelegate OnClickCallback;

	public void OnClick()
	{
		if (enabled && OnClickCallback != null)
		{
			OnClickCallback(MyElement.CharInitId, MyElement.DisplayNameEN, MyElement.DisplayNameJP);
		}
	}
}
