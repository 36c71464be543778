/*
 * Manages user projects, which map game file paths to replacement folders the user made, and the
 * folders those replacements live in under the workspace's custom data path. Projects load from
 * .dsmproj files the first time UserProjects is read, and projects.meta remembers which project
 * was active between runs. When a loaded element enters edit mode, a chain of dialogs starts:
 * HandleElementModeChanged, then HandleTextInput, sometimes HandleElementSelect, and finally
 * SelectTarget. SelectTarget extracts the element's files, records the replacement and saves the
 * project. Saving game data takes three calls in order: PrepareActiveProjectForSaving writes temp
 * files, GetAllReplacements hands out the map from game path to temp file, and
 * CleanupTempSavingFiles deletes those files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ICSharpCode.SharpZipLib.Tar;
using com.ootii.Messages;
using DSMapLoader;

/// <summary>
/// Singleton that owns the project list and the active project. Other methods reach project state
/// through UserProjects and _activeProject, so the load from disk runs before any of them uses a
/// project.
/// </summary>
internal class UserDataService : UnitySingleton<UserDataService> {
    /// <summary>
    /// Callback passed to CreateProject(callback). It gets whether the name dialog was confirmed
    /// and the entered name, and it is called on cancel as well.
    /// </summary>
    internal delegate void CreateProjectDelegate(bool isOk, string projName);

    /// <summary>
    /// Carries the chosen custom name and the element being converted through the ElementSelect
    /// dialog. The dialog hands it back untyped as the arg of HandleElementSelect.
    /// </summary>
    private class ElementSelectInfo
    {
        internal ConcreteElement LoadedElement;
        internal string ElementName;
    }

    /// <summary>
    /// Project names are found by counting up from 0 until no project file with that name exists.
    /// </summary>
    internal const string DefaultProjectNameFormat = "MyProject_{0}";
    /// <summary>
    /// Names for new element folders, counted up in HandleElementModeChanged until no folder with
    /// that name exists.
    /// </summary>
    private const string DefaultDataNameFormat = "MyData_{0}";
    /// <summary>
    /// Holds the active project's name as one BinaryWriter string. An empty string means no project
    /// is remembered.
    /// </summary>
    private const string PreviousProjectFilename = "projects.meta";
    private const string ProjectExtension = ".dsmproj";

    private const string ProjectDirName = "proj";
    private const string ChrDirName = "chr";
    private const string ObjDirName = "obj";
    private const string PartDirName = "part";

    /// <summary>
    /// Subfolder names inside each user entry folder. Character entries have mesh, animation and
    /// extra folders; object and part entries have mesh and extra folders.
    /// </summary>
    private const string ChrMeshDirName = "chr";
    private const string ChrAnimDirName = "ani";
    private const string ChrExtraDirName = "ext";
    private const string ObjMeshDirName = "obj";
    private const string ObjExtraDirName = "ext";
    private const string PartMeshDirName = "part";
    private const string PartExtraDirName = "ext";

    /// <summary>
    /// Text index in the arb folder. Each line is read as a game path and a file name separated by
    /// a space.
    /// </summary>
    private const string ArbTocFilename = "arb.toc";
    private const string ArbDirName = "arb";
    /// <summary>
    /// Folder under the system temp path that holds the files built for saving.
    /// CleanupTempSavingFiles deletes it along with everything in it.
    /// </summary>
    private const string TempDirName = "DSMODT_Temp";

    /// <summary>
    /// Returned by _activeProject while the project list is empty. SerializeActiveProject never
    /// writes it, and EnsureActiveProjectIsEditable swaps it for a real project before an edit is
    /// recorded.
    /// </summary>
    private readonly UserProject DefaultProject = new UserProject()
    { 
        Name = "Default Project",
    };

    /// <summary>
    /// Public field assigned outside this class. SelectTarget and ChangeReplacement rebuild and
    /// highlight its lists, so it must be set before either runs.
    /// </summary>
    public EntityListPopulator EntityPopulator;

    /// <summary>
    /// True from the moment edit mode starts a conversion until the dialog chain ends, whether it
    /// ends by confirm or by cancel.
    /// </summary>
    internal bool IsConvertingToUserElement = false;

    /// <summary>
    /// Recomputed on every read from the Workspace singleton's custom data path, so it follows any
    /// change of workspace.
    /// </summary>
    private string ProjectsPath { get { return Path.Combine(UnitySingleton<Workspace>.Instance.WorkspaceCustomDataPath, ProjectDirName); } }

    internal static string ChrsPath { get { return Path.Combine(UnitySingleton<Workspace>.Instance.WorkspaceCustomDataPath, ChrDirName); } }
    internal static string ObjsPath { get { return Path.Combine(UnitySingleton<Workspace>.Instance.WorkspaceCustomDataPath, ObjDirName); } }
    internal static string PartsPath { get { return Path.Combine(UnitySingleton<Workspace>.Instance.WorkspaceCustomDataPath, PartDirName); } }
    internal static string ArbsPath { get { return Path.Combine(UnitySingleton<Workspace>.Instance.WorkspaceCustomDataPath, ArbDirName); } }

    /// <summary>
    /// Set once by PrepareActiveProjectForSaving to the system temp path joined with TempDirName,
    /// then reused.
    /// </summary>
    private string _tempPath;
    /// <summary>
    /// Map from game path to temp file path for the current save. It stays null until
    /// PrepareActiveProjectForSaving first runs.
    /// </summary>
    private Dictionary<string, string> _tempFiles;

    /// <summary>
    /// Null until UserProjects is first read, which fills it from disk once. Later project
    /// additions go straight into this list.
    /// </summary>
    private List<UserProject> _userProjects;
    private List<UserProject> UserProjects
    {
        get
        {
            if (_userProjects == null)
            {
                // The folder is created first so that GetFiles below has a folder to scan on the
                // first run.
                if (!Directory.Exists(ProjectsPath))
                {
                    Directory.CreateDirectory(ProjectsPath);
                }

                _userProjects = new List<UserProject>();
                // Each .dsmproj file becomes one project named after its file name without the
                // extension. The name is set before Deserialize runs.
                string[] projectFiles = Directory.GetFiles(ProjectsPath, "*" + ProjectExtension);
                foreach (string projFile in projectFiles)
                {
                    UserProject userProject = new UserProject();
                    userProject.Name = Path.GetFileNameWithoutExtension(projFile);
                    using (FileStream fs = new FileStream(projFile, FileMode.Open, FileAccess.Read))
                    {
                        userProject.Deserialize(fs);
                    }
                    _userProjects.Add(userProject);
                }
                // Listeners are told about the new list before the remembered project is restored
                // below.
                MessageDispatcher.SendMessage("ProjectListChanged");

                string prevProjFile = Path.Combine(ProjectsPath, PreviousProjectFilename);
                if (File.Exists(prevProjFile))
                {
                    string projectName;
                    using (FileStream fs = new FileStream(prevProjFile, FileMode.Open, FileAccess.Read))
                    {
                        using (BinaryReader br = new BinaryReader(fs))
                        {
                            projectName = br.ReadString();
                        }
                    }

                    // An empty stored name, as written when the remembered project was gone,
                    // leaves the first loaded project active through _activeProject.
                    if (!string.IsNullOrEmpty(projectName))
                    {
                        bool wasLoaded = false;
                        for (int i = 0; i < _userProjects.Count; i++)
                        {
                            UserProject proj = _userProjects[i];
                            if (proj.Name == projectName)
                            {
                                wasLoaded = true;
                                // Passes false because the stored name is the one being restored,
                                // so projects.meta needs no rewrite.
                                SwitchToProject(proj, false);
                                break;
                            }
                        }

                        // The remembered name matches no project file, so the stored name is
                        // cleared and the next run skips this lookup.
                        if (!wasLoaded)
                        {
                            WritePrevProject(string.Empty);
                        }
                    }
                }
            }

            return _userProjects;
        }
    }

    private UserProject _internalActiveProject;
    /// <summary>
    /// Reading this forces the project load. With no projects it yields DefaultProject; otherwise a
    /// null selection falls back to the first loaded project.
    /// </summary>
    private UserProject _activeProject
    {
        get
        {
            if (UserProjects.Count == 0)
            {
                return DefaultProject;
            }

            if (_internalActiveProject == null)
            {
                _internalActiveProject = UserProjects[0];
            }
            return _internalActiveProject;
        }
        // Only stores the field. SwitchToProject is what remembers the choice in projects.meta and
        // broadcasts it.
        set
        {
            _internalActiveProject = value;
        }
    }

    internal string ActiveProjectName { get { return _activeProject.Name; } }

    public override void Awake()
    {
        base.Awake();

        // OnDestroy removes this listener, so adding and removing stay paired over the singleton's
        // lifetime.
        MessageDispatcher.AddListener("ElementModeChanged", HandleElementModeChanged);
    }

    public override void OnDestroy()
    {
        MessageDispatcher.RemoveListener("ElementModeChanged", HandleElementModeChanged);
    }

    /// <summary>
    /// Starts a conversion only when the workspace is in Edit mode with a ConcreteElement loaded.
    /// Any other element or mode is ignored.
    /// </summary>
    private void HandleElementModeChanged(IMessage m)
    {
        Element loadedElement = UnitySingleton<Workspace>.Instance.LoadedElement;
        if (UnitySingleton<Workspace>.Instance.Mode == Workspace.ElementMode.Edit &&
            loadedElement is ConcreteElement)
        {
            IsConvertingToUserElement = true;

            // Edits are never recorded into DefaultProject. A new numbered project is created and
            // switched to first.
            if (_activeProject == DefaultProject)
            {
                EnsureActiveProjectIsEditable();
            }

            string entryDirName = GetRootPathForLoadedElement();

            int dataVer = 0;
            string dataName;
            // Picks the first free folder name under the root. For example, if MyData_0 and
            // MyData_1 exist, MyData_2 is offered.
            while (true)
            {
                dataName = string.Format(DefaultDataNameFormat, dataVer);
                if (Directory.Exists(Path.Combine(entryDirName, dataName)))
                {
                    ++dataVer;
                }
                else
                {
                    break;
                }
            }

            // The loaded element goes along as the dialog arg, so HandleTextInput gets it back
            // without reading Workspace again.
            UnitySingleton<TextInput>.Instance.Show(HandleTextInput, Localization.Get("NewElement_SelectNameMessage"), dataName, Localization.Get("NewElement_SelectNameTitle"), loadedElement, VerifyElementNameInput);
        }
    }

    /// <summary>
    /// Maps the loaded element type to the custom data folder where its entries live. Weapons and
    /// armour go under the part folder. Any other type returns an empty string.
    /// </summary>
    private string GetRootPathForLoadedElement()
    {
        string entryDirName = string.Empty;

        Element loadedElement = UnitySingleton<Workspace>.Instance.LoadedElement;
        if (loadedElement is WeaponElement || loadedElement is ArmourElement)
        {
            entryDirName = PartsPath;
        }
        else if (loadedElement is CharacterElement)
        {
            entryDirName = ChrsPath;
        }
        else if (loadedElement is ObjectElement)
        {
            entryDirName = ObjsPath;
        }

        // With an empty root, callers combine only the entry name, and Path.Combine leaves that as
        // a relative path.
        if (string.IsNullOrEmpty(entryDirName))
        {
            Debug.LogError("Unreachable: Current element is not editable");
            entryDirName = string.Empty;
        }
        return entryDirName;
    }

    /// <summary>
    /// Checks the characters first, then checks that no folder with this name exists under the
    /// element's root. Each failure sends a feedback message.
    /// </summary>
    private bool VerifyElementNameInput(string input)
    {
        bool isValid = !string.IsNullOrEmpty(input);

        char[] invalidPathChars = Path.GetInvalidFileNameChars();
        foreach (char c in invalidPathChars)
        {
            // Replace changes the string only when c occurs in it, so any difference marks a
            // forbidden character.
            string stripped = input.Replace(c, '\0');
            if (input != stripped)
            {
                Messages.SendFeedback(Localization.Get("TextInput_InvalidName"));
                Debug.LogWarning(string.Format("Invalid Name Input: {0}", input));
                return false;
            }
        }

        string entryDirName = GetRootPathForLoadedElement();
        // A folder with this name under the element's root also makes the name invalid.
        isValid &= !Directory.Exists(Path.Combine(entryDirName, input));
        if (!isValid)
        {
            Messages.SendFeedback(Localization.Get("TextInput_NameInUse"));
        }
        return isValid;
    }

    /// <summary>
    /// On confirm, if the active project already replaces the element's own game path, a different
    /// target must be chosen. Otherwise the element replaces its own game path directly.
    /// </summary>
    private void HandleTextInput(bool isOk, string text, object arg)
    {
        if (isOk)
        {
            ConcreteElement loadedElement = arg as ConcreteElement;

            UserEntryInfo replFileInfo;
            if (_activeProject.TryGetReplacement(loadedElement.FilePath, out replFileInfo))
            {
                // Only weapons go on to the target picker. Any other type whose path is already
                // replaced ends the conversion with no change recorded.
                bool needReplace = false;
                ModalEntityListPopulator.ElementListType type = ModalEntityListPopulator.ElementListType.Character;
                if (loadedElement is WeaponElement)
                {
                    type = ModalEntityListPopulator.ElementListType.Weapon;
                    needReplace = true;
                }
                else
                {
                    Debug.LogWarning("Unsupported element type for editing");
                }

                if (needReplace)
                {
                    UnitySingleton<ElementSelect>.Instance.Show(HandleElementSelect, VerifyElementSelect, type, Localization.Get("ElementSelect_InUseMessage"),
                        new ElementSelectInfo()
                        {
                            ElementName = text,
                            LoadedElement = loadedElement,
                        });
                }
                else
                {
                    IsConvertingToUserElement = false;
                }
            }
            else
            {
                SelectTarget(loadedElement, text, loadedElement.FilePath);
                IsConvertingToUserElement = false;
            }
        }
        else
        {
            // Cancelling the name dialog returns the workspace to View mode and ends the
            // conversion.
            UnitySingleton<Workspace>.Instance.Mode = Workspace.ElementMode.View;
            IsConvertingToUserElement = false;
        }
    }

    /// <summary>
    /// Rejects a target the active project already replaces, and names the existing custom folder
    /// in the feedback.
    /// </summary>
    private bool VerifyElementSelect(string selectedFilePath)
    {
        string replacement;
        bool hasReplacement = UnitySingleton<UserDataService>.Instance.TryGetReplacement(selectedFilePath, out replacement);
        if (hasReplacement)
        {
            Messages.SendFeedback(string.Format(Localization.Get("ElementSelect_ReplacementExists"), replacement));
        }
        return !hasReplacement;
    }

    /// <summary>
    /// IsConvertingToUserElement is cleared on both confirm and cancel. Cancel also returns the
    /// workspace to View mode.
    /// </summary>
    private void HandleElementSelect(bool isOk, string selectedFilePath, object arg)
    {
        if (isOk)
        {
            ElementSelectInfo objectPair = arg as ElementSelectInfo;
            SelectTarget(objectPair.LoadedElement, objectPair.ElementName, selectedFilePath);
        }
        else
        {
            UnitySingleton<Workspace>.Instance.Mode = Workspace.ElementMode.View;
        }
        IsConvertingToUserElement = false;
    }

    /// <summary>
    /// Extracts the element's files into a folder named customName and records replaceDsPath as
    /// replaced by that folder. It then saves the project, rebuilds the entry lists and loads the
    /// matching UserElement in place of the original.
    /// </summary>
    private void SelectTarget(ConcreteElement loadedElement, string customName, string replaceDsPath)
    {
        loadedElement.ExtractFiles(customName);
        if (loadedElement is CharacterElement)
        {
            _activeProject.AddReplacement(UserEntryInfo.UserEntryType.Chr, replaceDsPath, Path.Combine(ChrsPath, customName));
        }
        else if (loadedElement is ObjectElement)
        {
            _activeProject.AddReplacement(UserEntryInfo.UserEntryType.Obj, replaceDsPath, Path.Combine(ObjsPath, customName));
        }
        else if (loadedElement is WeaponElement)
        {
            _activeProject.AddReplacement(UserEntryInfo.UserEntryType.Weapon, replaceDsPath, Path.Combine(PartsPath, customName));
            // Weapons get a second entry for the left-hand file, made by inserting _L before
            // .partsbnd. For example, wp_0100.partsbnd also records wp_0100_L.partsbnd, both
            // pointing to the same folder. replaceDsPath must contain .partsbnd, because IndexOf
            // returning -1 makes Insert throw.
            string lReplaceDsPath = replaceDsPath.Insert(replaceDsPath.IndexOf(".partsbnd"), "_L");
            _activeProject.AddReplacement(UserEntryInfo.UserEntryType.Weapon, lReplaceDsPath, Path.Combine(PartsPath, customName));
        }
        else if (loadedElement is ArmourElement)
        {
            _activeProject.AddReplacement(UserEntryInfo.UserEntryType.Armour, replaceDsPath, Path.Combine(PartsPath, customName));
        }
        else
        {
            Debug.Log("Unsupported type selected!");
        }

        // Each recorded replacement is written to the project file at once. Only DefaultProject
        // skips this write.
        SerializeActiveProject();
        EntityPopulator.RefreshUserEntryLists();

        // Relies on the refreshed lists holding a UserElement for this game path and name. That
        // element is then filled from the original through HydrateLoadedDataFrom before it becomes
        // the loaded element.
        UserElement userElement = EntityPopulator.LookupElement(replaceDsPath, customName, (e) => { return e is UserElement; }) as UserElement;
        userElement.HydrateLoadedDataFrom(loadedElement);
        UnitySingleton<Workspace>.Instance.LoadedElement = userElement;
        EntityPopulator.HighlightElement(userElement);
    }

    /// <summary>
    /// Does nothing once a real project is active. Otherwise it creates the first free MyProject_N
    /// and switches to it, which also stores the name in projects.meta.
    /// </summary>
    private void EnsureActiveProjectIsEditable()
    {
        if (_activeProject != DefaultProject)
        {
            return;
        }

        // The counter moves past each taken name, so with only MyProject_0 on disk the loop ends
        // on MyProject_1.
        int i = 0;
        string name;
        do
        {
            name = string.Format(DefaultProjectNameFormat, i);
            ++i;
        } while (File.Exists(Path.Combine(ProjectsPath, name + ProjectExtension)));

        CreateProject(name, true);
    }

    /// <summary>
    /// Offers the first free MyProject_N in a name dialog. The callback goes along as the dialog
    /// arg and is read back in HandleNewProjectTextInput.
    /// </summary>
    internal void CreateProject(CreateProjectDelegate callback)
    {
        int i = 0;
        string name;
        do
        {
            name = string.Format(DefaultProjectNameFormat, i);
            ++i;
        } while (File.Exists(Path.Combine(ProjectsPath, name + ProjectExtension)));

        UnitySingleton<TextInput>.Instance.Show(HandleNewProjectTextInput, Localization.Get("NewProject_Message"), name, Localization.Get("NewProject_Title"), callback, VerifyProjectNameInput);
    }

    /// <summary>
    /// Refuses names with a character invalid in a file name and names whose project file already
    /// exists.
    /// </summary>
    private bool VerifyProjectNameInput(string input)
    {
        return input.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !File.Exists(Path.Combine(ProjectsPath, input + ProjectExtension));
    }

    private void HandleNewProjectTextInput(bool isOk, string input, object arg)
    {
        // arg is the callback given to CreateProject, and a null callback is skipped. The callback
        // runs whether the dialog was confirmed or not.
        CreateProjectDelegate callback = arg as CreateProjectDelegate;
        if (isOk)
        {
            // A project created from this dialog is added and saved but not switched to.
            CreateProject(input, false);
        }
        if (callback != null)
        {
            callback(isOk, input);
        }
    }

    /// <summary>
    /// Adds the project to the in-memory list and writes its file at once, so
    /// VerifyProjectNameInput sees the name as taken.
    /// </summary>
    private void CreateProject(string projName, bool switchTo)
    {
        UserProject newProject = new UserProject()
        {
            Name = projName,
        };

        // Reading UserProjects loads the list from disk first if needed, so the new project is
        // appended after the projects already on disk.
        UserProjects.Add(newProject);
        SerializeProject(newProject);
        MessageDispatcher.SendMessage("ProjectListChanged");

        if (switchTo)
        {
            SwitchToProject(newProject, true);
        }
    }

    /// <summary>
    /// Finds a project by exact, case-sensitive name. An unknown name changes nothing.
    /// </summary>
    internal void SwitchToProject(string projName)
    {
        for (int i = 0; i < UserProjects.Count; i++)
        {
            UserProject project = UserProjects[i];
            if (project.Name == projName)
            {
                SwitchToProject(project, true);
                return;
            }
        }
    }

    /// <summary>
    /// Sets the active project and broadcasts SwitchProject. writeToPrevFile is false only when the
    /// remembered project is restored during the load.
    /// </summary>
    private void SwitchToProject(UserProject project, bool writeToPrevFile)
    {
        _activeProject = project;
        if (writeToPrevFile)
        {
            WritePrevProject(_activeProject.Name);
        }
        MessageDispatcher.SendMessage("SwitchProject");
    }

    /// <summary>
    /// FileMode.Create truncates any earlier file, so only the latest name is kept. It is stored as
    /// a length-prefixed string that matches ReadString in the loader.
    /// </summary>
    private void WritePrevProject(string projectName)
    {
        using (FileStream fs = new FileStream(Path.Combine(ProjectsPath, PreviousProjectFilename), FileMode.Create, FileAccess.Write))
        {
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                bw.Write(projectName);
            }
        }
    }

    /// <summary>
    /// DefaultProject is never saved, so anything held in it stays in memory only.
    /// </summary>
    internal void SerializeActiveProject()
    {
        if (_activeProject == DefaultProject)
        {
            return;
        }

        SerializeProject(_activeProject);
    }

    /// <summary>
    /// Overwrites the project's name plus .dsmproj under the projects folder with the project's
    /// current contents.
    /// </summary>
    private void SerializeProject(UserProject project)
    {
        string projPath = Path.Combine(ProjectsPath, project.Name + ProjectExtension);
        using (FileStream fs = new FileStream(projPath, FileMode.Create, FileAccess.Write))
        {
            project.Serialize(fs);
        }
    }

    /// <summary>
    /// customName gets the last folder of the replacement's full path, such as MyData_0 for a path
    /// ending in chr\MyData_0. It is an empty string when the game path is not replaced.
    /// </summary>
    internal bool TryGetReplacement(string dsPath, out string customName)
    {
		UserEntryInfo info;
		bool isReplaced = _activeProject.TryGetReplacement(dsPath, out info);
		customName = isReplaced ? Path.GetFileName(info.FullPath) : string.Empty;
		return isReplaced;
    }

	internal void ChangeReplacement(string existingDsPath, string newDsPath)
	{
		EnsureActiveProjectIsEditable();
		// A weapon and its left-hand twin, recorded together by SelectTarget, move together from
		// either row, and the user lists are rebuilt as SelectTarget does.
		string rExistingDsPath = existingDsPath.Replace("_L.partsbnd", ".partsbnd");
		_activeProject.ChangeReplacement(rExistingDsPath, newDsPath);
		string lExistingDsPath = rExistingDsPath.Insert(rExistingDsPath.IndexOf(".partsbnd"), "_L");
		if (_activeProject.HasReplacement(lExistingDsPath))
			_activeProject.ChangeReplacement(lExistingDsPath, newDsPath.Insert(newDsPath.IndexOf(".partsbnd"), "_L"));
		EntityPopulator.RefreshUserEntryLists();
		EntityPopulator.HighlightElement(UnitySingleton<Workspace>.Instance.LoadedElement);
	}

    /// <summary>
    /// Reading UserProjects triggers the load, so on the first call the names come from disk.
    /// </summary>
    internal string[] GetAllProjectNames()
    {
        string[] ret = new string[UserProjects.Count];
        for (int i = 0; i < UserProjects.Count; i++)
        {
            ret[i] = UserProjects[i].Name;
        }
        return ret;
    }

    /// <summary>
    /// ToArray builds a new array, so the returned array does not change when the project's
    /// replacements change later.
    /// </summary>
    internal UserEntryInfo[] GetUserEntries()
    {
        return _activeProject.Replacements.ToArray();
    }

    /// <summary>
    /// Builds every file the save needs under the temp folder and fills _tempFiles. With
    /// DefaultProject active, the map is left empty and nothing is written.
    /// </summary>
    internal void PrepareActiveProjectForSaving()
    {
        if (_activeProject == DefaultProject)
        {
            _tempFiles = new Dictionary<string, string>();
            return;
        }

        if (string.IsNullOrEmpty(_tempPath))
        {
            _tempPath = Path.Combine(Path.GetTempPath(), TempDirName);
        }

        if (!Directory.Exists(_tempPath))
        {
            Directory.CreateDirectory(_tempPath);
        }

        // The project's entries write their packed files here and return pairs of game path and
        // temp file. The arb entries below are added to the same map.
        _tempFiles = _activeProject.SerializeTempFiles(_tempPath);

        // Process ARB data
        string arbTocPath = Path.Combine(ArbsPath, ArbTocFilename);
        if (Directory.Exists(ArbsPath) && File.Exists(arbTocPath))
        {
            string[] arbLines = File.ReadAllLines(arbTocPath);
            for (int i = 0; i < arbLines.Length; i++)
            {
                // Each line is a game path, a space, then a file name in the arb folder. Lines
                // with fewer than two parts are skipped, and anything after the second part is
                // ignored.
                string[] split = arbLines[i].Split(' ');
                if (split.Length < 2)
                {
                    continue;
                }

                string sourcePath = Path.Combine(ArbsPath, split[1]);
                if (File.Exists(sourcePath))
                {
                    string newPath = Path.Combine(_tempPath, split[1]);
                    // The copy overwrites a same-named file already in the temp folder. A game
                    // path already in _tempFiles makes Dictionary.Add throw.
                    File.Copy(sourcePath, newPath, true);
                    _tempFiles.Add(split[0], newPath);
                }
            }
        }
    }

    /// <summary>
    /// Returns the map built by the last PrepareActiveProjectForSaving call, not a copy. It is null
    /// if that method never ran.
    /// </summary>
    internal Dictionary<string, string> GetAllReplacements()
    {
        return _tempFiles;
    }

    /// <summary>
    /// Deletes each temp file, then the whole temp folder if it exists.
    /// PrepareActiveProjectForSaving must run first so that _tempFiles is set.
    /// </summary>
    internal void CleanupTempSavingFiles()
    {
        foreach (var kvp in _tempFiles)
        {
            File.Delete(kvp.Value);
        }
        if (Directory.Exists(_tempPath))
        {
            Directory.Delete(_tempPath, true);
        }
    }

    /// <summary>
    /// Creates the folders, writes the mesh to customName.flver in the chr subfolder, and writes
    /// any core textures that are present next to it.
    /// </summary>
    internal void SerializeUserChr(string customName, ChrFiles files)
    {
        string chrDir;
        string extDir;
        string aniDir;
        PrepareDirectoriesForUserChr(customName, out chrDir, out aniDir, out extDir);
        files.Mesh.Serialize(Path.Combine(chrDir, customName + ".flver"));
        if (files.CoreTpf != null)
        {
            files.CoreTpf.Serialize(Path.Combine(chrDir, customName + ".tpf"));
        }
        if (files.CoreTpfbhd != null)
        {
            // GetUserChrPaths later looks for customName.chrtpfbhd and customName.chrtpfbdt in
            // this same folder and uses them only as a pair.
            files.CoreTpfbhd.Serialize(Path.Combine(chrDir, customName), "chrtpf");
        }
    }

    /// <summary>
    /// Makes sure the entry folder and its chr, ani and ext subfolders exist, and returns the three
    /// subfolder paths.
    /// </summary>
    internal void PrepareDirectoriesForUserChr(string customName, out string outChrDir, out string outAniDir, out string outExtDir)
    {
        string chrPath = Path.Combine(ChrsPath, customName);
        if (!Directory.Exists(chrPath))
        {
            Directory.CreateDirectory(chrPath);
        }

        outChrDir = Path.Combine(chrPath, ChrMeshDirName);
        if (!Directory.Exists(outChrDir))
        {
            Directory.CreateDirectory(outChrDir);
        }

        outAniDir = Path.Combine(chrPath, ChrAnimDirName);
        if (!Directory.Exists(outAniDir))
        {
            Directory.CreateDirectory(outAniDir);
        }

        outExtDir = Path.Combine(chrPath, ChrExtraDirName);
        if (!Directory.Exists(outExtDir))
        {
            Directory.CreateDirectory(outExtDir);
        }
    }

    /// <summary>
    /// Collects a stored character's file paths by fixed names. A missing mesh, texture set or
    /// skeleton is logged as an error and left unset; missing optional files are simply left unset.
    /// </summary>
    internal UserChrPaths GetUserChrPaths(string customName)
    {
        UserChrPaths paths = new UserChrPaths();

        string chrPath = Path.Combine(ChrsPath, customName);
        string chrDirPath = Path.Combine(chrPath, ChrMeshDirName);
        string aniDirPath = Path.Combine(chrPath, ChrAnimDirName);
        string extDirPath = Path.Combine(chrPath, ChrExtraDirName);

        string flverPath = Path.Combine(chrDirPath, customName + ".flver");
        if (!File.Exists(flverPath))
        {
            Debug.LogError("Unable to find flver");
        }
        else
        {
            paths.MeshPath = flverPath;
        }

        string tpfPath = Path.Combine(chrDirPath, customName + ".tpf");
        string tpfbhdPath = Path.Combine(chrDirPath, customName + ".chrtpfbhd");
        string tpfbdtPath = Path.Combine(chrDirPath, customName + ".chrtpfbdt");
        bool tpfExists = File.Exists(tpfPath);
        bool tpfbhdExists = File.Exists(tpfbhdPath);
        bool tpfbdtExists = File.Exists(tpfbdtPath);
        // Textures count as found with either customName.tpf or both halves of the bhd/bdt pair. A
        // lone .chrtpfbhd without its .chrtpfbdt counts as missing.
        if (!tpfExists && (!tpfbhdExists || !tpfbdtExists))
        {
            Debug.LogError("Unable to find any texture files");
        }
        else
        {
            if (tpfExists)
            {
                paths.CoreTpfPath = tpfPath;
            }
            if (tpfbhdExists && tpfbdtExists)
            {
                paths.CoreTpfbhdPath = tpfbhdPath;
                paths.CoreTpfbdtPath = tpfbdtPath;
            }
        }

        string hkxPath = Path.Combine(aniDirPath, "Skeleton.hkx");
        if (!File.Exists(hkxPath))
        {
            Debug.LogError("Unable to find skeleton");
        }
        else
        {
            paths.SkeletonPath = hkxPath;
        }

        // Skeleton is skipped regardless of case. Other files get their ID by deleting every 'a'
        // and underscore and parsing the rest: a00_3000 becomes 003000 and maps to 3000. A name
        // with other letters logs a warning, and two files giving the same ID make Dictionary.Add
        // throw.
        string[] anims = Directory.GetFiles(aniDirPath, "*.hkx");
        foreach (string a in anims)
        {
            string aName = Path.GetFileNameWithoutExtension(a);
            if (aName.ToLower() != "skeleton")
            {
                int animID;
                string numStr = aName.Replace("a", "").Replace("_", "");
                if (int.TryParse(numStr, out animID))
                {
                    paths.AnimPaths.Add(animID, a);
                }
                else
                {
                    Debug.LogWarning(string.Format("Unable to retrieve animation ID from filename: {0}", aName));
                }
            }
        }

        // Grab extra tpfs
        var otherFiles = Directory.GetFiles(extDirPath, "*.*");
        // Only .tpf files, and .tpfbhd files whose .tpfbdt twin exists, are taken. The bhd and bdt
        // lists are filled together so they stay aligned by index.
        foreach (var nextOtherPath in otherFiles)
        {
            string ext = Path.GetExtension(nextOtherPath).ToLower();
            if (ext == ".tpf")
            {
                paths.ExtTpfPaths.Add(nextOtherPath);
            }
            else if (nextOtherPath.EndsWith("tpfbhd"))
            {
                string extTpfbdtPath = nextOtherPath.Replace("tpfbhd", "tpfbdt");
                if (File.Exists(extTpfbdtPath))
                {
                    paths.ExtTpfbhdPaths.Add(nextOtherPath);
                    paths.ExtTpfbdtPaths.Add(extTpfbdtPath);
                }
            }
        }

        // The remaining optional files are taken only when present: the .tae in ani, and the
        // collision .hkx, cloth _c.hkx and .hkxpwv next to the mesh.
        string tae = Path.Combine(aniDirPath, customName + ".tae");
        if (File.Exists(tae))
        {
            paths.AnimListPath = tae;
        }

        string collision = Path.Combine(chrDirPath, customName + ".hkx");
        if (File.Exists(collision))
        {
            paths.CollisionHkxPath = collision;
        }

        string cloth = Path.Combine(chrDirPath, customName + "_c.hkx");
        if (File.Exists(cloth))
        {
            paths.ClothHkxPath = cloth;
        }

        string physicsData = Path.Combine(chrDirPath, customName + ".hkxpwv");
        if (File.Exists(physicsData))
        {
            paths.HkxpwvPath = physicsData;
        }

        return paths;
    }

    /// <summary>
    /// Same layout as characters but without an ani folder. The mesh and any textures go in the obj
    /// subfolder.
    /// </summary>
    internal void SerializeUserObj(string customName, ObjFiles files)
    {
        string objDir;
        string extDir;
        PrepareDirectoriesForUserObj(customName, out objDir, out extDir);
        files.Mesh.Serialize(Path.Combine(objDir, customName + ".flver"));
        if (files.Textures != null)
        {
            files.Textures.Serialize(Path.Combine(objDir, customName + ".tpf"));
        }
    }

    /// <summary>
    /// Creates the entry folder with its obj and ext subfolders and returns the two subfolder
    /// paths.
    /// </summary>
    internal void PrepareDirectoriesForUserObj(string customName, out string outObjDir, out string outExtDir)
    {
        string objPath = Path.Combine(ObjsPath, customName);
        if (!Directory.Exists(objPath))
        {
            Directory.CreateDirectory(objPath);
        }

        outObjDir = Path.Combine(objPath, ObjMeshDirName);
        if (!Directory.Exists(outObjDir))
        {
            Directory.CreateDirectory(outObjDir);
        }

        outExtDir = Path.Combine(objPath, ObjExtraDirName);
        if (!Directory.Exists(outExtDir))
        {
            Directory.CreateDirectory(outExtDir);
        }
    }

    /// <summary>
    /// Only the mesh is logged when missing; a missing .tpf or collision .hkx is left unset
    /// silently. The ext folder must exist, because Directory.GetFiles throws for a missing folder.
    /// </summary>
    internal UserObjPaths GetUserObjPaths(string customName)
    {
        UserObjPaths paths = new UserObjPaths();
        string objPath = Path.Combine(ObjsPath, customName);
        string objDirPath = Path.Combine(objPath, ObjMeshDirName);
        string extDirPath = Path.Combine(objPath, ObjExtraDirName);

        string flverPath = Path.Combine(objDirPath, customName + ".flver");
        if (!File.Exists(flverPath))
        {
            Debug.LogError("Unable to find flver");
        }
        else
        {
            paths.MeshPath = flverPath;
        }

        string tpfPath = Path.Combine(objDirPath, customName + ".tpf");
        if (File.Exists(tpfPath))
        {
            paths.TexturesPath = tpfPath;
        }

        // Grab extra tpfs
        var otherFiles = Directory.GetFiles(extDirPath, "*.*");
        foreach (var nextOtherPath in otherFiles)
        {
            string ext = Path.GetExtension(nextOtherPath).ToLower();
            if (ext == ".tpf")
            {
                paths.ExtTpfPaths.Add(nextOtherPath);
            }
        }

        string collision = Path.Combine(objDirPath, customName + ".hkx");
        if (File.Exists(collision))
        {
            paths.CollisionHkxPath = collision;
        }

        return paths;
    }

    /// <summary>
    /// Parts keep the mesh and any textures in the part subfolder. GetUserPartPaths reads them back
    /// and logs an error when either is missing.
    /// </summary>
    internal void SerializeUserPart(string customName, PartFiles files)
    {
        string partDir;
        string extDir;
        PrepareDirectoriesForUserPart(customName, out partDir, out extDir);
        files.Mesh.Serialize(Path.Combine(partDir, customName + ".flver"));
        if (files.Textures != null)
        {
            files.Textures.Serialize(Path.Combine(partDir, customName + ".tpf"));
        }
    }

    internal void PrepareDirectoriesForUserPart(string customName, out string outPartDir, out string outExtDir)
    {
        string partPath = Path.Combine(PartsPath, customName);
        if (!Directory.Exists(partPath))
        {
            Directory.CreateDirectory(partPath);
        }

        outPartDir = Path.Combine(partPath, PartMeshDirName);
        if (!Directory.Exists(outPartDir))
        {
            Directory.CreateDirectory(outPartDir);
        }

        outExtDir = Path.Combine(partPath, PartExtraDirName);
        if (!Directory.Exists(outExtDir))
        {
            Directory.CreateDirectory(outExtDir);
        }
    }

    /// <summary>
    /// Unlike objects, a missing .tpf logs an error here, and the ext folder is not read.
    /// </summary>
    internal UserPartPaths GetUserPartPaths(string customName)
    {
        UserPartPaths paths = new UserPartPaths();

        string partPath = Path.Combine(PartsPath, customName);
        string partDirPath = Path.Combine(partPath, PartMeshDirName);
        string extDirPath = Path.Combine(partPath, PartExtraDirName);

        string flverPath = Path.Combine(partDirPath, customName + ".flver");
        if (!File.Exists(flverPath))
        {
            Debug.LogError("Unable to find flver");
        }
        else
        {
            paths.MeshPath = flverPath;
        }

        string tpfPath = Path.Combine(partDirPath, customName + ".tpf");
        bool tpfExists = File.Exists(tpfPath);
        if (!tpfExists)
        {
            Debug.LogError("Unable to find any texture files");
        }
        else
        {
            paths.TexturesPath = tpfPath;
        }
        return paths;
    }

    internal UserMapPaths GetUserMapPaths(string customName)
    {
        UserMapPaths paths = new UserMapPaths();

        return paths;
    }
}

internal class UserMapPaths
{
    internal string LayoutPath;
    internal string GenericTexturesPath;
    internal List<string> PieceMeshPaths = new List<string>();
    internal List<string> SpecificTexturesPaths = new List<string>();
}

/// <summary>
/// One replacement: the kind of entry, the game path it replaces, and the full path of the user
/// folder holding the new files.
/// </summary>
internal abstract class UserEntryInfo
{
    internal enum UserEntryType
    {
        Map,
        Chr,
        Obj,
        Weapon,
        Armour,
    }

    internal UserEntryType EntryType;
    internal string DSPath;
    internal string FullPath;

    protected UserEntryInfo(UserEntryType type, string dsPath, string fullPath)
    {
        EntryType = type;
        DSPath = dsPath;
        FullPath = fullPath;
    }

    /// <summary>
    /// Subclasses write packed files for the entry under basePath. They return each game path they
    /// cover mapped to the file written.
    /// </summary>
    internal abstract Dictionary<string, string> Serialize(string basePath, string identifier);
}

/// <summary>
/// Packs one user object folder into a single binder file for saving.
/// </summary>
internal class UserObjEntryInfo : UserEntryInfo
{
    private const string Interroot = @"N:\FRPG\data\INTERROOT_win32\obj\";
    private const string ObjBndDir = "obj";

    /// <summary>
    /// Binder IDs given to each file inside the packed object.
    /// </summary>
    private const int CoreTextureBinderId = 100;
    private const int MeshBinderId = 200;
    private const int CollisionBinderId = 300;

    internal UserObjEntryInfo(string dsPath, string fullPath)
        : base(UserEntryType.Obj, dsPath, fullPath)
    {
    }

    /// <summary>
    /// Looks up the user files by the last folder of FullPath, then writes identifier.objbnd under
    /// basePath. The file is returned keyed by /obj/identifier.objbnd.dcx, and its name uses only
    /// the file-name part of identifier.
    /// </summary>
    internal override Dictionary<string, string> Serialize(string basePath, string identifier)
    {
        string unpackDir = Path.GetFileName(FullPath);
        UserObjPaths paths = UnitySingleton<UserDataService>.Instance.GetUserObjPaths(unpackDir);

        Dictionary<string, string> ret = new Dictionary<string, string>();

        string outPath = Path.Combine(basePath, Path.GetFileName(identifier) + ".objbnd");
        ret.Add(string.Format("/{0}/{1}.objbnd.dcx", ObjBndDir, identifier), outPath);

        using (FileStream fs = new FileStream(outPath, FileMode.Create, FileAccess.Write))
        {
            bool hasTextures = !string.IsNullOrEmpty(paths.TexturesPath);
            // The mesh is required. Without it, MissingComponentException is thrown before any
            // bytes are written.
            if (string.IsNullOrEmpty(paths.MeshPath))
            {
                throw new MissingComponentException("Cannot create OBJBND: Missing required component");
            }

            // Inner names are built under a fixed root joined with identifier, so each inner entry
            // is identifier.flver, .hkx or .tpf in that folder.
            string header = Path.Combine(Interroot, identifier);

            BndBuilder builder = new BndBuilder();
            // The mesh always goes in. Collision and textures go in only when GetUserObjPaths
            // found them.
            builder.Add(MeshBinderId, Path.Combine(header, identifier + ".flver"), paths.MeshPath);
            if (!string.IsNullOrEmpty(paths.CollisionHkxPath))
            {
                builder.Add(CollisionBinderId, Path.Combine(header, identifier + ".hkx"), paths.CollisionHkxPath);
            }
            if (hasTextures)
            {
                builder.Add(CoreTextureBinderId, Path.Combine(header, identifier + ".tpf"), paths.TexturesPath);
            }

            byte[] bndBuffer = builder.GetBytes();
            fs.Write(bndBuffer, 0, bndBuffer.Length);
        }

        return ret;
    }
}

/// <summary>
/// Filled by GetUserObjPaths. Any path whose file was not found stays null.
/// </summary>
internal class UserObjPaths
{
    internal string MeshPath;
    internal string TexturesPath;
    internal string CollisionHkxPath;

    internal List<string> ExtTpfPaths = new List<string>();
}

/// <summary>
/// Filled by GetUserPartPaths. Either path stays null when its file is missing.
/// </summary>
public class UserPartPaths
{
    internal string MeshPath;
    internal string TexturesPath;
}
