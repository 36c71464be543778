/*
 * Keeps a label in step with the active project by rereading its name from UserDataService on each
 * "SwitchProject" message.
 */
using UnityEngine;
using com.ootii.Messages;

public class ProjectNameUpdate : MonoBehaviour
{
	[SerializeField] private UILabel Label;
	
	public void Awake()
	{
		MessageDispatcher.AddListener("SwitchProject", HandleSwitchProject);
	}
	
	public void OnDestroy()
	{
		MessageDispatcher.RemoveListener("SwitchProject", HandleSwitchProject);
	}
	
	private void HandleSwitchProject(IMessage message)
	{
		Label.text = UnitySingleton<UserDataService>.Instance.ActiveProjectName;
	}
}
