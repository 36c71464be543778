/*
 * Each frame, turns the object to face back toward the main camera, sharing its up axis.
 */
using UnityEngine;

public class Billboard : MonoBehaviour
{
	public void Update()
	{
		gameObject.transform.LookAt(gameObject.transform.position + (Camera.main.transform.rotation * Vector3.back), (Camera.main.transform.rotation * Vector3.up));
	}
}
