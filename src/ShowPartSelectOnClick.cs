/*
 * On click, opens the part picker with this button's list type, the selected gender and a part
 * root. A confirmed choice goes to LoadPart along with the root taken back from arg.
 */
using System;

using UnityEngine;

public class ShowPartSelectOnClick : MonoBehaviour
{
	[SerializeField]
	private LoadPart _loadPart;
	[SerializeField]
	private CosplaySexToggle _sexSelectPopup;
	[SerializeField]
	private ModalPartListPopulator.ElementListType _partListType;
	[SerializeField]
	private Transform _partRoot;
	
	
	public void OnClick()
	{
		UnitySingleton<PartSelect>.Instance.Show(
			HandlePartSelect,
			HandleVerifyPart,
			_partListType,
			_sexSelectPopup.SelectedGender,
			null,
			_partRoot);
	}
	
	private void HandlePartSelect(bool isOk, string filePath, PartDisplayData displayData, object arg)
	{
		if (isOk)
		{
			_loadPart.Load(filePath, displayData, arg as Transform, _partListType, HandleLoadComplete);
		}
	}
	
	/// <summary>
	/// Invokes the callback that LoadPart supplies with the loaded element, only when a callback
	/// was given.
	/// </summary>
	private void HandleLoadComplete(Element obj, Action<Element> loadCompleteCallback)
	{
		if (loadCompleteCallback != null)
			loadCompleteCallback(obj);
	}
	
	/// <summary>
	/// Accepts every part without checking it.
	/// </summary>
	private bool HandleVerifyPart(string filePath, PartDisplayData displayData)
	{
		return true;
	}
}
