// The start's generic wiring step: it plays the part of Unity's scene data for the serialized fields that are still null.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Example
{
    public static class Wiring
    {
        static readonly string[] libraries = { "UnityEngine", "TMPro", "Lean", "Michsky", "SimpleFileBrowser", "BezierSolution", "DanielLochner", "Siccity" };
        // Library components the code expects once per scene: a field of such a type gets the scene's instance.
        static readonly Type[] shared = { typeof(Camera), typeof(Canvas), typeof(EventSystem), typeof(Lean.Touch.LeanTouch) };
        static readonly Dictionary<Type, Type> concrete = new Dictionary<Type, Type>
        {
            { typeof(TMP_Text), typeof(TextMeshProUGUI) }, { typeof(Graphic), typeof(Image) }, { typeof(MaskableGraphic), typeof(Image) },
            { typeof(Selectable), typeof(Button) }, { typeof(Collider), typeof(BoxCollider) }, { typeof(Renderer), typeof(MeshRenderer) },
        };

        // Components that a prefab field's users look up on the prefab's instances, by field name (set by the scene builders).
        public static readonly Dictionary<string, Type[]> PrefabComponents = new Dictionary<string, Type[]>();
        // App components that a scene holds as its own roots: a field of such a type in another scene stays empty.
        public static readonly HashSet<Type> NotCreated = new HashSet<Type>();
        // App widgets (a button's look, a mode button) that each field has on its own object, not the scene's one.
        public static readonly HashSet<Type> OwnObject = new HashSet<Type>();
        // App components whose "...Tapped()" methods the scene builders wire themselves (a prefab's, a menu's): no buttons made for them.
        public static readonly HashSet<Type> NoTaps = new HashSet<Type>();

        public static bool IsApp(Type t) => t.Namespace == null || !libraries.Any(n => t.Namespace == n || t.Namespace.StartsWith(n + "."));
        static bool IsPrefabName(string name) => name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0;

        // Wires every app component under the active scene's roots, including the ones the wiring itself adds.
        public static void WireScene() => Wire(() => SceneManager.GetActiveScene().GetRootGameObjects(), false);

        static void Wire(Func<GameObject[]> roots, bool prefab)
        {
            var done = new HashSet<Component>();
            for (bool more = true; more;)
            {
                more = false;
                foreach (var c in roots().SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>(true)).ToList())
                    if (IsApp(c.GetType()) && done.Add(c)) { WireFields(c, roots, prefab); WireTaps(c); more = true; }
            }
        }

        static void WireFields(MonoBehaviour c, Func<GameObject[]> roots, bool prefab)
        {
            for (var t = c.GetType(); t != null && IsApp(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.IsDefined(typeof(NonSerializedAttribute)) || f.IsDefined(typeof(HideInInspector)) || f.GetValue(c) != null) continue;
                    var v = Make(c, f, roots, prefab);
                    if (v != null) f.SetValue(c, v);
                }
        }

        static object Make(MonoBehaviour owner, FieldInfo field, Func<GameObject[]> roots, bool prefab)
        {
            string name = field.Name;
            Type type = field.FieldType;
            if (type == typeof(GameObject)) return IsPrefabName(name) ? Prefab(name, LookedUp(field)) : Carrying(Child(owner, name), field);
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (typeof(Transform).IsAssignableFrom(type)) return Add(Carrying(Child(owner, name), field), type);
                if (IsPrefabName(name)) return Prefab(name, LookedUp(field).Append(type).ToArray()).GetComponent(type);
                if ((IsApp(type) && !OwnObject.Contains(type)) || shared.Contains(type))
                {
                    var found = owner.GetComponent(type) ?? roots().SelectMany(r => r.GetComponentsInChildren(type, true)).FirstOrDefault()
                        ?? (prefab ? null : UnityEngine.Object.FindObjectOfType(type, true) as Component);
                    if (found != null || (prefab && IsApp(type)) || NotCreated.Contains(type)) return found;
                }
                var t = Concrete(type);
                return t == null ? null : WithOwnLookups(Add(Carrying(Child(owner, name), field), t));
            }
            if (type == typeof(Material)) return new Material(Shader.Find("Standard")) { name = name }; // an assigned material asset
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type == typeof(string)) return "";
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
            if (type.IsClass && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
                return Activator.CreateInstance(type);
            return null;
        }

        // A stage's own controls sit in its UI object, which the stage shows only while it runs.
        static GameObject Child(Component owner, string name)
        {
            var parent = owner.transform;
            if (owner is _StageController stage && name != nameof(stage.uiStageGameObject) && name != nameof(stage.uiAppModeStageButtonsGameObject))
                parent = (stage.uiStageGameObject ?? (stage.uiStageGameObject = Child(owner, nameof(stage.uiStageGameObject)))).transform;
            var t = parent.Find(name);
            if (t != null) return t.gameObject;
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            return g;
        }

        static Component Add(GameObject g, Type type) => g.GetComponent(type) ?? g.AddComponent(type);
        static Type Concrete(Type t) => t.IsInterface ? null : !t.IsAbstract ? t : concrete.TryGetValue(t, out var c) ? c : null;

        static GameObject Carrying(GameObject g, FieldInfo field)
        {
            foreach (var t in LookedUp(field)) Add(g, t);
            return g;
        }

        // The components that the code looks up on a field's object (`field.GetComponent<T>()` and `...InChildren<T>()`),
        // read once from the app's compiled method bodies.
        static Dictionary<FieldInfo, HashSet<Type>> lookups;
        static Type[] LookedUp(FieldInfo field)
        {
            if (lookups == null)
            {
                lookups = new Dictionary<FieldInfo, HashSet<Type>>();
                foreach (var type in typeof(MainRouter).Assembly.GetTypes().Where(IsApp))
                    foreach (var m in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        Scan(m, type.Module);
            }
            return field != null && lookups.TryGetValue(field, out var set) ? set.Select(Concrete).Where(t => t != null).ToArray() : new Type[0];
        }

        // The library components (Image, LeanButton...) that a new app component looks up on its own object (`GetComponent<T>()`).
        static readonly Dictionary<Type, HashSet<Type>> ownLookups = new Dictionary<Type, HashSet<Type>>();
        static Component WithOwnLookups(Component c)
        {
            LookedUp(null);
            for (var t = c.GetType(); t != null && IsApp(t); t = t.BaseType)
                if (ownLookups.TryGetValue(t, out var set)) foreach (var u in set.Select(Concrete).Where(u => u != null)) Add(c.gameObject, u);
            return c;
        }

        static void Scan(MethodInfo m, Module module)
        {
            byte[] il;
            try { il = m.GetMethodBody()?.GetILAsByteArray(); } catch (Exception) { return; }
            if (il == null) return;
            for (int i = 0; i + 5 <= il.Length; i++)
            {
                if (il[i] != 0x02 || (il[i + 1] != 0x28 && il[i + 1] != 0x6F)) continue; // ldarg.0, then call/callvirt
                try
                {
                    var call = module.ResolveMethod(BitConverter.ToInt32(il, i + 2)) as MethodInfo;
                    var u = call?.IsGenericMethod == true && call.Name == "GetComponent" ? call.GetGenericArguments()[0] : null;
                    if (u == null || !(u == typeof(CanvasGroup) || new[] { "UnityEngine.UI", "TMPro", "Lean.Gui" }.Contains(u.Namespace))) continue;
                    if (!ownLookups.TryGetValue(m.DeclaringType, out var set)) ownLookups[m.DeclaringType] = set = new HashSet<Type>();
                    set.Add(u);
                }
                catch (Exception) { }
            }
            for (int i = 0; i + 10 <= il.Length; i++)
            {
                if (il[i] != 0x7B || (il[i + 5] != 0x28 && il[i + 5] != 0x6F)) continue; // ldfld, then call/callvirt
                try
                {
                    var f = module.ResolveField(BitConverter.ToInt32(il, i + 1));
                    var call = module.ResolveMethod(BitConverter.ToInt32(il, i + 6)) as MethodInfo;
                    if (call == null || !call.IsGenericMethod || (call.Name != "GetComponent" && call.Name != "GetComponentInChildren")) continue;
                    if (!lookups.TryGetValue(f, out var set)) lookups[f] = set = new HashSet<Type>();
                    set.Add(call.GetGenericArguments()[0]);
                }
                catch (Exception) { }
            }
        }

        // A prefab asset carrying the components its users look up; its own fields are wired within the prefab.
        static GameObject Prefab(string name, Type[] more)
        {
            var types = (PrefabComponents.TryGetValue(name, out var listed) ? listed : new Type[0]).Concat(more).Distinct().ToArray();
            var p = Host.CreatePrefab(name, types);
            Wire(() => new[] { p }, true);
            return p;
        }

        // The buttons that a scene wires to a component's public "...Tapped()" methods: the button is the object of the
        // matching "...Button" field, else a child of that name. A field typed Button is left to the code that wires it.
        static void WireTaps(MonoBehaviour c)
        {
            if (NoTaps.Contains(c.GetType())) return;
            foreach (var m in c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!m.Name.EndsWith("Tapped") || m.Name.Length == 6 || m.ReturnType != typeof(void) || m.GetParameters().Length != 0 || !IsApp(m.DeclaringType)) continue;
                string buttonName = char.ToLowerInvariant(m.Name[0]) + m.Name.Substring(1, m.Name.Length - 7) + "Button";
                var field = c.GetType().GetField(buttonName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                if (field != null && typeof(Selectable).IsAssignableFrom(field.FieldType)) continue;
                var g = (field?.GetValue(c) as GameObject) ?? Child(c, buttonName);
                ((Button)Add(g, typeof(Button))).onClick.AddListener((UnityAction)Delegate.CreateDelegate(typeof(UnityAction), c, m));
            }
        }
    }
}
