using System;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Plays the engine for the desktop's scripts: starts BatchModeController, builds each scene it
/// loads and runs the frame loop until the application quits. Arguments reach the scripts through
/// the process's command line, as the engine passes them.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        SceneManager.sceneLoaded += Scenes.Build;
        new GameObject("BatchModeController").AddComponent<BatchModeController>();
        int exitCode = Engine.Run();
        // Server and socket threads must not keep the process alive after the quit.
        Environment.Exit(exitCode);
        return exitCode;
    }
}
