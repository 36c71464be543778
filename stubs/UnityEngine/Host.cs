// Stand-in for the Unity player loop (UnityEngine): headless frame loop, lifecycle calls, scenes; driven by the host program.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        static readonly List<GameObject> _all = new List<GameObject>();
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<Object> _pendingDestroy = new List<Object>();
        static readonly List<Action> _pendingLoads = new List<Action>();
        static readonly Dictionary<string, Action> _scenes = new Dictionary<string, Action>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        static float _fixedTime;

        static Host()
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }

#pragma warning disable CA2255
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init() { }
#pragma warning restore CA2255

        public static bool QuitRequested { get; internal set; }

        public static IEnumerable<GameObject> Roots
        {
            get
            {
                foreach (GameObject go in _all.ToArray())
                    if (!go._destroyed && go.transform._parent == null) yield return go;
            }
        }

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            foreach (GameObject go in _all.ToArray())
                if (!go._destroyed) yield return go;
        }

        public static void RegisterScene(string name, Action build) { _scenes[name] = build; }

        /// <summary>Loads a scene at once: destroys the roots not kept by DontDestroyOnLoad, then runs its builder.</summary>
        public static void LoadScene(string name) { LoadNow(name, false, null); }

        internal static void LoadDeferred(string name, bool additive, AsyncOperation op)
        {
            _pendingLoads.Add(() => LoadNow(name, additive, op));
        }

        /// <summary>
        /// Called from LoadScene with a null op, so the load completes within that call; Unity's
        /// SceneManager.LoadScene completes only in the next frame.
        /// </summary>
        static void LoadNow(string name, bool additive, AsyncOperation op)
        {
            Action build;
            if (!_scenes.TryGetValue(name, out build))
            {
                Debug.LogError("Level '" + name + "' couldn't be loaded because it has not been registered");
                return;
            }
            if (!additive)
            {
                foreach (GameObject go in new List<GameObject>(Roots))
                    if (!go._dontDestroyOnLoad && !Object.Unsaved(go)) DestroyNow(go);
            }
            build();
            if (op != null) { op.progress = 1f; op.isDone = true; }
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>Runs one frame: Start, FixedUpdate, Update, coroutines, LateUpdate, end-of-frame coroutines, Destroy, scene loads; then time advances and Input's per-frame edges clear.</summary>
        public static void Frame()
        {
            foreach (MonoBehaviour mb in _behaviours.ToArray())
                if (!mb._destroyed && !mb._started && mb.isActiveAndEnabled)
                {
                    mb._started = true;
                    object r = CallLifecycle(mb, "Start");
                    if (r is System.Collections.IEnumerator e && !mb._destroyed) mb.StartCoroutine(e);
                }
            while (_fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                _fixedTime += Time.fixedDeltaTime;
                RunAll("FixedUpdate");
            }
            RunAll("Update");
            Coroutine.RunPhase(false);
            RunAll("LateUpdate");
            Coroutine.RunPhase(true);
            while (_pendingDestroy.Count > 0)
            {
                Object o = _pendingDestroy[0];
                _pendingDestroy.RemoveAt(0);
                if (Object.IsAlive(o)) DestroyNow(o);
            }
            while (_pendingLoads.Count > 0)
            {
                Action load = _pendingLoads[0];
                _pendingLoads.RemoveAt(0);
                load();
            }
            _all.RemoveAll(g => g._destroyed);
            _behaviours.RemoveAll(b => b._destroyed);
            Time.Advance();
            Input.EndFrame();
        }

        static void RunAll(string method)
        {
            foreach (MonoBehaviour mb in _behaviours.ToArray())
                if (!mb._destroyed && mb._started && mb.isActiveAndEnabled) CallLifecycle(mb, method);
        }

        /// <summary>Tears everything down so a test can start like a fresh process.</summary>
        public static void Reset()
        {
            foreach (GameObject go in new List<GameObject>(Roots)) DestroyNow(go);
            _all.Clear();
            _behaviours.Clear();
            _pendingDestroy.Clear();
            _pendingLoads.Clear();
            _scenes.Clear();
            Coroutine.Clear();
            QuitRequested = false;
            _fixedTime = 0f;
            Time.Reset();
        }

        internal static void Register(GameObject go) { _all.Add(go); }

        internal static void Track(MonoBehaviour mb) { _behaviours.Add(mb); }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb) _behaviours.Add(mb);
            if (c._gameObject.activeInHierarchy) Activate(c);
        }

        static void Activate(Component c)
        {
            var mb = c as MonoBehaviour;
            if (mb == null || mb._destroyed) return;
            if (!mb._awoken)
            {
                mb._awoken = true;
                CallLifecycle(mb, "Awake");
            }
            if (!mb._destroyed && mb._enabled && !mb._onEnabled && mb._gameObject.activeInHierarchy)
            {
                mb._onEnabled = true;
                CallLifecycle(mb, "OnEnable");
            }
        }

        static void Deactivate(Component c, bool stopCoroutines)
        {
            var mb = c as MonoBehaviour;
            if (mb == null) return;
            if (stopCoroutines) mb.StopAllCoroutines();
            if (mb._onEnabled)
            {
                mb._onEnabled = false;
                CallLifecycle(mb, "OnDisable");
            }
        }

        static List<GameObject> Subtree(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.transform._children) Subtree(child._gameObject, list);
            return list;
        }

        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            foreach (GameObject g in Subtree(go, new List<GameObject>()))
                foreach (Component c in g._components.ToArray())
                {
                    if (c._destroyed || g.activeInHierarchy != active) continue;
                    if (active) Activate(c);
                    else Deactivate(c, true);
                }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b._destroyed || b._gameObject == null || !b._gameObject.activeInHierarchy) return;
            if (b._enabled) Activate(b);
            else Deactivate(b, false);
        }

        internal static void QueueDestroy(Object obj) { _pendingDestroy.Add(obj); }

        internal static void DestroyNow(Object obj)
        {
            if (obj._destroyed) return;
            var go = obj as GameObject;
            var comp = obj as Component;
            if (comp is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead");
                return;
            }
            List<Component> comps = new List<Component>();
            List<GameObject> gos = go != null ? Subtree(go, new List<GameObject>()) : new List<GameObject>();
            foreach (GameObject g in gos) comps.AddRange(g._components);
            if (comp != null) comps.Add(comp);
            foreach (Component c in comps) if (!c._destroyed) Deactivate(c, true);
            foreach (Component c in comps)
                if (c is MonoBehaviour mb && mb._awoken && !mb._destroyed)
                {
                    mb._awoken = false;
                    CallLifecycle(mb, "OnDestroy");
                }
            foreach (Component c in comps)
            {
                c._destroyed = true;
                if ((object)comp != null) comp._gameObject._components.Remove(comp);
            }
            foreach (GameObject g in gos) g._destroyed = true;
            if ((object)go != null && go.transform._parent != null) go.transform._parent._children.Remove(go.transform);
            obj._destroyed = true;
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            MethodInfo found;
            lock (_methods)
            {
                if (_methods.TryGetValue((type, name), out found)) return found;
                for (Type t = type; t != null && found == null; t = t.BaseType)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition && (found == null || m.GetParameters().Length == 0))
                            found = m;
                _methods[(type, name)] = found;
            }
            return found;
        }

        static object CallLifecycle(MonoBehaviour mb, string name)
        {
            MethodInfo m = FindMethod(mb.GetType(), name);
            if (m == null || m.GetParameters().Length != 0) return null;
            return Invoke(mb, m, null);
        }

        internal static object Invoke(object target, MethodInfo m, object[] args)
        {
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        /// <summary>SendMessage to one component: calls its method of that name taking no argument or one the value fits.</summary>
        internal static bool Call(Component c, string name, object value)
        {
            MethodInfo m = FindMethod(c.GetType(), name);
            if (m == null) return false;
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length == 0) Invoke(c, m, null);
            else if (value == null || ps[0].ParameterType.IsInstanceOfType(value)) Invoke(c, m, new[] { value });
            else return false;
            return true;
        }
    }
}
