/*
 * What every test shares: a temporary config folder, a clean scene before and after, and the
 * level of the example with the plugin loaded as the loader does. Tests share the engine's,
 * the loader's and Photon's static state, so they run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BepInEx;
using BepInEx.Bootstrap;
using ExtractionConfirmationButton.Example;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExtractionConfirmationButton.Tests
{
    public abstract class Scene : IDisposable
    {
        protected static readonly Action<ExtractionPoint, ExtractionPoint.State> SetState =
            AccessTools.MethodDelegate<Action<ExtractionPoint, ExtractionPoint.State>>(AccessTools.Method(typeof(ExtractionPoint), "StateSet"));
        protected readonly string ConfigFolder = Directory.CreateTempSubdirectory().FullName;

        protected Scene()
        {
            Paths.ConfigPath = ConfigFolder;
            Chainloader.PluginInfos.Clear();
        }

        public void Dispose()
        {
            PhotonNetwork.LeaveRoom();
            EngineLoop.Clear();
            Chainloader.PluginInfos.Clear();
            GameInput.SetLevel(false);
            GameInput.SetGrab(false);
            Directory.Delete(ConfigFolder, true);
        }

        protected static ExtractionPoint.State State(Level level) => Program.PointState(level.Point);

        protected static void Frames(float seconds, Func<bool> until = null) => Level.Run(seconds, false, until ?? (() => false));

        /// <summary>
        /// The singleplayer start: plugin, menu action, level, point activated; frames run until
        /// the lamp hangs ready (or a second passes where none comes).
        /// </summary>
        protected static Level Solo(int haul, bool shop = false)
        {
            Program.Load(null, "A");
            SemiFunc.MenuActionSingleplayerGame("A");
            Level level = Level.Build(0);
            level.Point.Activate(Program.Goal, haul, shop);
            Frames(3f, () => Ready(level));
            return level;
        }

        /// <summary>
        /// The lamp's grab area is switched on only while the lamp hangs ready.
        /// </summary>
        protected static bool Ready(Level level) => level.Point.GetComponentsInChildren<BoxCollider>(true).Any(area => area.enabled);

        /// <summary>
        /// Plays the player's whole tug, then a few seconds more.
        /// </summary>
        protected static void Tug(Level level, float metres)
        {
            var player = new Tugger(level, metres);
            Frames(6f, () =>
            {
                player.Play();
                return false;
            });
        }

        protected static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
