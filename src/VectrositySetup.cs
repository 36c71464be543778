/*
 * At start, binds the vector-line canvas to the main camera and sets its plane distance.
 */
using UnityEngine;

using Vectrosity;

public class VectrositySetup : MonoBehaviour
{
	[SerializeField]
	private float _planeDistance = 0.40f;
	
	public void Start()
	{
		VectorLine.SetCanvasCamera(Camera.main);
		VectorLine.canvas.planeDistance = _planeDistance;
	}
}
