/*
 * Builds a three-axis gizmo mesh of six square pyramids, with colored arms along +X, +Y and +Z and
 * white arms along the negative axes. Awake combines the index-aligned _points and _colors arrays
 * with the _indices triangle list into one mesh and attaches it with a new renderer. Update scales
 * the tip of each colored arm outward. PositionLabel then projects that point through
 * _orientationCamera's render texture into a centered label position.
 */
using System.Linq;
using UnityEngine;

/// <summary>
/// After following directions of having a camera named "OrientationVisualizerCamera" with the following attached scripts, etc., you can
/// show a fun 3D model whose orientation matches the camera orientation.
/// </summary>
public class OrientationVisualizer : MonoBehaviour
{
	/// <summary>
	/// With these values, the small offset is 0.35 * 0.2 = 0.07 and the arm length is 3 * 0.2 =
	/// 0.6. Each pyramid's tip therefore sits 0.07 from the origin, and its 0.14-wide base square
	/// sits 0.6 out.
	/// </summary>
	private const float Scale = 0.2f;
	private const float BigScale = 3f;
	private const float SmallScale = 0.35f;

	[SerializeField] private Camera _orientationCamera;
	[SerializeField] private UILabel _xLabel;
	[SerializeField] private UILabel _yLabel;
	[SerializeField] private UILabel _zLabel;

	/// <summary>
	/// There are thirty vertices, five per arm: the tip first, then four base corners. Each heading
	/// names the axis side opposite to where the arm extends; for example, the Z- Facing arm
	/// extends toward +Z.
	/// </summary>
	private readonly Vector3[] _points = new[]
	{
		// Z+ Facing
		Vector3.back * SmallScale * Scale,
		Vector3.down * SmallScale * Scale + Vector3.left * SmallScale * Scale + Vector3.back * BigScale * Scale,
		Vector3.down * SmallScale * Scale + Vector3.right * SmallScale * Scale + Vector3.back * BigScale * Scale,
		Vector3.up * SmallScale * Scale + Vector3.right * SmallScale * Scale + Vector3.back * BigScale * Scale,
		Vector3.up * SmallScale * Scale + Vector3.left * SmallScale * Scale + Vector3.back * BigScale * Scale,

		// Z- Facing
		Vector3.forward * SmallScale * Scale,
		Vector3.up * SmallScale * Scale + Vector3.left * SmallScale * Scale + Vector3.forward * BigScale * Scale,
		Vector3.up * SmallScale * Scale + Vector3.right * SmallScale * Scale + Vector3.forward * BigScale * Scale,
		Vector3.down * SmallScale * Scale + Vector3.right * SmallScale * Scale + Vector3.forward * BigScale * Scale,
		Vector3.down * SmallScale * Scale + Vector3.left * SmallScale * Scale + Vector3.forward * BigScale * Scale,

		// X+ Facing
		Vector3.left * SmallScale * Scale,
		Vector3.down * SmallScale * Scale + Vector3.forward * SmallScale * Scale + Vector3.left * BigScale * Scale,
		Vector3.down * SmallScale * Scale + Vector3.back * SmallScale * Scale + Vector3.left * BigScale * Scale,
		Vector3.up * SmallScale * Scale + Vector3.back * SmallScale * Scale + Vector3.left * BigScale * Scale,
		Vector3.up * SmallScale * Scale + Vector3.forward * SmallScale * Scale + Vector3.left * BigScale * Scale,

		// X- Facing
		Vector3.right * SmallScale * Scale,
		Vector3.up * SmallScale * Scale + Vector3.forward * SmallScale * Scale + Vector3.right * BigScale * Scale,
		Vector3.up * SmallScale * Scale + Vector3.back * SmallScale * Scale + Vector3.right * BigScale * Scale,
		Vector3.down * SmallScale * Scale + Vector3.back * SmallScale * Scale + Vector3.right * BigScale * Scale,
		Vector3.down * SmallScale * Scale + Vector3.forward * SmallScale * Scale + Vector3.right * BigScale * Scale,

		// Y+ Facing
		Vector3.down * SmallScale * Scale,
		Vector3.forward * SmallScale * Scale + Vector3.left * SmallScale * Scale + Vector3.down * BigScale * Scale,
		Vector3.forward * SmallScale * Scale + Vector3.right * SmallScale * Scale +  Vector3.down * BigScale * Scale,
		Vector3.back * SmallScale * Scale + Vector3.right * SmallScale * Scale + Vector3.down * BigScale * Scale,
		Vector3.back * SmallScale * Scale + Vector3.left * SmallScale * Scale + Vector3.down * BigScale * Scale,

		// Y- Facing
		Vector3.up * SmallScale * Scale,
		Vector3.back * SmallScale * Scale + Vector3.left * SmallScale * Scale + Vector3.up * BigScale * Scale,
		Vector3.back * SmallScale * Scale + Vector3.right * SmallScale * Scale + Vector3.up * BigScale * Scale,
		Vector3.forward * SmallScale * Scale + Vector3.right * SmallScale * Scale + Vector3.up * BigScale * Scale,
		Vector3.forward * SmallScale * Scale + Vector3.left * SmallScale * Scale + Vector3.up * BigScale * Scale
	};

	/// <summary>
	/// Holds one color per vertex, in the same order as _points, so both arrays must stay the same
	/// length. Colored arms get a pale tip and a full-color base.
	/// </summary>
	private readonly Color[] _colors = new[]
	{
		// Z+ Facing
		Color.white,
		Color.white,
		Color.white,
		Color.white,
		Color.white,

		// Z- Facing
		new Color(0.75f, 0.75f, 1f),
		Color.blue,
		Color.blue,
		Color.blue,
		Color.blue,

		// X+ Facing
		Color.white,
		Color.white,
		Color.white,
		Color.white,
		Color.white,

		// X- Facing
		new Color(1f, 0.75f, 0.75f),
		Color.red,
		Color.red,
		Color.red,
		Color.red,

		// Y+ Facing
		Color.white,
		Color.white,
		Color.white,
		Color.white,
		Color.white,

		// Y- Facing
		new Color(0.75f, 1f, 0.75f),
		Color.green,
		Color.green,
		Color.green,
		Color.green
	};

	/// <summary>
	/// Each arm uses eighteen indices: four side triangles from the tip to each base edge, then two
	/// triangles that close the base. Each arm's block is offset by five from the previous one.
	/// </summary>
	private readonly int[] _indices = new[]
	{
		// Z+ Facing
		0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 1,
		1, 3, 2, 3, 1, 4,

		// Z- Facing
		5, 6, 7, 5, 7, 8, 5, 8, 9, 5, 9, 6,
		6, 8, 7, 8, 6, 9,

		// X+ Facing
		10, 11, 12, 10, 12, 13, 10, 13, 14, 10, 14, 11,
		11, 13, 12, 13, 11, 14,

		// X- Facing
		15, 16, 17, 15, 17, 18, 15, 18, 19, 15, 19, 16,
		16, 18, 17, 18, 16, 19,

		// Y+ Facing
		20, 21, 22, 20, 22, 23, 20, 23, 24, 20, 24, 21,
		21, 23, 22, 23, 21, 24,

		// Y- Facing
		25, 26, 27, 25, 27, 28, 25, 28, 29, 25, 29, 26, 
		26, 28, 27, 28, 26, 29
	};

	public void Awake()
	{
		var mesh = new Mesh();
		mesh.vertices = _points;
		mesh.triangles = _indices;
		mesh.colors = _colors;

		var material = new Material(Shader.Find("Vertex Color"));

		var meshfilter = gameObject.AddComponent<MeshFilter>();
		meshfilter.sharedMesh = mesh;

		var renderer = gameObject.AddComponent<MeshRenderer>();
		renderer.sharedMaterial = material;
	}

	public void Update()
	{
		// The tip of each colored arm is scaled by 10. For example, _points[5] at (0, 0, 0.07)
		// becomes (0, 0, 0.7), just past the blue arm's base at 0.6.
		const int multiplier = 10;

		PositionLabel(_zLabel, _points[5] * multiplier);
		PositionLabel(_xLabel, _points[15] * multiplier);
		PositionLabel(_yLabel, _points[25] * multiplier);
	}

	private void PositionLabel(UILabel label, Vector3 worldPosition)
	{
		// With a target texture, screen coordinates are in that texture's pixels, so dividing by
		// its size gives viewport values from 0 to 1.
		var screenPoint = _orientationCamera.WorldToScreenPoint(worldPosition);
		var xViewport = screenPoint.x / _orientationCamera.targetTexture.width;
		var yViewport = screenPoint.y / _orientationCamera.targetTexture.height;
		// The viewport square is mapped to minDimension pixels centered on zero, and half uses
		// integer division. For example, a 1280x720 screen gives 720 and 360, so viewport (0.75,
		// 0.5) becomes (180, 0).
		var minDimension = Mathf.Min(Screen.width, Screen.height);
		var half = minDimension / 2;

		label.transform.localPosition = new Vector3(xViewport * minDimension - half, yViewport * minDimension - half, 0);
	}
}
