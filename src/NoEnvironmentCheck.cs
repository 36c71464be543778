/*
 * If no data directory has been set, destroys all active GameObjects and loads the level named in
 * LevelName.
 */
using UnityEngine;

public class NoEnvironmentCheck : MonoBehaviour
{
	public string LevelName;
	
	public void Awake()
	{
		if (string.IsNullOrEmpty(Environment.Instance.DarkSoulsDataDir))
		{
			var allObjects = FindObjectsOfType(typeof(GameObject));
			foreach (var o in allObjects)
				DestroyImmediate(o);
			
			Application.LoadLevel(LevelName);
		}
	}
}
