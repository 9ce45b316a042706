// Stand-in for UnityEngine (Unity 6): GameObject, with its components, activation (OnEnable/OnDisable down the hierarchy), Find and CreatePrimitive.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_Components = new List<Component>();
        private bool m_ActiveSelf = true;
        private Transform m_Transform;
        private string m_Tag = "Untagged";
        internal SceneData m_Scene;

        public GameObject(string name) : this(name, false, SceneManager.ActiveData)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, components != null && components.Any(NeedsRect), SceneManager.ActiveData)
        {
            if (components == null) return;
            foreach (Type t in components)
            {
                AddComponent(t);
            }
        }

        // scene null: an asset (a prefab), outside every scene, never active in a hierarchy.
        internal GameObject(string name, bool rect, SceneData scene)
        {
            this.name = name;
            m_Transform = rect ? new RectTransform() : new Transform();
            AttachSilently(m_Transform);
            m_Scene = scene;
            scene?.Roots.Add(this);
        }

        private static bool NeedsRect(Type t) =>
            typeof(RectTransform).IsAssignableFrom(t) ||
            t.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>().Any(r => r.Types.Any(NeedsRect));

        internal List<Component> ComponentList => m_Components;

        internal SceneData SceneData
        {
            get
            {
                Transform root = m_Transform.root;
                return root.gameObject.m_Scene;
            }
        }

        public Transform transform => m_Transform;

        /// <summary>
        /// The stub stores any int as the layer, unlike Unity, which logs an error and rejects a
        /// layer outside 0..31.
        /// </summary>
        public int layer { get; set; }

        public string tag
        {
            get => m_Tag;
            // The stub accepts any tag string, unlike Unity, which throws a UnityException for a
            // tag that is not defined in the Tag Manager.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public Scene scene => SceneData?.Handle ?? default;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.m_ActiveSelf) return false;
                    if (t.parent == null) return t.gameObject.m_Scene != null;
                }
                return false;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Engine.HierarchyActivity(this, now);
        }

        internal void SetActiveSilently(bool value) => m_ActiveSelf = value;

        // Awake/OnEnable for a freshly built hierarchy (Instantiate), when it sits active in a scene.
        internal void Activated()
        {
            if (activeInHierarchy) Engine.HierarchyActivity(this, true);
        }

        internal void AttachSilently(Component c)
        {
            c.m_GameObject = this;
            if (c is Transform t && m_Components.Count > 0 && m_Components[0] is Transform)
            {
                m_Components[0] = t;
                m_Transform = t;
            }
            else
            {
                m_Components.Add(c);
            }
            if (c is MonoBehaviour mb) Engine.Register(mb);
        }

        internal void Detach(Component c) => m_Components.Remove(c);

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform)) ReplaceTransform(new RectTransform());
                return m_Transform;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in req.Types)
                {
                    if (t != null && GetComponent(t) == null) AddComponent(t);
                }
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            AttachSilently(c);
            if (c is MeshCollider mc) mc.TakeFilterMesh();
            if (activeInHierarchy) Engine.ComponentAwake(c);
            return c;
        }

        private void ReplaceTransform(Transform next)
        {
            Transform old = m_Transform;
            next.TakeOver(old);
            AttachSilently(next);
            old.MarkDestroyed();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t && !c.m_Destroyed) return t;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in Walk(includeInactive))
            {
                T c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (GameObject go in Walk(includeInactive)) list.AddRange(go.GetComponents<T>());
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = m_Transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                list.AddRange(t.gameObject.GetComponents<T>());
            }
            return list.ToArray();
        }

        // Depth first, this object first; inactive objects and everything under them are left out unless asked for.
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            var stack = new Stack<Transform>();
            stack.Push(m_Transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (t.m_Destroyed) continue;
                if (!includeInactive && !t.gameObject.m_ActiveSelf) continue;
                yield return t.gameObject;
                List<Transform> kids = t.ChildList;
                for (int i = kids.Count - 1; i >= 0; i--) stack.Push(kids[i]);
            }
        }

        // ---- find ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.StartsWith("/") ? name.Substring(1) : name;
            string first = path.Split('/')[0];
            string rest = path.Length > first.Length ? path.Substring(first.Length + 1) : null;
            foreach (SceneData s in SceneManager.LoadedData())
            {
                foreach (GameObject root in s.Roots.ToArray())
                {
                    if (!root.activeInHierarchy) continue;
                    if (!name.Contains("/"))
                    {
                        foreach (GameObject go in root.Walk(false))
                        {
                            if (go.name == name) return go;
                        }
                    }
                    else if (root.name == first)
                    {
                        if (rest == null) return root;
                        Transform t = root.transform.Find(rest);
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                    else if (!name.StartsWith("/"))
                    {
                        foreach (GameObject go in root.Walk(false))
                        {
                            if (go.name != first) continue;
                            Transform t = rest == null ? go.transform : go.transform.Find(rest);
                            if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                        }
                    }
                }
            }
            return null;
        }

        // ---- primitives ----

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Primitives.MeshFor(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                // In the stub, Cylinder, Plane and Quad all get a MeshCollider over the primitive
                // mesh, unlike Unity, which gives a Cylinder primitive a CapsuleCollider.
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }

        internal override void DestroyNow() => Engine.DestroyGameObject(this);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
            m_Type2 = requiredComponent3;
        }

        internal IEnumerable<Type> Types => new[] { m_Type0, m_Type1, m_Type2 }.Where(t => t != null);
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true)]
    public sealed class SerializeField : Attribute
    {
    }
}
