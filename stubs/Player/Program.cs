// The program a user starts (written for this project): stands in for the Unity player. It
// starts the server stand-in in the same process and points the game's URLs at it, boots the
// game and runs the commands given, each after the frames before it:
//   "frames N" | "tap PATH" | "key KEYCODE" | "type PATH TEXT" | "dump" | "dump all" (one argument each)
//   | "link URL" (the system opens the app through the link, as a tap on it does: first, it starts the app)
// Options: --offline (no redirect: requests fail as offline), --no-server (keep GAME_URL_REDIRECT).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using StandIn.Server;
using Host = UnityEngine.StandIn.Player;

namespace StandIn.Player
{
    public static class Program
    {
        const int BootFrameLimit = 3000;

        public static int Main(string[] args)
        {
            var list = args.ToList();
            bool offline = list.Remove("--offline");
            bool noServer = list.Remove("--no-server") || offline;
            GameServer server = null;
            if (!noServer)
            {
                server = GameServer.StartAsync().GetAwaiter().GetResult();
                JoinServer(server);
                Environment.SetEnvironmentVariable(WWW.RedirectSetting, server.Url);
            }
            if (offline) Environment.SetEnvironmentVariable(WWW.RedirectSetting, null);

            Scenes.Start();
            if (list.Count == 0)
            {
                Host.RunUntil(IsBooted, BootFrameLimit);
                Console.WriteLine(Host.Dump());
            }
            else RunCommands(ParseCommands(list));
            Host.Quit();
            server?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return UnityEngine.StandIn.Runtime.Exceptions.Count == 0 ? 0 : 1;
        }

        /// <summary>Joins the server stand-in to the game: the news file's code is what the game's
        /// own reader (News.FormatNews) computes over the text served, and an upsell mail's link is
        /// one the link service makes (channel email, feature upsell).</summary>
        public static void JoinServer(GameServer server)
        {
            const BindingFlags own = BindingFlags.Instance | BindingFlags.NonPublic;
            server.NewsCode = text =>
            {
                var news = (News)RuntimeHelpers.GetUninitializedObject(typeof(News));
                typeof(News).GetField("www", own).SetValue(news, WWW.Downloaded(null, text));
                return (string)typeof(News).GetMethod("FormatNews", own).Invoke(news, null);
            };
            server.UpsellLink = data => Branch.Link(data, "email", "upsell");
        }

        /// <summary>Booted: the loader is gone, so the menu scene is up and the curtain lifted.</summary>
        public static bool IsBooted()
        {
            return AlphaGame.HasInstance && UnityEngine.Object.FindObjectOfType<LoadingController>() == null;
        }

        /// <summary>Each argument is one command with its words, e.g. "tap Menu/Play".</summary>
        static List<string[]> ParseCommands(List<string> args)
        {
            return args.Select(a => a.Split(' ', a.StartsWith("type ") ? 3 : 2, StringSplitOptions.RemoveEmptyEntries)).Where(c => c.Length > 0).ToList();
        }

        static void RunCommands(List<string[]> commands)
        {
            foreach (var c in commands)
            {
                switch (c[0])
                {
                    case "frames": Host.RunFrames(int.Parse(c[1])); break;
                    case "tap": if (!Host.Tap(c[1])) Console.Error.WriteLine("tap: no active object " + c[1]); Host.Step(); break;
                    case "key": Host.Key((KeyCode)Enum.Parse(typeof(KeyCode), c[1])); Host.Step(); break;
                    case "type": if (!Host.Type(c[1], c.Length > 2 ? c[2] : "")) Console.Error.WriteLine("type: no input field " + c[1]); Host.Step(); break;
                    case "link": Branch.OpenLink(c[1]); break;
                    case "dump": Console.WriteLine(Host.Dump(c.Length > 1 && c[1] == "all")); break;
                }
            }
        }
    }
}
