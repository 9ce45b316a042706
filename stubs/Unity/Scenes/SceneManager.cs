// Stand-in for UnityEngine.SceneManagement (Unity 6): Scene, SceneManager and LoadSceneMode over the scenes the game stand-in registers (StandIn.Engine.RegisterScene).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    // A loaded (or once loaded) scene and its root objects, in order.
    internal sealed class SceneData
    {
        internal readonly int Id;
        internal readonly string Name;
        internal readonly int BuildIndex;
        internal readonly List<GameObject> Roots = new List<GameObject>();
        internal bool Loaded = true;

        internal SceneData(int id, string name, int buildIndex)
        {
            Id = id;
            Name = name;
            BuildIndex = buildIndex;
        }

        internal Scene Handle => new Scene(Id);
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        internal SceneData Data => SceneManager.DataOf(m_Handle);

        public int handle => m_Handle;

        public string name => Data?.Name;

        public int buildIndex => Data?.BuildIndex ?? -1;

        public bool isLoaded => Data?.Loaded ?? false;

        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects()
        {
            SceneData d = Data;
            if (d == null || !d.Loaded) throw new ArgumentException("The scene is invalid or not loaded.");
            return d.Roots.Where(g => !g.m_Destroyed).ToArray();
        }

        public bool Equals(Scene other) => m_Handle == other.m_Handle;

        public override bool Equals(object obj) => obj is Scene s && Equals(s);

        public override int GetHashCode() => m_Handle;

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;

        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
    }

    public class SceneManager
    {
        private static readonly List<(string name, Action<Scene> build)> s_Registered = new List<(string, Action<Scene>)>();
        private static readonly Dictionary<int, SceneData> s_All = new Dictionary<int, SceneData>();
        private static int s_NextId;
        private static SceneData s_Active;
        private static SceneData s_DontDestroy;
        private static string s_Pending;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager()
        {
            Reset();
        }

        internal static SceneData ActiveData => s_Active;

        internal static SceneData DataOf(int handle) => s_All.TryGetValue(handle, out SceneData d) ? d : null;

        internal static IEnumerable<SceneData> LoadedData()
        {
            if (s_Active != null) yield return s_Active;
            if (s_DontDestroy.Roots.Count > 0) yield return s_DontDestroy;
        }

        public static Scene GetActiveScene() => s_Active.Handle;

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneData d = scene.Data;
            if (go == null || d == null || !d.Loaded) throw new ArgumentException("Invalid GameObject or scene.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.m_Scene?.Roots.Remove(go);
            go.m_Scene = d;
            d.Roots.Add(go);
        }

        internal static void MoveToDontDestroyOnLoad(GameObject go)
        {
            if (go.m_Scene == s_DontDestroy || go.m_Scene == null) return;
            go.m_Scene.Roots.Remove(go);
            go.m_Scene = s_DontDestroy;
            s_DontDestroy.Roots.Add(go);
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // Unity also accepts LoadSceneMode.Additive and keeps the earlier scenes loaded, but
            // this stub throws NotSupportedException for it.
            if (mode != LoadSceneMode.Single) throw new NotSupportedException("The stand-in loads scenes one at a time (LoadSceneMode.Single).");
            // A name that was never registered still loads here whenever Engine.SceneBuilder is
            // set, giving a scene with buildIndex -1, whereas Unity refuses a scene missing from
            // the build settings.
            if (Lookup(sceneName) < 0 && Engine.SceneBuilder == null)
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            // Outside a frame this stub replaces the scene at once, while Unity's LoadScene
            // completes only in the next frame.
            if (Engine.InFrame) s_Pending = sceneName;
            else Load(sceneName);
        }

        private static int Lookup(string name) => s_Registered.FindIndex(r => r.name == name);

        internal static void LoadPending()
        {
            if (s_Pending == null) return;
            string name = s_Pending;
            s_Pending = null;
            Load(name);
        }

        /// <summary>
        /// Only sceneLoaded is raised here, while Unity's single-mode load also raises
        /// sceneUnloaded for the old scene and activeSceneChanged, events this stub does not have.
        /// </summary>
        private static void Load(string name)
        {
            SceneData old = s_Active;
            Engine.DestroyAll(old.Roots);
            old.Loaded = false;
            s_All.Remove(old.Id);
            int index = Lookup(name);
            s_Active = new SceneData(++s_NextId, name, index);
            s_All[s_Active.Id] = s_Active;
            Scene scene = s_Active.Handle;
            Action<Scene> build = index >= 0 ? s_Registered[index].build ?? Engine.SceneBuilder : Engine.SceneBuilder;
            try
            {
                build?.Invoke(scene);
            }
            catch (Exception e)
            {
                Engine.LogException(e);
            }
            if (sceneLoaded == null) return;
            foreach (UnityAction<Scene, LoadSceneMode> handler in sceneLoaded.GetInvocationList())
            {
                try
                {
                    handler(scene, LoadSceneMode.Single);
                }
                catch (Exception e)
                {
                    Engine.LogException(e);
                }
            }
        }

        internal static void Register(string name, Action<Scene> build)
        {
            int i = Lookup(name);
            if (i >= 0) s_Registered[i] = (name, build);
            else s_Registered.Add((name, build));
        }

        internal static void Reset()
        {
            sceneLoaded = null;
            s_All.Clear();
            s_Pending = null;
            s_DontDestroy = new SceneData(-1, "DontDestroyOnLoad", -1);
            s_All[s_DontDestroy.Id] = s_DontDestroy;
            s_Active = new SceneData(++s_NextId, "Init", -1);
            s_All[s_Active.Id] = s_Active;
        }
    }
}
