/*
 * On each "ElementLoaded" message, focuses the workspace camera on a preset target chosen by the
 * loaded element's type. Cosplay elements use one target, weapon and user weapon elements another,
 * and anything else, including no element, uses the default.
 */
using UnityEngine;
using com.ootii.Messages;

public class FocusCameraOnLoadedElement : MonoBehaviour
{
	[SerializeField] private Transform _defaultCamTarget;
	[SerializeField] private Transform _cosplayCamTarget;
	[SerializeField] private Transform _itemCamTarget;
	
	public void Awake()
	{
		// Added in Awake and removed in OnDestroy, so no handler of a destroyed object stays
		// registered.
		MessageDispatcher.AddListener("ElementLoaded", HandleElementLoaded);
	}
	
	public void OnDestroy()
	{
		MessageDispatcher.RemoveListener("ElementLoaded", HandleElementLoaded);
	}
	
	private void HandleElementLoaded(IMessage message)
	{
		Element loadedElement = UnitySingleton<Workspace>.Instance.LoadedElement;
		if (loadedElement is CosplayElement)
		{
			UnitySingleton<Workspace>.Instance.FocusCameraOn(_cosplayCamTarget);
		}
		else if (loadedElement is WeaponElement || loadedElement is UserWeaponElement)
		{
			UnitySingleton<Workspace>.Instance.FocusCameraOn(_itemCamTarget);
		}
		else
		{
			UnitySingleton<Workspace>.Instance.FocusCameraOn(_defaultCamTarget);
		}
	}
}
