// Stand-in for the Unity engine API (UnityEngine: Application, Debug, PlayerPrefs, SystemInfo,
// Resources, Screen, Input, RectTransformUtility), written for this project's scripts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static void SetString(string key, string value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Set(key, value);
        public static float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static bool HasKey(string key) => Engine.Locked(() => values.ContainsKey(key));
        public static void DeleteKey(string key) => Engine.Locked(() => values.Remove(key));
        public static void DeleteAll() => Engine.Locked(() => values.Clear());

        public static void Save()
        {
        }

        static T Get<T>(string key, T fallback) => Engine.Locked(() => values.TryGetValue(key, out var value) && value is T typed ? typed : fallback);
        static void Set(string key, object value) => Engine.Locked(() => values[key] = value);
    }

    public static class SystemInfo
    {
        public static string processorType => Field("/proc/cpuinfo", "model name") ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "";

        public static int processorFrequency =>
            double.TryParse(Field("/proc/cpuinfo", "cpu MHz"), NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz) ? (int)mhz : 0;

        public static int processorCount => Environment.ProcessorCount;

        public static int systemMemorySize =>
            long.TryParse(Field("/proc/meminfo", "MemTotal")?.Split(' ')[0], out var kb) ? (int)(kb / 1024) : 0;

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
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        public static Vector3 mousePosition => Vector3.zero;
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = screenPoint - (Vector2)rect.position;
            return true;
        }
    }
}
