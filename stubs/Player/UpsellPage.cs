// Stand-in for the web page's own script (written for this project): "sendSMS", which the demo
// build's upsell dialog calls through Application.ExternalCall with a phone number and the
// player's progress. The page has the link service make an upsell link carrying the progress (and
// the number, as a link sent by text carries it), texts it (here: logs the text), and answers the
// dialog with SMSFinished(1) at the end of the frame.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

namespace StandIn.Player
{
    public static class UpsellPage
    {
        const string Dialog = "AlphaGame/upselling";

        /// <summary>Runs the page function; false when it is not this script's.</summary>
        public static bool ExternalCall(string functionName, params object[] args)
        {
            if (functionName != "sendSMS") return false;
            string number = args[0] as string, progress = args[1] as string;
            var link = Branch.Link(new Dictionary<string, object> { ["progress"] = progress, ["+phone_number"] = number, ["$one_time_use"] = "true" }, "sms", "upsell");
            Debug.Log("SMS to " + number + ": Your bears are waiting! Open this link on your phone or tablet to get the full game with your progress: " + link);
            Frame.Later(() =>
            {
                var dialog = GameObject.Find(Dialog);
                if (dialog) dialog.SendMessage("SMSFinished", 1, SendMessageOptions.DontRequireReceiver);
            });
            return true;
        }
    }
}
