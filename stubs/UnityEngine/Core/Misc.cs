// Stand-in for Unity's small engine types: LayerMask, ScriptableObject, TextAsset, Profiler, AOT attribute (engine not available here).
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            var m = Engine.FindMethod(type, "Awake", 0);
            if (m != null) m.Invoke(so, null);
            m = Engine.FindMethod(type, "OnEnable", 0);
            if (m != null) m.Invoke(so, null);
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
        public long dataSize => data.Length;
        public override string ToString() => text;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool enabled { get; set; }
        /// <summary>
        /// These figures come from the .NET garbage-collected heap only, not from Unity's native
        /// memory, and the sampling calls below do nothing.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}
