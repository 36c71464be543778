using UnityEngine;

/// <summary>
/// Sets the main camera's background color on startup
/// </summary>
public class SetCameraBGColorOnStartup : MonoBehaviour
{
    public Color BackgroundColor;

    public void Awake()
    {
        // Camera.main must exist when Awake runs, otherwise a NullReferenceException is thrown.
        Camera.main.backgroundColor = BackgroundColor;
    }
} // End of Class
