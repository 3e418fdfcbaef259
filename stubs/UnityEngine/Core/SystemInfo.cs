// Stand-in for Unity's UnityEngine.SystemInfo, Screen and SleepTimeout (engine not available here).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum OperatingSystemFamily { Other, MacOSX, Windows, Linux }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }

    public static class SystemInfo
    {
        /// <summary>
        /// The identifier is a random GUID written to a device-id file in Application.dataFolder on
        /// first use, unlike Unity, which takes it from the device.
        /// </summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                var path = Path.Combine(Application.dataFolder, "device-id");
                if (File.Exists(path)) return File.ReadAllText(path).Trim();
                var id = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Application.dataFolder);
                File.WriteAllText(path, id);
                return id;
            }
        }
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => RuntimeInformation.OSArchitecture + " PC";
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static OperatingSystemFamily operatingSystemFamily =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? OperatingSystemFamily.Windows :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OperatingSystemFamily.MacOSX :
            RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? OperatingSystemFamily.Linux : OperatingSystemFamily.Other;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static string graphicsDeviceName => "Null Device";
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static bool fullScreen { get; set; }
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static Rect safeArea => new Rect(0, 0, width, height);
        /// <summary>
        /// Only the stored numbers change; no window is resized.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }
}

namespace UnityEngine.Windows { internal static class NamespaceAnchor { } }
namespace UnityEngine.UIElements { internal static class NamespaceAnchor { } }
