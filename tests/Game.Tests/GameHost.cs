using System;
using System.IO;
using System.Reflection;
using StandIn.Server;
using UnityEngine;
using Host = UnityEngine.StandIn.Player;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>Starts the game as the Player does, against the server stand-in, in a data folder
    /// of the test's own.</summary>
    public static class GameHost
    {
        static GameServer server;

        static GameHost() { Environment.SetEnvironmentVariable("GAME_QUIET", "1"); }

        public static GameServer Server
        {
            get
            {
                if (server == null)
                {
                    server = GameServer.StartAsync().GetAwaiter().GetResult();
                    StandIn.Player.Program.JoinServer(server);
                }
                return server;
            }
        }

        public static string ServerUrl { get { return Server.Url; } }

        /// <summary>The text of the Text at the path, as a dump shows it.</summary>
        public static string TextOf(string path) { return Host.Find(path).GetComponent<UnityEngine.UI.Text>().text; }

        public static string NewDataFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Boots in the given data folder (a new one when null); online unless told otherwise.</summary>
        public static void Boot(string dataFolder = null, bool online = true)
        {
            Host.Reset();
            // A new process starts with AlphaGame's statics unset: no menu mode, no mode listeners.
            foreach (var f in typeof(AlphaGame).GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsInitOnly && !f.IsLiteral) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            // Nor has it a server time yet, nor telemetry in flight, nor pop-ups waiting.
            const BindingFlags statics = BindingFlags.Static | BindingFlags.NonPublic;
            typeof(InternetConnectionMonitor).GetField("s_lastServerTime", statics).SetValue(null, DateTime.MinValue);
            typeof(InternetConnectionMonitor).GetField("s_secondsAheadOfServer", statics).SetValue(null, double.MinValue);
            typeof(Phantasm).GetField("m_activeRequests", statics).SetValue(null, new System.Collections.Generic.HashSet<string>());
            ((System.Collections.IList)typeof(PopUpDialogRequest).GetField("s_pending", statics).GetValue(null)).Clear();
            // Nor has it met Facebook yet.
            typeof(FacebookMediator).GetField("s_instance", statics).SetValue(null, null);
            Environment.SetEnvironmentVariable(Application.DataFolderSetting, dataFolder ?? NewDataFolder());
            Environment.SetEnvironmentVariable(WWW.RedirectSetting, online ? ServerUrl : null);
            StandIn.Player.Scenes.Start();
        }
    }
}
