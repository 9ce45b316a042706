// Stand-in for UnityEngine (Unity 6): UnityEngine.Object, the base of every engine object, with the live-object registry, Instantiate, Destroy and the Find* queries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public class Object
    {
        private static int s_NextId;
        internal static readonly Dictionary<int, Object> s_Live = new Dictionary<int, Object>();

        private int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;

        public Object()
        {
            // Ids here count up from 1, so every object gets a positive id that grows with
            // creation order, while Unity gives objects made at run time negative ids, so ordering
            // by id can differ from Unity.
            m_InstanceID = ++s_NextId;
            s_Live[m_InstanceID] = this;
        }

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other) => other is Object o && o.m_InstanceID == m_InstanceID;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        // ---- Destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            Engine.QueueDestroy(obj, Time.time + Math.Max(0f, t), t > 0f);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            s_Live.Remove(m_InstanceID);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            SceneManager.MoveToDontDestroyOnLoad(go);
        }

        // ---- Find ----

        internal static IEnumerable<Object> LiveObjects() => s_Live.Values.ToArray();

        internal static bool InScene(Object o, bool includeInactive)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null) return true;
            if (go.SceneData == null) return false;
            return includeInactive || go.activeInHierarchy;
        }

        private static List<T> Found<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in LiveObjects())
            {
                if (o is T t && !o.m_Destroyed && (o is GameObject || o is Component) && InScene(o, includeInactive)) list.Add(t);
            }
            return list;
        }

        private static T[] Sorted<T>(List<T> list, FindObjectsSortMode sortMode) where T : Object
        {
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return list.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
            => FindFirstObjectByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude);

        public static T[] FindObjectsOfType<T>() where T : Object => Found<T>(false).ToArray();

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Found<T>(includeInactive).ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Sorted(Found<T>(false), sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Sorted(Found<T>(findObjectsInactive == FindObjectsInactive.Include), sortMode);

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var list = Found<T>(findObjectsInactive == FindObjectsInactive.Include);
            if (list.Count == 0) return null;
            return list.OrderBy(o => o.GetInstanceID()).First();
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var list = Found<T>(findObjectsInactive == FindObjectsInactive.Include);
            return list.Count == 0 ? null : list[0];
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, false, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, false, position, rotation);

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null) return original.CloneAsset();

            var map = new Dictionary<Object, Object>();
            GameObject copy = Cloning.CopyHierarchy(go, map);
            copy.name = go.name + "(Clone)";
            Transform src = go.transform, dst = copy.transform;

            if (position.HasValue)
            {
                dst.SetParentInternal(parent, false);
                dst.SetPositionAndRotation(position.Value, rotation.Value);
            }
            else if (parent != null && worldPositionStays)
            {
                dst.SetParentInternal(parent, false);
                dst.position = src.position;
                dst.rotation = src.rotation;
                dst.SetLossyScale(src.lossyScale);
            }
            else if (parent != null)
            {
                dst.SetParentInternal(parent, false);
            }
            else
            {
                dst.SetParentInternal(null, false);
                dst.localPosition = src.position;
                dst.localRotation = src.rotation;
                dst.localScale = src.parent == null ? src.localScale : src.lossyScale;
            }

            Cloning.CopyFields(map);
            copy.Activated();
            return map[original];
        }

        internal virtual Object CloneAsset()
        {
            // The memberwise copy keeps every field, serialized or not, and shares any
            // reference-type field that is not an array, list or dictionary with the source, while
            // Unity's Instantiate copies only serialized fields and leaves the rest as the
            // constructor sets them.
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = ++s_NextId;
            copy.m_Destroyed = false;
            copy.m_DestroyQueued = false;
            s_Live[copy.m_InstanceID] = copy;
            copy.name = name + "(Clone)";
            Cloning.DeepenCollections(copy);
            return copy;
        }

        internal static void ResetAll()
        {
            foreach (Object o in s_Live.Values.ToArray()) o.m_Destroyed = true;
            s_Live.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Call(so, "Awake");
            Messages.Call(so, "OnEnable");
            return so;
        }
    }

    // Copies a GameObject hierarchy for Instantiate: objects first, then their fields with references into the copied
    // hierarchy pointed at the copies.
    internal static class Cloning
    {
        internal static GameObject CopyHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform, SceneManager.ActiveData);
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            go.SetActiveSilently(src.activeSelf);
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.CopyLocalFrom(src.transform);
            foreach (Component c in src.ComponentList)
            {
                if (c is Transform) continue;
                Component nc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachSilently(nc);
                map[c] = nc;
            }
            foreach (Transform child in src.transform.ChildList)
            {
                GameObject cc = CopyHierarchy(child.gameObject, map);
                cc.transform.SetParentInternal(go.transform, false);
            }
            return go;
        }

        internal static void CopyFields(Dictionary<Object, Object> map)
        {
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is Component src && !(src is Transform)) CopyComponent(src, (Component)pair.Value, map);
            }
        }

        private static readonly Assembly s_Engine = typeof(Object).Assembly;

        private static void CopyComponent(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engine = t.Assembly == s_Engine;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (engine)
                    {
                        if (f.IsDefined(typeof(NonSerializedAttribute))) continue;
                        f.SetValue(dst, CopyValue(f.GetValue(src), map, true));
                    }
                    else if (Serialized(f))
                    {
                        object v = f.GetValue(src);
                        if (Serializable(f.FieldType)) f.SetValue(dst, CopyValue(v, map, false));
                    }
                }
            }
            if (src is Behaviour sb) ((Behaviour)dst).SetEnabledSilently(sb.enabled);
            if (src is Collider sc) ((Collider)dst).enabled = sc.enabled;
        }

        private static bool Serialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral) return false;
            if (f.IsDefined(typeof(NonSerializedAttribute))) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField));
        }

        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.Assembly == s_Engine && t.IsValueType) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || IsSystem(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        // The framework's own types (Dictionary, HashSet…) are not serialized by Unity, [Serializable] or not.
        internal static bool IsSystem(Type t) => t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System."));

        private static object CopyValue(object v, Dictionary<Object, Object> map, bool engine, int depth = 0)
        {
            switch (v)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object n) ? n : o;
                case string _:
                    return v;
                case Array a:
                {
                    var na = (Array)a.Clone();
                    Type et = a.GetType().GetElementType();
                    if (!et.IsPrimitive && !et.IsEnum && !(engine && et.IsValueType))
                    {
                        for (int i = 0; i < na.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, engine, depth), i);
                    }
                    return na;
                }
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in list) nl.Add(CopyValue(e, map, engine, depth));
                    return nl;
                }
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || engine) return v;
            if (!t.IsValueType && (!t.IsDefined(typeof(SerializableAttribute), false) || IsSystem(t))) return v;
            if (depth >= 10) return t.IsValueType ? v : null;
            object copy = t.IsValueType ? v
                : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true)
                    : RuntimeHelpers.GetUninitializedObject(t);
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (Serialized(f) && Serializable(f.FieldType)) f.SetValue(copy, CopyValue(f.GetValue(v), map, false, depth + 1));
            }
            return copy;
        }

        // Gives a memberwise copy of an asset its own arrays and lists.
        internal static void DeepenCollections(Object copy)
        {
            for (Type t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(copy);
                    if (v is Array a) f.SetValue(copy, a.Clone());
                    else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                        f.SetValue(copy, Activator.CreateInstance(v.GetType(), l));
                    else if (v != null && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>))
                        f.SetValue(copy, Activator.CreateInstance(v.GetType(), v));
                }
            }
        }
    }
}
