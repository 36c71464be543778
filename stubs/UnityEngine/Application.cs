// Stand-in for Unity's Application (UnityEngine): scene loading through Host's registered builders; Quit sets Host.QuitRequested.
namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Loads at the end of the frame: the roots not kept by DontDestroyOnLoad are destroyed, then the scene is built.</summary>
        public static void LoadLevel(string name) { Host.LoadDeferred(name, false, null); }

        public static AsyncOperation LoadLevelAdditiveAsync(string levelName)
        {
            var op = new AsyncOperation();
            Host.LoadDeferred(levelName, true, op);
            return op;
        }

        public static void Quit() { Host.QuitRequested = true; }
    }
}
