/*
 * Sets the main camera's background to TargetColor each time the workspace reports that it has
 * loaded.
 */
using UnityEngine;

public class SetCameraBGColorAfterLoad : MonoBehaviour
{
    public Color TargetColor;

    public void Start()
    {
        UnitySingleton<Workspace>.Instance.OnWorkspaceLoaded += HandleWorkspaceLoaded;
    }

    void HandleWorkspaceLoaded()
    {
        Camera.main.backgroundColor = TargetColor;
    }
}
