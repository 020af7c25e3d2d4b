// Ad stand-in for the Heyzap ads SDK (written for this project): once started, an incentivized ad is always fetched; showing it plays to the end and reports "show", then "incentivized_result_complete" and "hide" to the display listener, at the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace Heyzap
{
    public static class HeyzapAds
    {
        public const int FLAG_NO_OPTIONS = 0;

        internal static bool Started { get; private set; }

        public static void Start(string publisherId, int options)
        {
            Started = true;
            Debug.Log("Heyzap stand-in: started for publisher " + publisherId);
        }
    }

    /// <summary>The rewarded video ad. Events reach the display listener at the end of the frame of
    /// the call (one raised by a listener's call a frame later): Fetch answers "available" (or
    /// "fetched_failed" before HeyzapAds.Start); Show answers "show", and a frame later
    /// "incentivized_result_complete" and "hide", using up the fetched ad ("failed" when none was fetched).</summary>
    public static class HZIncentivizedAd
    {
        public delegate void AdDisplayListener(string state, string tag);

        const string Tag = "default";
        static AdDisplayListener listener;
        static bool fetched;

        public static void SetDisplayListener(AdDisplayListener displayListener) { listener = displayListener; }

        public static void Fetch()
        {
            Later(() =>
            {
                fetched = HeyzapAds.Started;
                Raise(fetched ? "available" : "fetched_failed");
            });
        }

        public static void Show()
        {
            Later(() =>
            {
                if (!fetched) { Raise("failed"); return; }
                fetched = false;
                Raise("show");
                Later(() => { Raise("incentivized_result_complete"); Raise("hide"); });
            });
        }

        static void Raise(string state)
        {
            try { listener?.Invoke(state, Tag); }
            catch (Exception ex) { Runtime.Report(ex); }
        }

        static void Later(Action answer) { Frame.Later(answer); }

    }
}
