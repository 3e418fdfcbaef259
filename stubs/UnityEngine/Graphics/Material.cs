// Stand-in for Unity's UnityEngine.Material and UnityEngine.Shader (engine not available here; nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        Shader(string n) { name = n; }
        /// <summary>
        /// Any non-empty name yields a shader, created on first request and shared afterwards,
        /// whereas Unity's Shader.Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Shaders) { if (!s_Shaders.TryGetValue(name, out Shader s)) s_Shaders[name] = s = new Shader(name); return s; }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        int m_RenderQueue = -1;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; m_RenderQueue = source.m_RenderQueue;
            foreach (var kv in source.m_Colors) m_Colors[kv.Key] = kv.Value;
            foreach (var kv in source.m_Floats) m_Floats[kv.Key] = kv.Value;
            foreach (var kv in source.m_Vectors) m_Vectors[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// Until set, the queue reads as 2000 whatever the shader, whereas Unity returns the
        /// shader's own queue.
        /// </summary>
        public int renderQueue { get => m_RenderQueue < 0 ? 2000 : m_RenderQueue; set => m_RenderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void SetColor(string n, Color c) => m_Colors[n] = c;
        public Color GetColor(string n) => m_Colors.TryGetValue(n, out Color c) ? c : (m_Vectors.TryGetValue(n, out Vector4 v) ? (Color)v : new Color(0, 0, 0, 0));
        public void SetFloat(string n, float f) => m_Floats[n] = f;
        public float GetFloat(string n) => m_Floats.TryGetValue(n, out float f) ? f : 0f;
        public void SetInt(string n, int i) => m_Floats[n] = i;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetVector(string n, Vector4 v) => m_Vectors[n] = v;
        public bool HasProperty(string n) => m_Colors.ContainsKey(n) || m_Floats.ContainsKey(n) || m_Vectors.ContainsKey(n) || DefaultProperties.Contains(n);

        // No shader sources exist here; the common built-in properties are treated as present on every shader.
        static readonly HashSet<string> DefaultProperties = new HashSet<string> { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_EmissionColor" };
    }
}
