/*
 * Gives each component type T one shared instance. Instance returns the cached one, otherwise
 * finds one in the scene, otherwise creates it on a hidden DontSave object. Awake keeps the first
 * instance and destroys the game object of any later one. OnDestroy clears the cache only for the
 * kept instance.
 */
using UnityEngine;

/// <summary>
/// http://wiki.unity3d.com/index.php?title=Toolbox
/// </summary>
public class UnitySingleton<T> : MonoBehaviour where T : Component
{
    private static T _instance;

    public static T Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType(typeof(T)) as T;

                if (_instance == null)
                {
                    Debug.LogWarning("Singleton created via code: " + typeof(T));
                    var obj = new GameObject();
                    obj.hideFlags = HideFlags.DontSave;
                    // AddComponent runs Awake before _instance is assigned here, so Awake already
                    // claims the new component as the instance.
                    _instance = obj.AddComponent<T>();
                }
            }

            return _instance;
        }
    } // End of Function

    public virtual void Awake()
    {
        DontDestroyOnLoad(gameObject);

        if (_instance == null)
        {
            _instance = this as T;
        }
        else
        {
            Destroy(gameObject);
        }
    } // End of Function

    public virtual void OnDestroy()
    {
        if (_instance == this) {
            _instance = null;
        }
    } // End of Function
} // End of UnitySingleton (uSharpZip)
