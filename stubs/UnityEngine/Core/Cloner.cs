// Stand-in for Unity's object cloning behind Object.Instantiate (engine not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = (Object)memberwiseClone.Invoke(original, null);
                copy.instanceId = Object.NewId();
                map[original] = copy;
                CopyFields(original, copy, map, typeof(Object));
                copy.name = original.name + "(Clone)";
                return copy;
            }
            Engine.Suspend();
            try
            {
                var pairs = new List<KeyValuePair<Component, Component>>();
                var root = CloneTree(src, map, pairs);
                root.name = src.name + "(Clone)";
                foreach (var p in pairs) CopyFields(p.Key, p.Value, map, Stop(p.Key));
                var t = root.tr; var st = src.tr;
                if (parent != null) t.AttachRaw(parent);
                if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
                else if (parent == null || worldSpace) { t.position = st.position; t.rotation = st.rotation; }
                return (Object)map[original];
            }
            finally { Engine.Resume(); }
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var dst = new GameObject(src.name, src.tr.GetType());
            dst.activeSelfField = src.activeSelfField;
            dst.tag = src.tag; dst.layer = src.layer;
            map[src] = dst; map[src.tr] = dst.tr;
            dst.tr.CopyLocalFrom(src.tr);
            pairs.Add(new KeyValuePair<Component, Component>(src.tr, dst.tr));
            foreach (var c in src.comps)
            {
                if (c is Transform || c.destroyed) continue;
                var n = dst.AddRaw(c.GetType());
                if (c is Behaviour b) ((Behaviour)n).enabledField = b.enabledField;
                map[c] = n;
                pairs.Add(new KeyValuePair<Component, Component>(c, n));
            }
            Engine.Wake(dst.tr);
            foreach (var c in dst.comps) Engine.Wake(c);
            foreach (var child in src.tr.children)
            {
                var cc = CloneTree(child.go, map, pairs);
                cc.tr.parentT = dst.tr;
                dst.tr.children.Add(cc.tr);
            }
            return dst;
        }

        static Type Stop(Component c) => c is Transform ? typeof(Transform) : c is MonoBehaviour ? typeof(MonoBehaviour) : c is Behaviour ? typeof(Behaviour) : typeof(Component);

        static void CopyFields(object src, object dst, Dictionary<object, object> map, Type stop)
        {
            for (var t = src.GetType(); t != null && t != stop && t != typeof(object); t = t.BaseType)
            {
                bool stub = SerializationRules.IsStubType(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (stub ? typeof(Delegate).IsAssignableFrom(f.FieldType) : !SerializationRules.IsSerialized(f)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, stub));
                }
            }
        }

        static object CopyValue(object v, Dictionary<object, object> map, bool stub)
        {
            // A null value stays null in this stub; Unity's serializer never keeps null in a field
            // of a serializable class type and fills the clone's field with a new default
            // instance.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate) return v;
            if (t.IsValueType && SerializationRules.IsStubType(t)) return v;
            // Values that were already copied are taken back from map, so two fields that shared
            // one plain serializable object still share a single copy; Unity serializes such
            // objects inline unless the field has SerializeReference, which gives each field its
            // own copy.
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, stub), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                if (!typeof(Delegate).IsAssignableFrom(t.GetGenericArguments()[0]))
                    foreach (var e in (IList)v) nl.Add(CopyValue(e, map, stub));
                return nl;
            }
            if (stub && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var nd = (IDictionary)Activator.CreateInstance(t);
                map[v] = nd;
                foreach (DictionaryEntry e in (IDictionary)v) nd[CopyValue(e.Key, map, stub)] = CopyValue(e.Value, map, stub);
                return nd;
            }
            bool own = SerializationRules.IsStubType(t);
            if (!own && (!t.IsDefined(typeof(SerializableAttribute), false) || (t.Namespace ?? "").StartsWith("System"))) return v;
            var n = memberwiseClone.Invoke(v, null);
            map[v] = n;
            CopyFields(v, n, map, typeof(object));
            return n;
        }
    }
}
