// Stand-in for Unity's UnityEngine.Random (engine not available here).
using System;

namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random s_Rng = new System.Random();
        public static float value { get { lock (s_Rng) return (float)(s_Rng.Next(0, 16777217) / 16777216.0); } }
        public static Color ColorHSV() => Color.HSVToRGB(value, value, value, true);
    }
}
