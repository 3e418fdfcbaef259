// Stand-in for Unity's UnityEngine.Resources: registered assets, else a blank placeholder of the asked type (engine not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>();
        static readonly Dictionary<string, Object> placeholders = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        /// <summary>
        /// A path with no registered asset of a fitting type usually yields a new blank placeholder
        /// named after the last path segment and cached per type and path, unlike Unity, which
        /// returns null for a missing resource.
        /// </summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (registered.TryGetValue(path, out var r) && r != null)
            {
                if (systemTypeInstance.IsInstanceOfType(r)) return r;
                if (r is GameObject g && typeof(Component).IsAssignableFrom(systemTypeInstance)) { var c = g.GetComponent(systemTypeInstance); if (c != null) return c; }
            }
            string key = systemTypeInstance.FullName + ":" + path;
            if (placeholders.TryGetValue(key, out var p) && p != null) return p;
            p = Placeholder(systemTypeInstance, path.Substring(path.LastIndexOf('/') + 1));
            if (p != null) placeholders[key] = p;
            return p;
        }
        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>(path);
        public static Object GetBuiltinResource(Type type, string path) => Load(path, type);
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string prefix = path.TrimEnd('/') + "/";
            return registered.Where(kv => (path.Length == 0 || kv.Key == path || kv.Key.StartsWith(prefix)) && systemTypeInstance.IsInstanceOfType(kv.Value))
                .Select(kv => kv.Value).ToArray();
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var list = new List<Object>();
            foreach (var g in Engine.AllObjects())
            {
                if (type.IsInstanceOfType(g)) list.Add(g);
                list.AddRange(g.comps.Where(c => !c.destroyed && type.IsInstanceOfType(c)));
            }
            list.AddRange(registered.Values.Concat(placeholders.Values).Where(o => o != null && !(o is GameObject) && !(o is Component) && type.IsInstanceOfType(o)));
            return list.Distinct().ToArray();
        }
        /// <summary>
        /// Nothing is ever unloaded here: this returns an already finished operation, and
        /// UnloadAsset below ignores its argument.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => AsyncOperation.Done();
        public static void UnloadAsset(Object assetToUnload) { }

        internal static void Reset() { placeholders.Clear(); }

        internal static GameObject NewAsset(string name)
        {
            var g = new GameObject(name);
            g.SetScene(Engine.AssetScene);
            return g;
        }

        static Object Placeholder(Type type, string name)
        {
            Object o;
            if (type == typeof(Object) || type == typeof(GameObject)) o = NewAsset(name);
            else if (typeof(Component).IsAssignableFrom(type)) return type.IsAbstract ? null : NewAsset(name).AddComponent(type);
            else if (type == typeof(Sprite)) o = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
            else if (type.IsAbstract) return null;
            else o = Construct(type);
            if (o != null) o.name = name;
            return o;
        }

        internal static Object Construct(Type type)
        {
            var ctors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(c => c.GetParameters().Length);
            foreach (var c in ctors)
            {
                try
                {
                    var args = c.GetParameters().Select(p => p.ParameterType == typeof(int) ? 2 : p.ParameterType == typeof(string) ? "" :
                        p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
                    return (Object)c.Invoke(args);
                }
                catch (Exception) { }
            }
            return null;
        }
    }
}
