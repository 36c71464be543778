/*
 * Drives the project popup. On "ProjectListChanged" it rebuilds the items from UserDataService,
 * with a localized add-new entry last, and turns a selection into creating or switching a project.
 * With a user element loaded, the workspace save check runs first and its callback discards that
 * element before the stored action. _waiting blocks further selections until the create or switch
 * step clears it.
 */
using UnityEngine;
using com.ootii.Messages;

public class SwitchProject : MonoBehaviour
{
	private const string _newProjectPopupItem = "ProjectList_AddNew";
	
	[SerializeField] private UIPopupList _popupList;
	
	private bool _initWorkaround = false;
	private bool _waiting = false;
	
	public void Awake()
	{
		MessageDispatcher.AddListener("ProjectListChanged", HandleProjectListChanged);
	}
	
	public void OnDestroy()
	{
		MessageDispatcher.RemoveListener("ProjectListChanged", HandleProjectListChanged);
	}
	
	private void HandleProjectListChanged(IMessage message)
	{
		_popupList.items.Clear();
		
		string[] projectNames = UnitySingleton<UserDataService>.Instance.GetAllProjectNames();
		
		for (int i = 0; i < projectNames.Length; i++)
		{
			_popupList.items.Add(projectNames[i]);
		}
		
		// With no projects, the add-new entry becomes the only item, and the next value change is
		// skipped once.
		if (_popupList.items.Count == 0)
		{
			_initWorkaround = true;
		}
		
		_popupList.items.Add(Localization.Get(_newProjectPopupItem));
	}
	
	public void HandlePopupListValueChanged()
	{
		// Consumes the single skip flagged when the list was empty.
		if (_initWorkaround)
		{
			_initWorkaround = false;
			return;
		}
		
		if (_waiting)
		{
			return;
		}
		
		if (UnitySingleton<Workspace>.Instance.LoadedElement is UserElement)
		{
			_waiting = true;
			
			// Compared with the localized text, since that is what the list item holds.
			if (_popupList.value == Localization.Get(_newProjectPopupItem))
			{
				// MyType is left at its default, Create, the first enum member, so only the create
				// callback needs setting.
				UnitySingleton<Workspace>.Instance.CheckForSavingCurrentElement(HandleSavePopup, new HandleSaveInfo() {CreateCallback = CreateNewProject});
			}
			else
			{
				UnitySingleton<Workspace>.Instance.CheckForSavingCurrentElement(HandleSavePopup, new HandleSaveInfo() {MyType = HandleSaveInfo.HSIType.Switch, SwitchCallback = SwitchProjects, Argument = _popupList.value});
			}
		}
		else
		{
			if (_popupList.value == Localization.Get(_newProjectPopupItem))
			{
				CreateNewProject();
			}
			else
			{
				SwitchProjects(_popupList.value);
			}
		}
	}
	
	void HandleSavePopup(bool saved, object arg)
	{
		// Runs whether or not the user saved: the element's dynamic data is destroyed and the
		// element cleared before the stored action.
		Destroy(UnitySingleton<Workspace>.Instance.LoadedElement.DynamicData);
		UnitySingleton<Workspace>.Instance.LoadedElement = null;
		
		HandleSaveInfo info = arg as HandleSaveInfo;
		if (info.MyType == HandleSaveInfo.HSIType.Create)
		{
			info.CreateCallback();
		}
		else if (info.MyType == HandleSaveInfo.HSIType.Switch)
		{
			info.SwitchCallback(info.Argument);
		}
	}

    void CreateNewProject()
    {
        UnitySingleton<UserDataService>.Instance.CreateProject(HandleProjectCreated);
    }
	
	/// <summary>
	/// Clears _waiting even when creation fails; the popup value changes only on success.
	/// </summary>
	void HandleProjectCreated(bool isOk, string projectName)
	{
		_waiting = false;
		
		if (isOk)
		{
			_popupList.value = projectName;
		}
	}
	
	void SwitchProjects(string projectName) 
	{
		_waiting = false;
		UnitySingleton<UserDataService>.Instance.SwitchToProject(projectName);
	}
	
	/// <summary>
	/// Carries the pending action through the save check's object argument.
	/// </summary>
	private class HandleSaveInfo
	{
		internal HSIType MyType;
		internal CreateNewProjectDelegate CreateCallback;
		internal SwitchProjectsDelegate SwitchCallback;
		internal string Argument;
		
		internal enum HSIType
		{
			Create,
			Switch
		}
	}
	
	private delegate void CreateNewProjectDelegate();
	private delegate void SwitchProjectsDelegate(string projectName);
}
