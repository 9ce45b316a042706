// Stand-in for UnityEngine (Unity 6): Resources, over the objects the game stand-in registers (StandIn.Engine.RegisterResource) and every loaded object.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly List<(string path, Object obj)> s_Registered = new List<(string, Object)>();

        internal static void Register(string path, Object obj)
        {
            if (obj is GameObject go && go.m_Scene != null)
            {
                if (go.transform.parent != null) throw new ArgumentException("Only a root GameObject can be a resource.");
                if (go.activeInHierarchy) Engine.HierarchyActivity(go, false);
                go.m_Scene.Roots.Remove(go);
                go.m_Scene = null;
            }
            s_Registered.Add((path.Replace('\\', '/').Trim('/'), obj));
        }

        internal static void Clear() => s_Registered.Clear();

        private static bool Under(string path, string folder) =>
            folder.Length == 0 || string.Equals(path, folder, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);

        private static Object As(Object o, Type type)
        {
            if (type.IsInstanceOfType(o)) return o;
            if (o is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        private static Object Load(string path, Type systemTypeInstance)
        {
            string p = path.Replace('\\', '/').Trim('/');
            foreach (var (rp, obj) in s_Registered)
            {
                if (obj.m_Destroyed || !string.Equals(rp, p, StringComparison.OrdinalIgnoreCase)) continue;
                Object found = As(obj, systemTypeInstance);
                if (found != null) return found;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();

        private static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string p = path.Replace('\\', '/').Trim('/');
            var list = new List<Object>();
            foreach (var (rp, obj) in s_Registered)
            {
                if (obj.m_Destroyed || !Under(rp, p)) continue;
                Object found = As(obj, systemTypeInstance);
                if (found != null) list.Add(found);
            }
            return list.ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects().OfType<T>().Where(o => !o.m_Destroyed).ToArray();

    }
}
