/*
 * Loads one map into the scene as a coroutine run by the workspace. The subzone id comes from the
 * file name and selects the map's files, and all texture archives are cached. Layout parts, events
 * and points then become icon objects, and map pieces become meshes loaded one after another. A
 * counter is raised once per map piece before any load and lowered after each one, so the texture
 * cache is cleared when the last piece finishes. The completion callback runs at the end, or
 * straight after caching when there is no layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class MapElement : ConcreteElement
{
	/// <summary>
	/// Reports the map as not editable, matching ApplyChanges and ExtractFiles, which throw.
	/// </summary>
	internal override bool AllowEdit { get { return false; } }

	public MapElement (string path, string displayName, ClearDynamicDataHandler clearDynamicData)
		: base (path, displayName, clearDynamicData)
	{}

	internal override void Select (Action<Element> elementLoadCompleteCallback)
	{
		// The work runs as a coroutine on the workspace, so Select returns at once and the
		// callback marks when loading has finished.
		Workspace.Instance.StartCoroutine (SelectMap(elementLoadCompleteCallback));
	}

	internal IEnumerator SelectMap (Action<Element> elementLoadCompleteCallback)
	{
		var feedbackFormat = Localization.Get ("Feedback_Loading_Map");
		yield return Workspace.Instance.Feedback (string.Format (feedbackFormat, FilePath));
		
		var subzoneId = Path.GetFileNameWithoutExtension (FilePath);
		// The zone id is the first three characters of the file name, and its number is characters
		// 1 and 2; e.g. a name starting "m10" gives "m10" and 10. A name shorter than three
		// characters makes Substring throw, and non-digits there make int.Parse throw, ending the
		// coroutine.
		var zoneId = subzoneId.Substring (0, 3);
		var zoneIdInt = int.Parse (zoneId.Substring (1, 2));

		var files = DSFiles.Instance.GetMapDS (subzoneId);

		TextureCache.Instance.CacheTpf (files.GenericTextures);
		// Only the first four SpecificTextures entries are cached, so the array must hold at least
		// four.
		for (var i = 0; i < 4; i++)
		{
			TextureCache.Instance.CacheTpfs (files.SpecificTextures [i]);
		}
		TextureCache.Instance.CacheTpfs (files.ExtTpfs.ToArray());
		TextureCache.Instance.CacheTpfs (files.ExtTpfbhds.ToArray());

		yield return Workspace.Instance.Feedback (Localization.Get ("Feedback_Loading_Map_Layout"));

		if (files.Layout != null)
		{
			// The first pass over the parts counts map pieces and places entity and object icons
			// at each part's translation; meshes load in a later pass, after every icon and point
			// is placed.
			for (var i = 0; i < files.Layout.Parts.Length; i++)
			{
				var part = files.Layout.Parts [i];
				switch (files.Layout.Parts [i].Type)
				{
					case Msb_Parts.MsbPartType.MapPiece:
						{
							// Raised for every map piece before any mesh loads, so the count
							// reaches zero only after the last piece's decrement; e.g. three
							// pieces give 3, then 2, 1, 0, and the cache is cleared once.
							IncrementTextureCache ();
							break;
						}
					case Msb_Parts.MsbPartType.Entities:
						{
							var t = (GameObject)MonoBehaviour.Instantiate (Workspace.Instance.EntityIconTemplate, part.Translation, Quaternion.identity);
							// The part index in the name keeps icons distinct even when parts
							// share a name; e.g. part 5 named "x" becomes "[5] - x".
							t.name = string.Format ("[{0}] - {1}", i, files.Layout.Parts [i].Name);
							t.transform.parent = Workspace.Instance.EntityIconsRoot;
							break;
						}
					case Msb_Parts.MsbPartType.Objects:
						{
							var t = (GameObject)MonoBehaviour.Instantiate (Workspace.Instance.ObjectIconTemplate, part.Translation, Quaternion.identity);
							t.name = string.Format ("[{0}] - {1}", i, files.Layout.Parts [i].Name);
							t.transform.parent = Workspace.Instance.ObjectIconsRoot;
							break;
						}
				}
			}

			// Keep track of which points we've already instantiated
			var usedPoints = new List<Msb_Point> (); 
			for (int i = 0; i < files.Layout.Events.Length; i++)
			{
				var ev = files.Layout.Events [i];
				// Events with point index -1 get no icon and mark no point as used.
				if (ev.PointIndex == -1)
				{
					continue;
				}

				// Track the points...
				var p = files.Layout.Points [ev.PointIndex];
				// A point used by several events is added once per event and gets one icon per
				// event.
				usedPoints.Add (p);

				// Instantiate the onscreen icon
				switch (ev.Type)
				{
					case Msb_Event.EventType.Audio:
						{
							InstantiatePointData (ev.Name, p, Workspace.Instance.AudioIconsRoot, Workspace.Instance.AudioIconTemplate);
							break;
						}
					case Msb_Event.EventType.Particles:
						{
							InstantiatePointData (ev.Name, p, Workspace.Instance.ParticlesIconsRoot, Workspace.Instance.ParticlesIconTemplate);
							break;
						}
					case Msb_Event.EventType.PointLight:
						{
							InstantiatePointData (ev.Name, p, Workspace.Instance.LightIconsRoot, Workspace.Instance.LightIconTemplate);
							break;
						}
					default:
						{
							InstantiatePointData(ev.Name, p, Workspace.Instance.OtherIconsRoot, Workspace.Instance.OtherIconTemplate);
							break;
						}
				}
			}

			// Handle points which weren't included in a tracked event
			for (int i = 0; i < files.Layout.Points.Length; i++)
			{
				var p = files.Layout.Points [i];
				// Points already drawn for an event are skipped; List.Contains decides this, so
				// matching follows Msb_Point's equality.
				if (usedPoints.Contains (p))
				{
					continue;
				}
				InstantiatePointData (p.Name, p, Workspace.Instance.PointIconsRoot, Workspace.Instance.PointIconTemplate);
			}

			// The second pass loads only map-piece meshes; other part types already have their
			// icons.
			for (var i = 0; i < files.Layout.Parts.Length; i++)
			{
				var part = files.Layout.Parts [i];
				switch (part.Type)
				{
					case Msb_Parts.MsbPartType.MapPiece:
						{
							// The part's ModelIndex selects its model, and that model's name is
							// the key into PieceMeshes.
							var partModel = files.Layout.Models [part.ModelIndex];
							var partFlver = files.PieceMeshes [partModel.Name];

							var go = new GameObject ();
							go.name = partModel.Name;
							go.transform.parent = Workspace.Instance.MapPiecesRoot;
							go.transform.localPosition = part.Translation;
							go.transform.localEulerAngles = part.Euler;
							go.transform.localScale = part.Scale;

							Debug.Log (string.Format ("Loading Map Piece {0}", partModel.Name));
							var msg = Localization.Get ("Feedback_Loading_Map_MapPiece");
							var feedback = string.Format (msg, partModel.Name);
							yield return Workspace.Instance.Feedback (feedback);
							Messages.SendFeedback (feedback);

							// The flag is cleared only so that LoadUnityMesh, which refuses to start
							// while it is set, loads this piece; it sets the flag itself for the
							// load. Set again between pieces, it is cleared once all parts are done.
							UnitySingleton<UnityMeshInterop>.Instance.IsCurrentlyLoadingMesh = false;
							// Waiting on the nested coroutine makes the pieces load one at a time,
							// in part order.
							yield return Workspace.Instance.StartCoroutine (
								Workspace.Instance.MeshInterop.LoadUnityMesh (partFlver, Workspace.Instance.RootArchives, go, null, false, false));
							UnitySingleton<UnityMeshInterop>.Instance.IsCurrentlyLoadingMesh = true;

							DecrementTextureCache ();
							
							Workspace.Instance.AnimationController.PopulateAnimationList (null);

							// Only index 0 triggers focusing, so the camera moves only when the
							// first part in the layout is a map piece.
							if (i == 0)
							{
								Workspace.Instance.FocusCameraOn (go.GetComponentInChildren<SkinnedMeshRenderer> ());
							}

							break;
						}
				}
			}

			UnitySingleton<UnityMeshInterop>.Instance.IsCurrentlyLoadingMesh = false;
		}

		// Runs whether or not a layout existed; a null callback is allowed.
		if (elementLoadCompleteCallback != null)
		{
			elementLoadCompleteCallback (this);
		}
	}
	
	/// <summary>
	/// Spawns one icon at the point's position and rotation under the given root. Sphere and box
	/// regions also get a drawer sized from the point, while other point types get the bare icon.
	/// </summary>
	private static void InstantiatePointData (string name, Msb_Point point, Transform parent, GameObject iconTemplate)
	{
		var iconObject = (GameObject)MonoBehaviour.Instantiate (iconTemplate, point.Pos, Quaternion.identity);
		iconObject.name = name;
		iconObject.transform.parent = parent;
		iconObject.transform.localEulerAngles = point.Rot;
	
		switch (point.Type)
		{
			case Msb_Point.PointType.Sphere:
				{
					var drawOnly = iconObject.AddComponent<SphereDraw> ();
					drawOnly.Radius = point.Radius;
					Workspace.Instance.MapRegionCheckboxMonitor.Refresh ();
					break;
				}
			case Msb_Point.PointType.Box:
				{
					var drawOnly = iconObject.AddComponent<BoxDraw> ();
					drawOnly.Dimensions = point.Dimensions;
					// Moves the box up by half its height in world space, regardless of rotation;
					// e.g. a Dimensions.y of 4 lifts it by 2.
					drawOnly.transform.position += new Vector3 (0f, point.Dimensions.y / 2f, 0f);
					Workspace.Instance.MapRegionCheckboxMonitor.Refresh ();
					break;
				}
		}
	}

	/// <summary>
	/// Backing field for the map-piece counter; the property has only a setter, so reads use _tcrc
	/// directly.
	/// </summary>
	private int _tcrc;
	
	private int _textureCacheRefCount
	{ 
		set
		{
			_tcrc = value;
		}
	}
	
	private void IncrementTextureCache ()
	{
		_textureCacheRefCount = _tcrc + 1;
	}
	
	private void DecrementTextureCache ()
	{
		_textureCacheRefCount = _tcrc - 1;
		// The cache is cleared only when a decrement lands exactly on zero.
		if (_tcrc == 0)
		{
			TextureCache.Instance.ClearCache ();
		}
	}

	internal override void ExtractFiles (string customName)
	{
		throw new NotImplementedException ();
	}

	internal override void ApplyChanges ()
	{
		throw new NotImplementedException ();
	}
}
