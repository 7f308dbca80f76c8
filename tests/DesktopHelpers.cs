using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AltTesterDesktop.Networking;
using BackEnd;
using Newtonsoft.Json;
using Nornenor.ZalviBex.Server;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// Runs the desktop's scripts in the engine stand-in, with the scene the host example builds, and
/// the back-end stand-in on loopback.
/// </summary>
public static class Desk
{
    public static readonly List<string> Log = new List<string>();
    public static readonly string DeadBackEnd = "http://localhost:" + Client.FreePort();
    private static bool hooked;

    /// <summary>
    /// A fresh engine with the given PlayerPrefs, then the connection screen as the host builds it.
    /// </summary>
    public static ConnectionController Scene(string backEnd, params (string key, string value)[] prefs)
    {
        Reset(backEnd);
        foreach (var (key, value) in prefs)
        {
            PlayerPrefs.SetString(key, value);
        }
        ConnectionController connection = Scenes.BuildMainScene();
        Engine.RunFrames(3);
        return connection;
    }

    public static void Reset(string backEnd)
    {
        if (!hooked)
        {
            hooked = true;
            SceneManager.sceneLoaded += Scenes.Build;
            Application.logMessageReceived += (text, trace, type) =>
            {
                lock (Log)
                {
                    Log.Add(text);
                }
            };
        }
        // Async work of the last test (back-end answers) lands in its own scene before the reset.
        Engine.RunUntil(() => false, 0.3);
        Environment.SetEnvironmentVariable("DESKTOP_PREFS_FILE", PrefsFile());
        Engine.Reset();
        // The test thread runs the frame loop, so it plays the engine's main thread, whose context
        // brings async continuations back to the loop.
        SynchronizationContext.SetSynchronizationContext(new GameObject("MainThread").AddComponent<MainThread>().Context);
        lock (Log)
        {
            Log.Clear();
        }
        AppHolderController.Instance = null;
        UiEvents.Instance.OnTrackingStatusChanged(false);
        NetworkController.BaseAddress = backEnd;
    }

    /// <summary>
    /// What the licence client stores and raises after an activation.
    /// </summary>
    public static void License(LicenseType licenseType, int apps = 2)
    {
        PlayerPrefs.SetString("LicenseCapabilities", JsonConvert.SerializeObject(new LicenseCapabilities(licenseType, GameEngine.ALL, apps, 2, 1, new string[] { })));
        UiEvents.Instance.OnSubscriptionStatusChanged(licenseType);
        UiEvents.Instance.OnLicenseAdded(true);
    }

    public static void Until(Func<bool> condition, double seconds = 10, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        if (!Engine.RunUntil(condition, seconds))
        {
            lock (Log)
            {
                Assert.True(false, "condition at line " + line + " not met in time; last log lines:\n" + string.Join("\n", Log.GetRange(Math.Max(0, Log.Count - 15), Math.Min(15, Log.Count))));
            }
        }
    }

    public static bool Logged(string text)
    {
        lock (Log)
        {
            return Log.Exists(line => line.Contains(text));
        }
    }

    /// <summary>A new place for the PlayerPrefs file, so that no test sees another's settings.</summary>
    public static string PrefsFile() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".prefs");

    /// <summary>A user's press, which a locked, disabled or hidden button does not take.</summary>
    public static void Press(UnityEngine.UI.Button button) => button.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));

    public static T Find<T>(string path) => GameObject.Find(path).GetComponent<T>();

    public static string Text(string path) => Find<TMP_Text>(path).text;

    public static bool Shown(string panel) => Find<CanvasGroup>(panel).alpha == 1;

    /// <summary>
    /// The back end on a free loopback port, serving a copy of its data files.
    /// </summary>
    public static BackEndServer BackEnd(out string data)
    {
        data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string source = Path.Combine(Root, "stubs", "BackEnd", "data");
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(data, file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        var server = new BackEndServer(Client.FreePort(), data);
        server.Start();
        return server;
    }

    public static string Root
    {
        get
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }
    }

    /// <summary>
    /// Runs the host example as a user does, with the back end address as its setting.
    /// </summary>
    public static (int exitCode, string output) Host(string backEnd, string arguments, string prefsFile = null)
    {
        var start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(Scenes).Assembly.CodeBase).LocalPath + "\" " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.EnvironmentVariables["DESKTOP_BACKEND_URL"] = backEnd;
        start.EnvironmentVariables["DESKTOP_PREFS_FILE"] = prefsFile ?? PrefsFile();
        using (var process = Process.Start(start))
        {
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "host did not exit");
            return (process.ExitCode, output + error.Result);
        }
    }
}

public class MainThread : MonoBehaviour
{
    public SynchronizationContext Context;

    protected void Awake()
    {
        Context = SynchronizationContext.Current;
    }
}
