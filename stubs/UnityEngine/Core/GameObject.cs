// Stand-in for Unity's UnityEngine.GameObject (engine not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal Transform tr;
        internal bool activeSelfField = true;
        internal int sceneHandle;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = Engine.ActiveSceneHandle;
            Type trType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            tr = (Transform)Activator.CreateInstance(trType, true);
            tr.go = this;
            comps.Add(tr);
            Engine.RegisterGameObject(this);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        /// <summary>
        /// The tag and layer setters accept any value in this stub. Unity reports an error for a
        /// tag that is not defined in the tag manager, and for a layer outside 0 to 31.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public Scene scene => new Scene(sceneHandle);
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => activeSelfField;
        internal bool isAsset => sceneHandle == Engine.AssetScene;
        public bool activeInHierarchy => !destroyed && activeSelfField && !isAsset && (tr.parentT == null || tr.parentT.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfField) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }

        internal void SetScene(int handle)
        {
            bool was = activeInHierarchy;
            foreach (var g in Engine.Subtree(this)) g.sceneHandle = handle;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (typeof(Transform).IsAssignableFrom(componentType)) return tr.GetType() == componentType ? tr : tr.ReplaceWith(componentType);
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && !req.IsAbstract && GetComponent(req) == null) AddComponent(req);
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning("Cannot add another " + componentType.Name + " to " + name);
                return null;
            }
            var c = AddRaw(componentType);
            Engine.Wake(c);
            return c;
        }

        internal Component AddRaw(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            comps.Add(c);
            Engine.RegisterComponent(c);
            return c;
        }

        public Component GetComponent(Type type) { foreach (var c in comps) if (type.IsInstanceOfType(c)) return c; return null; }
        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;
        public Component GetComponent(string type) => comps.FirstOrDefault(c => c.GetType().Name == type || c.GetType().FullName == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public Component[] GetComponents(Type type) => comps.Where(type.IsInstanceOfType).ToArray();
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(comps.OfType<T>()); }

        // As in Unity, the object it is called on is searched even when inactive; inactive children only with includeInactive.
        IEnumerable<Component> InChildren(Type type, bool includeInactive) =>
            Engine.Subtree(this).Where(g => includeInactive || g == this || g.activeInHierarchy).SelectMany(g => g.comps.ToArray()).Where(type.IsInstanceOfType);
        IEnumerable<Component> InParent(Type type, bool includeInactive)
        {
            for (var t = tr; t != null; t = t.parentT)
                if (includeInactive || t.go.activeInHierarchy)
                    foreach (var c in t.go.comps.ToArray()) if (type.IsInstanceOfType(c)) yield return c;
        }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => InChildren(type, includeInactive).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => InChildren(typeof(T), includeInactive).FirstOrDefault() is T t ? t : default;
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => InChildren(type, includeInactive).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => InParent(type, includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>(bool includeInactive = false) => InParent(typeof(T), includeInactive).FirstOrDefault() is T t ? t : default;
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => InParent(type, includeInactive).ToArray();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => InParent(typeof(T), includeInactive).Cast<T>().ToArray();

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool found = false;
            foreach (var c in comps.ToArray())
                if (c is MonoBehaviour mb && !c.destroyed) found |= Engine.Send(mb, methodName, value, true);
            if (!found && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var r in Engine.Roots().Where(g => g.name == parts[0]))
                {
                    var t = parts.Length == 1 ? r.tr : r.tr.Find(parts[1]);
                    if (t != null && t.go.activeInHierarchy) return t.go;
                }
                return null;
            }
            return Engine.SceneObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => Engine.SceneObjects().FirstOrDefault(g => g.tag == tag && g.activeInHierarchy);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.SceneObjects().Where(g => g.tag == tag && g.activeInHierarchy).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Primitives.Build(type);
            mesh.name = type.ToString();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                // Here, Cylinder, Plane and Quad all get a MeshCollider. Unity gives the Cylinder
                // primitive a CapsuleCollider instead.
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
}
