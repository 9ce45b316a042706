// Stand-in for UnityEngine (Unity 6): the engine's player loop, which the stand-in lets its host drive. UnityEngine.StandIn.Engine is the stand-in's own surface (not a Unity API): step frames, press keys, load scenes, register scenes, resources and layers, reset for tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> s_Destroys = new List<(Object, float)>();

        // True between the start and the end of Step: scene loads asked for then wait for the end of the frame.
        public static bool InFrame { get; private set; }

        // Set by Application.Quit; the host ends its loop.
        public static bool QuitRequested { get; set; }

        // What Application.version gives (the game's version), set by the game stand-in.
        public static string Version { get; set; } = "1.0";

        // Fills a newly loaded scene for every name that has no builder of its own (RegisterScene).
        public static Action<Scene> SceneBuilder { get; set; }

        // Runs one frame: time advances by dt, then Start, FixedUpdate, Update, coroutines, LateUpdate, OnGUI,
        // end-of-frame coroutines, Destroy, and a scene load asked for during the frame.
        public static void Step(float dt = 1f / 60f)
        {
            InFrame = true;
            try
            {
                Time.s_FrameCount++;
                Time.s_UnscaledDeltaTime = dt;
                Time.s_UnscaledTime += dt;
                Time.s_DeltaTime = dt * Time.timeScale;
                Time.s_Time += Time.s_DeltaTime;
                Keyboard.BeginFrame();

                CallStarts();
                while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time)
                {
                    Time.s_FixedTime += Time.fixedDeltaTime;
                    Time.s_InFixedStep = true;
                    try
                    {
                        Broadcast("FixedUpdate");
                    }
                    finally
                    {
                        Time.s_InFixedStep = false;
                    }
                }
                CallStarts();
                Broadcast("Update");
                Coroutines.Run(Coroutines.Phase.Update);
                Broadcast("LateUpdate");
                GUI.s_Drawn.Clear();
                Broadcast("OnGUI");
                Coroutines.Run(Coroutines.Phase.EndOfFrame);
                RunDestroys();
                Keyboard.EndFrame();
            }
            finally
            {
                InFrame = false;
            }
            SceneManager.LoadPending();
        }

        // The texts GUI drew in the last frame (what the screen shows), in order.
        public static IReadOnlyList<string> OnScreen => GUI.s_Drawn;

        // Holds key (and the modifiers with it) down for the next frame only.
        public static void Press(Key key, params Key[] modifiers) => Keyboard.QueuePress(key, modifiers);

        public static void LoadScene(string name) => SceneManager.LoadScene(name);

        // Makes a scene loadable by name (build index in order of registration); build fills it after loading,
        // or SceneBuilder when build is null.
        public static void RegisterScene(string name, Action<Scene> build = null) => SceneManager.Register(name, build);

        // Makes obj loadable with Resources.Load/LoadAll under path ("folder/name"). A GameObject given here becomes an
        // asset (a prefab): it leaves its scene, gets no messages and is found only by Resources and FindObjectsOfTypeAll.
        public static void RegisterResource(string path, Object obj) => Resources.Register(path, obj);

        // A new GameObject outside every scene, to build a prefab on (components added to it get no Awake/OnEnable).
        public static GameObject NewPrefab(string name) => new GameObject(name, false, null);

        // Names a layer (0..31) for LayerMask.NameToLayer/LayerToName/GetMask.
        public static void SetLayer(int layer, string name) => LayerMask.SetLayerName(layer, name);

        // Clears every object, coroutine, loaded scene (DontDestroyOnLoad too), sceneLoaded handler, resource, key and
        // the time, leaving an empty scene "Init". Registered scenes, SceneBuilder and layer names stay, and the
        // built-in shaders.
        public static void Reset()
        {
            Object.ResetAll();
            Shader.LoadBuiltIns();
            s_Behaviours.Clear();
            s_Destroys.Clear();
            Coroutines.Clear();
            Resources.Clear();
            Time.Reset();
            Keyboard.Reset();
            Physics.Reset();
            SceneManager.Reset();
            QuitRequested = false;
            InFrame = false;
        }

        // ---- internals ----

        internal static void Register(MonoBehaviour mb) => s_Behaviours.Add(mb);

        internal static void LogException(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Debug.LogError(e.ToString());
        }

        private static void CallStarts()
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_Started || !mb.m_Awoken || mb.m_Destroyed || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                mb.m_Started = true;
                object r = Messages.Call(mb, "Start");
                if (r is IEnumerator e && !mb.m_Destroyed && mb.gameObject.activeInHierarchy) mb.StartCoroutine(e);
            }
        }

        private static void Broadcast(string message)
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (!mb.m_Started || mb.m_Destroyed || !mb.enabled || !Messages.Has(mb.GetType(), message)) continue;
                if (!mb.gameObject.activeInHierarchy) continue;
                Messages.Call(mb, message);
            }
        }

        internal static void ComponentAwake(Component c)
        {
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                Messages.Call(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c.m_Destroyed && c.gameObject.activeInHierarchy) Messages.Call(b, "OnEnable");
        }

        private static void ComponentSleep(Component c)
        {
            if (c is Behaviour b && b.enabled && c.m_Awoken) Messages.Call(b, "OnDisable");
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
        }

        // go's activity in the hierarchy has just changed to active: Awake/OnEnable or OnDisable for it and every object under
        // it that is active itself.
        internal static void HierarchyActivity(GameObject go, bool active)
        {
            foreach (Component c in go.ComponentList.ToArray())
            {
                if (c.m_Destroyed || c is Transform) continue;
                if (active) ComponentAwake(c);
                else ComponentSleep(c);
            }
            foreach (Transform child in go.transform.ChildList.ToArray())
            {
                if (child.gameObject.activeSelf) HierarchyActivity(child.gameObject, active);
            }
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            if (go.activeInHierarchy) HierarchyActivity(go, false);
            var all = go.Walk(true).ToList();
            foreach (GameObject g in all)
            {
                foreach (Component c in g.ComponentList.ToArray())
                {
                    if (c.m_Awoken && !(c is Transform)) Messages.Call(c, "OnDestroy");
                }
            }
            go.transform.Unlink();
            foreach (GameObject g in all)
            {
                foreach (Component c in g.ComponentList) c.MarkDestroyed();
                g.MarkDestroyed();
            }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            GameObject go = c.gameObject;
            if (go != null && go.activeInHierarchy) ComponentSleep(c);
            else if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            if (c.m_Awoken) Messages.Call(c, "OnDestroy");
            go?.Detach(c);
            c.MarkDestroyed();
        }

        internal static void QueueDestroy(Object obj, float at, bool delayed)
        {
            if (!delayed && obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            s_Destroys.Add((obj, at));
        }

        private static void RunDestroys()
        {
            var due = s_Destroys.Where(d => d.at <= Time.s_Time).ToList();
            s_Destroys.RemoveAll(d => d.at <= Time.s_Time);
            foreach (var d in due)
            {
                if (!d.obj.m_Destroyed) d.obj.DestroyNow();
            }
        }

        // Destroys every object of a scene at once (scene change).
        internal static void DestroyAll(IEnumerable<GameObject> roots)
        {
            foreach (GameObject go in roots.ToArray()) go.DestroyNow();
        }
    }

    // Finds and calls the engine's messages (Awake, Update, …) on a component, whatever their access.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo Find(Type type, string name)
        {
            if (s_Cache.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            s_Cache[(type, name)] = m;
            return m;
        }

        internal static bool Has(Type type, string name) => Find(type, name) != null;

        internal static object Call(Object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (Exception e)
            {
                Engine.LogException(e);
                return null;
            }
        }
    }
}
