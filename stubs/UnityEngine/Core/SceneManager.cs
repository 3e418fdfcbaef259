// Stand-in for Unity's UnityEngine.SceneManagement (engine not available here).
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int h;
        internal Scene(int handle) { h = handle; }
        SceneRec Rec => Engine.scenes.TryGetValue(h, out var r) ? r : null;
        public int handle => h;
        public string name => Rec?.name;
        public int buildIndex => Rec?.buildIndex ?? -1;
        public bool isLoaded => Rec?.loaded ?? false;
        /// <summary>
        /// The path is always built from the scene name under Assets/Scenes, unlike Unity, which
        /// reports the scene's actual asset path.
        /// </summary>
        public string path => Rec == null ? "" : "Assets/Scenes/" + Rec.name + ".unity";
        public bool IsValid() => Rec != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() { int x = h; return Engine.Roots().Where(g => g.sceneHandle == x).ToArray(); }
        public bool Equals(Scene other) => h == other.h;
        public override bool Equals(object o) => o is Scene s && s.h == h;
        public override int GetHashCode() => h;
        public static bool operator ==(Scene a, Scene b) => a.h == b.h;
        public static bool operator !=(Scene a, Scene b) => a.h != b.h;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => Engine.scenes.Values.Count(s => s.loaded && s.handle > 0);
        public static int sceneCountInBuildSettings => Engine.sceneOrder.Count;
        public static Scene GetActiveScene() => new Scene(Engine.ActiveSceneHandle);
        public static Scene GetSceneByName(string name) => new Scene(Engine.scenes.Values.LastOrDefault(s => s.loaded && s.name == name)?.handle ?? 0);
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            var old = GetActiveScene();
            Engine.ActiveSceneHandle = scene.handle;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Engine.RequestLoad(sceneName, mode);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(NameOf(sceneBuildIndex), LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(NameOf(sceneBuildIndex), mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Engine.RequestLoadAsync(sceneName, mode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(NameOf(sceneBuildIndex), LoadSceneMode.Single);
        static string NameOf(int index) => index >= 0 && index < Engine.sceneOrder.Count ? Engine.sceneOrder[index] : "#" + index;

        internal static void RaiseLoaded(Scene s, LoadSceneMode mode, Scene old)
        {
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(old, s);
            try { sceneLoaded?.Invoke(s, mode); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void RaiseUnloaded(Scene s) { try { sceneUnloaded?.Invoke(s); } catch (Exception e) { Debug.LogException(e); } }
        internal static void Reset() { sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null; }
    }
}
