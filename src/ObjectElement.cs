/*
 * Loads a single object's mesh and textures into the scene as a workspace coroutine, and exports
 * that object's archive entries under a user-chosen name. SelectObject derives the object id from
 * the file name, caches the texture archives, loads the mesh under ObjectsRoot and stores the root
 * as DynamicData. ExtractFiles reads the object id back from DynamicData's name, so it needs a
 * finished load first. It writes archive entries to one directory and exception textures to
 * another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DSMapLoader;

public class ObjectElement : ConcreteElement
{
	private ObjFiles _files;
	
	internal ObjFiles Files { get { return _files; } }

	public ObjectElement (string path, string displayName, ClearDynamicDataHandler clearDynamicData)
		: base (path, displayName, clearDynamicData)
	{}

	internal override void Select (Action<Element> elementLoadCompleteCallback)
	{
		Workspace.Instance.StartCoroutine(SelectObject (elementLoadCompleteCallback));
	}

	internal IEnumerator SelectObject (Action<Element> elementLoadCompleteCallback)
	{
		var feedbackFormat = Localization.Get ("Feedback_Loading_Object");
		yield return Workspace.Instance.Feedback (string.Format (feedbackFormat, FilePath));

		var ext = Path.GetExtension (FilePath).ToLower ();

		string objId;
		if (ext == ".dcx")
		{
			// For a .dcx name two extensions are stripped, e.g. "o1234.objbnd.dcx" becomes
			// "o1234".
			objId = Path.GetFileNameWithoutExtension (Path.GetFileNameWithoutExtension (FilePath));
		}
		else
		{
			objId = Path.GetFileNameWithoutExtension (FilePath);
		}
		_files = DSFiles.Instance.GetObjDS (objId);

		// The object's own Tpf is optional; the external lists are cached either way.
		if (_files.Textures != null)
		{
			TextureCache.Instance.CacheTpf (_files.Textures);
		}
		TextureCache.Instance.CacheTpfs (_files.ExtTpfs.ToArray());
		TextureCache.Instance.CacheTpfs (_files.ExtTpfbhds.ToArray());

		var go = new GameObject (objId);
		go.transform.parent = Workspace.Instance.ObjectsRoot;
		go.transform.position = Vector3.zero;
		go.transform.rotation = Quaternion.identity;
		go.transform.localScale = Vector3.one;
		yield return Workspace.Instance.StartCoroutine (
			Workspace.Instance.MeshInterop.LoadUnityMesh (_files.Mesh, Workspace.Instance.RootArchives, go, null, true, false));
		// Cleared only after the awaited mesh load, so the cached textures stay available during
		// it.
		TextureCache.Instance.ClearCache ();
		
		Workspace.Instance.AnimationController.PopulateAnimationList (null);
		
		Workspace.Instance.FocusCameraOn (go.transform);

		// ExtractFiles uses this object's name as the object id, so renaming it changes what gets
		// exported.
		DynamicData = go;

		if (elementLoadCompleteCallback != null)
		{
			elementLoadCompleteCallback (this);
		}
	}

	internal override void ExtractFiles (string customName)
	{
		string extDir, flverDir;
		UnitySingleton<UserDataService>.Instance.PrepareDirectoriesForUserObj (customName, out flverDir, out extDir);

		var objectId = DynamicData.name;

		int rootArchive;
		// The lookup returns the archive folder and the index of the root archive holding it; the
		// objbnd path is that folder plus the object id.
		string basePath = FileLookup.Lookup ("obj", out rootArchive);
		var objBnd = Workspace.Instance.RootArchives [rootArchive].GetFile<Bnd> (basePath + objectId + ".objbnd");

		var originalBaseName = string.Empty;
		// Finds the base name of the entry with Id 200. One extension is removed, and a second
		// only for .dcx names, which also ends the search; e.g. "x.flver.dcx" yields "x". If no
		// entry has Id 200 the name stays empty, and the Replace calls below then throw
		// ArgumentException.
		for (var i = 0; i < objBnd.Entries.Count; i++)
		{
			var e = objBnd.Entries[i];
			if (e.Id != 200)
			{
				continue;
			}
			originalBaseName = Path.GetFileNameWithoutExtension (e.Name);
			if (Path.GetExtension (e.Name).ToLower () == ".dcx")
			{
				originalBaseName = Path.GetFileNameWithoutExtension (originalBaseName);
				break;
			}
		}

		// Export non-texture files
		Flver originalFlver = null;
		for (var i = 0; i < objBnd.Entries.Count; i++)
		{
			var e = objBnd.Entries[i];
			var fileDouble = Path.GetFileName (e.Name);
			if (Path.GetExtension (fileDouble).ToLower () == ".dcx")
			{
				fileDouble = Path.GetFileNameWithoutExtension (fileDouble);
			}
			// The Id 200 entry is also read as a Flver, which the exception-texture step needs
			// afterward.
			if (e.Id == 200)
			{
				originalFlver = objBnd.GetFile<Flver> (e.Id);
			}

			var fileType = Path.GetExtension (fileDouble).ToLower ();
			// Every non-.tpf entry is written to flverDir, with the original base name in its file
			// name swapped for customName; FileMode.Create overwrites existing files.
			if (fileType != ".tpf")
			{
				using (var fs = new FileStream (Path.Combine (flverDir, fileDouble.Replace(originalBaseName, customName)), FileMode.Create, FileAccess.Write))
				{
					objBnd.SerializeEntry (e.Id, fs);
				}
			}
		}

		// Export Textures
		ExtractTextures (rootArchive, basePath, originalBaseName, objectId, customName, flverDir);

		// This check comes after both exports, so those files are already written when the method
		// stops here.
		if (originalFlver == null)
		{
			Debug.LogError ("Empty flver while extracting obj!");
			return;
		}

		// Process exception textures
		var exceptions = DSFiles.Instance.GetObjExceptionData (objectId, originalFlver);
		for (var i = 0; i < exceptions.Count; i++)
		{
			var texture = exceptions [i];
			texture.ExtractToDir (extDir);
		}
	}
	
	private void ExtractTextures (int rootArchive, string basePath, string baseName, string objId, string nameFormat, string outDir)
	{
		var objBnd = Workspace.Instance.RootArchives [rootArchive].GetFile<Bnd> (basePath + objId + ".objbnd");
		if (objBnd == null)
		{
			return;
		}

		// nameFormat is used as a format string with the base name as its argument, e.g. "my_{0}"
		// and "x" give "my_x". A name without placeholders is used as is, and unbalanced braces
		// throw FormatException.
		var formattedName = string.Format (nameFormat, baseName);
		for (var i = 0; i < objBnd.Entries.Count; i++)
		{
			var e = objBnd.Entries[i];
			var fileDouble = Path.GetFileName (e.Name);
			if (Path.GetExtension (fileDouble).ToLower () == ".dcx")
			{
				fileDouble = Path.GetFileNameWithoutExtension (fileDouble);
			}
			var fileType = Path.GetExtension (fileDouble).ToLower ();
			if (fileType != ".tpf")
			{
				continue;
			}

			using (var fs = new FileStream (Path.Combine (outDir, fileDouble.Replace(baseName, formattedName)), FileMode.Create, FileAccess.Write))
			{
				objBnd.SerializeEntry (e.Id, fs);
			}
		}
	}

	internal override void ApplyChanges ()
	{
		throw new NotImplementedException ();
	}
}
