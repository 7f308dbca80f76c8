/*
 * Shows on the quit screen a message that callers place in a static text before the screen starts.
 */
using TMPro;
using UnityEngine;

namespace AltTesterDesktop
{
    /// <summary>
    /// The quit screen: shows why the desktop can't go on.
    /// </summary>
    public class QuitApplicationController : MonoBehaviour
    {
        public const string MULTIPLE_DESKTOP_OPEN_DETECTED = "Another instance of the desktop app is already running. Please close this one.";
        public const string NO_INTERNET_CONNECTION = "No internet connection. The desktop app needs an internet connection to start.";
        public const string UNSUPPORTED_DESKTOP_VERSION = "This version of the desktop app is no longer supported. Please update to the latest version.";
        /// <summary>
        /// Read only once, in Start, so a later change doesn't update a screen that is already
        /// shown.
        /// </summary>
        public static string QUIT_APPLICATION_TEXT = "";

        public TMP_Text QuitText;

        protected void Start()
        {
            QuitText.text = QUIT_APPLICATION_TEXT;
        }
    }
}
