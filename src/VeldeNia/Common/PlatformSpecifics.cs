using UnityEngine;

namespace VeldeNia.Common
{
    /// <summary>
    /// What differs between the builds: Android (Google Play), iOS (Game Center) and the Facebook
    /// web build. Input goes through here so taps and mouse clicks read the same.
    /// </summary>
    public static class PlatformSpecifics
    {
        /// <summary>
        /// Addresses the connection monitor pings in turn, moving to the next after a failure. A
        /// reachable address answers with an empty body.
        /// </summary>
        public static readonly string[] PingURLS = new string[]
        {
            "https://gamebackend.example/ab-server/ping",
            "https://gamebackend.example/ping",
        };

        /// <summary>
        /// Appended to the version, so builds for different stores tell apart: "1.2.0a".
        /// </summary>
        public static string PlatformVersionSuffix
        {
            get
            {
#if UNITY_ANDROID
                return "a";
#elif UNITY_IOS
                return "i";
#elif UNITY_WEBGL
                return "f";
#else
                return string.Empty;
#endif
            }
        }

        public static bool IsFacebook()
        {
#if UNITY_WEBGL
            return true;
#else
            return false;
#endif
        }

        public static bool IsDemo()
        {
#if DEMO
            return true;
#else
            return false;
#endif
        }

        /// <summary>
        /// The web build can neither send custom headers nor read the response headers.
        /// </summary>
        public static bool HasLimitedNetworking()
        {
#if UNITY_WEBGL
            return true;
#else
            return false;
#endif
        }

        public static bool DoesAds()
        {
#if UNITY_ANDROID || UNITY_IOS
            return !IsDemo();
#else
            return false;
#endif
        }

        public static bool DoesIAP()
        {
#if UNITY_ANDROID || UNITY_IOS
            return !IsDemo();
#else
            return false;
#endif
        }

        /// <summary>
        /// Phones play in portrait only; the web build may be wider than tall.
        /// </summary>
        public static bool AllowsLandscape()
        {
#if UNITY_WEBGL
            return true;
#else
            return false;
#endif
        }

        public static bool HasAchievements()
        {
#if UNITY_ANDROID || UNITY_IOS
            return true;
#else
            return false;
#endif
        }

        /// <summary>
        /// Whether polaroids can be uploaded to be shared as links.
        /// </summary>
        public static bool SupportsS3Polaroids()
        {
#if UNITY_ANDROID || UNITY_IOS
            return true;
#else
            return false;
#endif
        }

        /// <summary>
        /// Google Play sign-in is offered with a prompt after a few games; Game Center and Facebook
        /// sign in without one.
        /// </summary>
        public static bool SignInWantsPrompt()
        {
#if UNITY_ANDROID
            return true;
#else
            return false;
#endif
        }

        public static string GetSocialThingName()
        {
#if UNITY_ANDROID
            return "Google Play Games";
#elif UNITY_IOS
            return "Game Center";
#else
            return "Facebook";
#endif
        }

        /// <summary>
        /// Whether the button or finger went down this frame.
        /// </summary>
        public static bool GetInputDown(int index = 0)
        {
            if (Input.touchCount > index && Input.GetTouch(index).phase == TouchPhase.Began)
            {
                return true;
            }
            return Input.GetMouseButtonDown(index);
        }

        /// <summary>
        /// Whether the button or finger went up this frame.
        /// </summary>
        public static bool GetInputUp(int index)
        {
            if (Input.touchCount > index)
            {
                TouchPhase phase = Input.GetTouch(index).phase;
                if (phase == TouchPhase.Ended || phase == TouchPhase.Canceled)
                {
                    return true;
                }
            }
            return Input.GetMouseButtonUp(index);
        }

        /// <summary>
        /// Whether the button or finger is held down.
        /// </summary>
        public static bool GetInputPressed(int index)
        {
            if (Input.touchCount > index)
            {
                TouchPhase phase = Input.GetTouch(index).phase;
                if (phase != TouchPhase.Ended && phase != TouchPhase.Canceled)
                {
                    return true;
                }
            }
            return Input.GetMouseButton(index);
        }

        /// <summary>
        /// Screen position of the first finger, or of the mouse when nothing touches.
        /// </summary>
        public static Vector3 InputPosition
        {
            get
            {
                if (Input.touchCount > 0)
                {
                    return Input.GetTouch(0).position;
                }
                return Input.mousePosition;
            }
        }

        /// <summary>
        /// Texts are written for touch screens; where a mouse is used, "tap" becomes "click". The
        /// fixed text is stored back and returned.
        /// </summary>
        public static string TapStringFix(ref string text)
        {
            if (!Application.isMobilePlatform && !string.IsNullOrEmpty(text))
            {
                text = text.Replace("TAP", "CLICK").Replace("Tap", "Click").Replace("tap", "click");
            }
            return text;
        }

        /// <summary>
        /// Saves the preferences and quits the application.
        /// </summary>
        public static void ProperQuit()
        {
            PlayerPrefs.Save();
            Application.Quit();
        }
    }
}
