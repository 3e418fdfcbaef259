// Stand-in for the engine's own start-up: the host API that the start (and tests) use to run the player (engine not available here).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Host
    {
        public static string Version { get; set; } = "1.0.0";
        public static NetworkReachability InternetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static float FrameSeconds { get; set; } = 1f / 60f;
        public static TextWriter LogWriter { get; set; } = Console.Out;
        public static bool IsQuitting => Engine.quitting;
        public static string DataFolder => Application.dataFolder;
        public static IReadOnlyList<string> OpenedUrls => Application.openedUrls;

        public static void RegisterScene(string name, Action build)
        {
            Engine.builders[name] = build;
            if (!Engine.sceneOrder.Contains(name)) Engine.sceneOrder.Add(name);
        }

        public static void Boot(string dataFolder, string firstScene)
        {
            Engine.Reset();
            Application.Reset(dataFolder);
            SceneManager.Reset();
            Resources.Reset();
            PlayerPrefs.Load();
            Engine.LoadNow(firstScene, LoadSceneMode.Single, () => Engine.RunInitializers(false));
            Engine.RunInitializers(true);
        }

        public static void Frame() => Engine.Frame(FrameSeconds);
        public static void Frames(int count) { for (int i = 0; i < count && !IsQuitting; i++) Frame(); }

        public static void RegisterResource(string path, Object asset) => Resources.registered[path] = asset;
        public static GameObject CreatePrefab(string name, params Type[] components)
        {
            var g = Resources.NewAsset(name);
            foreach (var t in components) g.AddComponent(t);
            return g;
        }
        public static void SetFocus(bool focused) => Engine.Focus(focused);
        public static void SetPause(bool paused) => Engine.Pause(paused);
        public static void OpenDeepLink(string url) => Application.RaiseDeepLink(url);
    }
}
