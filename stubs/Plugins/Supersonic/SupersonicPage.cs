// Ad stand-in for the Supersonic web ad SDK (written for this project): the page-side "ssa_*" functions the game reaches through Application.ExternalCall, with an offer always ready; engaging plays it to the end and reports to the events target by SendMessage at the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace Supersonic
{
    /// <summary>The page script. The game calls it through Application.ExternalCall, so whoever
    /// routes those calls (the engine stand-in or a test host) hands them to ExternalCall here.
    /// Messages go to the object named by ssa_setEventsTarget (a scene path), at the end of the
    /// frame of the call (one sent by a receiver's call a frame later): ssa_requestCampaigns
    /// answers onOffersReady(1); ssa_engage answers, a frame later, onOfferCompleted, onOffersDone
    /// and onOfferClose when an offer was ready, else onOfferClose alone.</summary>
    public static class SupersonicPage
    {
        static string target;
        static int offers;

        /// <summary>Runs the page function; false when it is not one of the ad SDK's.</summary>
        public static bool ExternalCall(string functionName, params object[] args)
        {
            switch (functionName)
            {
                case "ssa_setEventsTarget":
                    target = args != null && args.Length > 0 ? args[0] as string : null;
                    return true;
                case "ssa_requestCampaigns":
                    Later(() => { offers = 1; Send("onOffersReady", offers); });
                    return true;
                case "ssa_engage":
                    Later(() =>
                    {
                        bool ready = offers > 0;
                        offers = 0;
                        Later(() =>
                        {
                            if (ready) { Send("onOfferCompleted"); Send("onOffersDone"); }
                            Send("onOfferClose");
                        });
                    });
                    return true;
                default:
                    return false;
            }
        }

        static void Send(string message, object arg = null)
        {
            var receiver = string.IsNullOrEmpty(target) ? null : GameObject.Find(target);
            if (!receiver) { Debug.LogWarning("Supersonic stand-in: no events target for " + message); return; }
            receiver.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
        }

        static void Later(Action answer) { Frame.Later(answer); }

    }
}
