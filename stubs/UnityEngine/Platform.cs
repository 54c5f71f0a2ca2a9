// A stand-in for Unity: application, screen, stored preferences and resources, set from the environment.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Application, Screen and PlayerPrefs take their settings from environment variables through
    /// Setting, which uses the fallback when a variable is unset or empty. PlayerPrefs loads a JSON
    /// dictionary when first used and reloads it whenever persistentDataPath changes. Nothing
    /// reaches disk until Save. Resources.Load reads the first file, in name order, matching the
    /// path under the Resources folder beside the program.
    /// </summary>
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

    public static class Application
    {
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => false;
        public static bool isPlaying => true;
        public static string persistentDataPath => Setting("UNITY_PERSISTENT_DATA_PATH", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "SimpleBackgammon"));
        public static string absoluteURL => Setting("UNITY_ABSOLUTE_URL", "");
        public static void Quit() => Player.quitting = true;
        /// <summary>
        /// The address is only printed to standard output, while Unity opens it.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("open " + url);
        internal static string Setting(string name, string fallback) { var v = Environment.GetEnvironmentVariable(name); return string.IsNullOrEmpty(v) ? fallback : v; }
    }

    public static class Screen
    {
        // UNITY_SCREEN=WIDTHxHEIGHT@DPI
        static int Part(int index, int fallback)
        {
            var parts = Application.Setting("UNITY_SCREEN", "1920x1080@96").Split('x', '@');
            return parts.Length == 3 && int.TryParse(parts[index], out var v) ? v : fallback;
        }
        public static int width => Part(0, 1920);
        public static int height => Part(1, 1080);
        public static float dpi => Part(2, 96);
        public static Rect safeArea => new(0, 0, width, height);
        public static int sleepTimeout { get; set; } = -2;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; }
        public static bool autorotateToLandscapeRight { get; set; }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> values;
        static string loadedFrom;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (values == null || loadedFrom != File)
                {
                    loadedFrom = File;
                    values = System.IO.File.Exists(File) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(System.IO.File.ReadAllText(File)) : new();
                }
                return values;
            }
        }
        static void Set(string key, object value) => Values[key] = JsonSerializer.SerializeToElement(value);
        public static int GetInt(string key, int fallback = 0) => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : fallback;
        public static float GetFloat(string key, float fallback = 0) => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : fallback;
        public static string GetString(string key, string fallback = "") => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : fallback;
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Values));
        }
    }

    public static class Resources
    {
        // Finds Resources/<path>.<any ending> beside the program.
        public static T Load<T>(string path) where T : Object
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            var file = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(path) + ".*").OrderBy(f => f).FirstOrDefault() : null;
            if (file == null) return null;
            var ending = Path.GetExtension(file).ToLowerInvariant();
            if (typeof(T) == typeof(TextAsset)) return new TextAsset(System.IO.File.ReadAllBytes(file)) as T;
            if (typeof(T) == typeof(Font) && (ending == ".ttf" || ending == ".otf")) return new Font { path = file } as T;
            if (typeof(T) == typeof(Sprite))
            {
                var texture = new Texture2D(1, 1);
                return texture.LoadImage(System.IO.File.ReadAllBytes(file)) ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), default) as T : null;
            }
            return null;
        }
    }
}
