using UnityEngine;

/// <summary>
/// Performs an initializer task when the workspace is instantiated.
/// </summary>
public abstract class WorkspaceInitializer : MonoBehaviour
{
    public delegate void CompleteDelegate();

    internal string ProgressPercent = null;
    internal string ProgressText = null;

    /// <summary>
    /// Workspace sets this before calling Run. It must be invoked exactly once when the task
    /// finishes.
    /// </summary>
    public CompleteDelegate Complete = null;

    public abstract void Run();
}
