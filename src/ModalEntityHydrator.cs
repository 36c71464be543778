/*
 * Binds one list row to an Element. A non-null element fills the row and enables its button, while
 * null blanks the label, sets it to white and disables the button.
 */
using UnityEngine;

public class ModalEntityHydrator : MonoBehaviour
{
	public UILabel NameLabel;

	public ModalEntitySelectButton SelectButton;

	internal void Hydrate(Element element)
	{
		if (element != null)
		{
			element.PopuplateControlsOfHydrator(this);

			SelectButton.enabled = true;
		}
		else
		{
			ResetHydration();

			SelectButton.enabled = false;
		}

		SelectButton.MyElement = element;
	}

	private void ResetHydration()
	{
		NameLabel.text = string.Empty;
		NameLabel.color = Color.white;
	}
}
