// Stand-in for the Unity engine API (UnityEngine: Application, Debug, PlayerPrefs, SystemInfo,
// Resources, Screen, Input, RectTransformUtility), written for this project's scripts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        WindowsPlayer,
        WindowsEditor,
        LinuxPlayer,
        LinuxEditor
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

        // The host runs the scripts outside a built player, so it reports the Editor platform.
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsEditor
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXEditor
            : RuntimePlatform.LinuxEditor;

        public static int targetFrameRate { get; set; } = -1;
        public static void Quit() => Engine.Quit(0);
        public static void Quit(int exitCode) => Engine.Quit(exitCode);
        /// <summary>
        /// Only logs the URL, while Unity opens it in the system's browser or handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Opening URL: " + url);

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            try
            {
                logMessageReceived?.Invoke(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Log handler failed: " + e.Message);
            }
        }
    }

    public static class Debug
    {
        static readonly object gate = new object();
        public static void Log(object message) => Write(message, LogType.Log);
        /// <summary>
        /// The context argument is ignored, whereas Unity uses it to highlight that object in the
        /// Editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);

        public static void LogException(Exception exception) =>
            Write(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace ?? "");

        static void Write(object message, LogType type, string stackTrace = "")
        {
            var text = message?.ToString() ?? "Null";
            lock (gate)
            {
                Console.Out.WriteLine(text);
                Console.Out.Flush();
            }
            Application.Raise(text, stackTrace, type);
        }
    }

    /// <summary>
    /// Kept in one file, read at the first use and written on each change. The setting
    /// DESKTOP_PREFS_FILE names the file; by default it is ~/.desktop/prefs.txt.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static void SetString(string key, string value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Set(key, value);
        public static float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static bool HasKey(string key) => Engine.Locked(() => Values.ContainsKey(key));
        public static void DeleteKey(string key) => Change(() => Values.Remove(key));
        public static void DeleteAll() => Change(() => Values.Clear());
        public static void Save() => Change(() => { });

        // A fresh engine reads the file again.
        internal static void Unload() => Engine.Locked(() => values = null);

        static string FilePath => Environment.GetEnvironmentVariable("DESKTOP_PREFS_FILE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".desktop", "prefs.txt");

        static Dictionary<string, object> Values => values ?? (values = Read());

        static T Get<T>(string key, T fallback) => Engine.Locked(() => Values.TryGetValue(key, out var value) && value is T typed ? typed : fallback);
        static void Set(string key, object value) => Change(() => Values[key] = value);

        static void Change(Action change) => Engine.Locked(() =>
        {
            change();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.WriteAllLines(FilePath, Values.Select(pair => string.Join("\t",
                pair.Value is int ? "i" : pair.Value is float ? "f" : "s",
                Uri.EscapeDataString(pair.Key),
                Uri.EscapeDataString(pair.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : pair.Value.ToString()))));
        });

        // One line a key: its kind (s, i or f), the key and the value, each escaped.
        static Dictionary<string, object> Read()
        {
            var read = new Dictionary<string, object>();
            foreach (var line in File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0])
            {
                var parts = line.Split('\t');
                var text = Uri.UnescapeDataString(parts[2]);
                read[Uri.UnescapeDataString(parts[1])] = parts[0] == "i" ? int.Parse(text, CultureInfo.InvariantCulture)
                    : parts[0] == "f" ? float.Parse(text, CultureInfo.InvariantCulture) : (object)text;
            }
            return read;
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// The processor name, frequency and memory are read only from Linux /proc files. Elsewhere
        /// the name falls back to an environment variable or an empty string, and the numbers are
        /// 0, whereas Unity reports them on every platform.
        /// </summary>
        public static string processorType => Field("/proc/cpuinfo", "model name") ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "";

        public static int processorFrequency =>
            double.TryParse(Field("/proc/cpuinfo", "cpu MHz"), NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz) ? (int)mhz : 0;

        public static int processorCount => Environment.ProcessorCount;

        public static int systemMemorySize =>
            long.TryParse(Field("/proc/meminfo", "MemTotal")?.Split(' ')[0], out var kb) ? (int)(kb / 1024) : 0;

        /// <summary>
        /// A fixed device name and zero graphics memory, where Unity reports the actual graphics
        /// device.
        /// </summary>
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;

        static string Field(string file, string key)
        {
            try
            {
                foreach (var line in File.ReadLines(file))
                {
                    var colon = line.IndexOf(':');
                    if (colon > 0 && line.Substring(0, colon).Trim() == key)
                    {
                        return line.Substring(colon + 1).Trim();
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
            return null;
        }
    }

    public static class Resources
    {
        // Missing art is a blank placeholder: a new instance named after the path's last segment.
        public static Object Load(string path, Type systemTypeInstance)
        {
            var asset = (Object)Activator.CreateInstance(systemTypeInstance, true);
            asset.name = path.Substring(path.LastIndexOf('/') + 1);
            return asset;
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 size, unlike Unity, which reports the real screen or window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        /// <summary>
        /// Always zero, whereas Unity tracks the real pointer.
        /// </summary>
        public static Vector3 mousePosition => Vector3.zero;
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Subtracts the rectangle's position and ignores the camera, pivot, rotation and
            // scale. It also always returns true, whereas Unity projects through the camera onto
            // the rectangle's plane and returns false when that plane is missed.
            localPoint = screenPoint - (Vector2)rect.position;
            return true;
        }
    }
}
