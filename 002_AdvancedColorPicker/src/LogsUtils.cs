using UnityEngine;

public static class LogsUtils
{
    /// <summary>
    /// Writes the message at the given level; a non-empty stack trace follows it on the next line.
    /// </summary>
    public static void Log(LogType type = LogType.Log, string message = "", string stackTrace = "")
    {
        string text = string.IsNullOrEmpty(stackTrace) ? message : message + "\n" + stackTrace;
        switch (type)
        {
            case LogType.Error:
            case LogType.Exception:
            case LogType.Assert:
                Debug.LogError(text);
                break;
            case LogType.Warning:
                Debug.LogWarning(text);
                break;
            default:
                Debug.Log(text);
                break;
        }
    }
}
