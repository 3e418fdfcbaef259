// Stand-in for Unity's UnityEngine.Object (engine not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int lastId;
        internal static int NewId() => System.Threading.Interlocked.Increment(ref lastId);
        internal int instanceId = NewId();
        internal bool destroyed;
        string objectName = "";

        public string name
        {
            get { var c = this as Component; return c != null && c.go != null ? c.go.name : objectName; }
            set { var c = this as Component; if (c != null && c.go != null) c.go.name = value; else objectName = value ?? ""; }
        }

        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object x, Object y) { bool xn = IsNull(x), yn = IsNull(y); return xn || yn ? xn && yn : ReferenceEquals(x, y); }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj, float t = 0f) { if (!IsNull(obj)) Engine.ScheduleDestroy(obj, t); }
        /// <summary>
        /// allowDestroyingAssets is ignored, so assets are destroyed here without it, unlike Unity,
        /// which refuses to destroy assets unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) { if (!IsNull(obj)) Engine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.SetScene(Engine.DontDestroyScene);
        }

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var go in Engine.SceneObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.comps.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        public static Object FindObjectOfType(Type type) => FindAll(type, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindAll(type, includeInactive).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => (T)FindAll(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindAll(typeof(T), includeInactive).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => FindAll(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => FindAll(type, includeInactive).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object FindAnyObjectByType(Type type) => FindObjectOfType(type, false);
        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive) => FindObjectOfType(type, findObjectsInactive == FindObjectsInactive.Include);
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object FindFirstObjectByType(Type type) => FindObjectOfType(type, false);
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive) => FindObjectOfType(type, findObjectsInactive == FindObjectsInactive.Include);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var r = FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
            return sortMode == FindObjectsSortMode.InstanceID ? r.OrderBy(o => o.instanceId).ToArray() : r;
        }
        /// <summary>
        /// sortMode is ignored in both Type overloads, so InstanceID ordering is not applied,
        /// unlike the generic overload above and unlike Unity.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) => FindObjectsOfType(type, findObjectsInactive == FindObjectsInactive.Include);
    }
}
