/*
 * Scene-wide singleton holding the sphere and box template prefabs.
 */
using UnityEngine;

public class PrefabManager : UnitySingleton<PrefabManager> {
	public GameObject SphereTemplate;
	public GameObject BoxTemplate;
}
