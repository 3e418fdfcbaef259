// Stand-in for Unity's UnityEngine.JsonUtility, with Unity's field rules on Newtonsoft.Json (engine not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Gives Unity's JsonUtility API on top of Newtonsoft.Json. The resolver limits members to
    /// fields that pass SerializationRules, gathered with base-class fields first. It leaves out
    /// every field whose type derives from Object, so such references are neither written nor read.
    /// Types without a parameterless constructor are created uninitialized, so field initializers
    /// and constructors do not run for them.
    /// </summary>
    public static class JsonUtility
    {
        sealed class UnityRules : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var list = new List<MemberInfo>();
                for (var t = objectType; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                    list.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => SerializationRules.IsSerialized(f) && !typeof(Object).IsAssignableFrom(f.FieldType)));
                return list;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                if (c.DefaultCreator == null && !objectType.IsAbstract && !objectType.IsInterface)
                    c.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                return c;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityRules(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            DateParseHandling = DateParseHandling.None,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Culture = System.Globalization.CultureInfo.InvariantCulture,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            return JsonConvert.DeserializeObject(json, type, settings);
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            JsonConvert.PopulateObject(json, objectToOverwrite, settings);
        }
    }

    internal static class SerializationRules
    {
        internal static bool IsStubType(Type t)
        {
            var ns = t.Namespace ?? "";
            return ns == "UnityEngine" || ns.StartsWith("UnityEngine.") || ns == "TMPro";
        }

        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized
            && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && SerializableType(f.FieldType);

        internal static bool SerializableType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && SerializableElement(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableElement(t.GetGenericArguments()[0]);
            return SerializableElement(t);
        }

        static bool SerializableElement(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray || t.IsPointer || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (IsStubType(t)) return true;
            if ((t.Namespace ?? "").StartsWith("System")) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract;
        }
    }
}
