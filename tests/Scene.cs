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
        private static readonly AccessTools.FieldRef<ExtractionPoint, bool> IsShop = AccessTools.FieldRefAccess<ExtractionPoint, bool>("isShop");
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

        protected static ExtractionPoint.State StateOf(Level level) => Program.PointState(level.Point);

        protected static void Frames(float seconds, Func<bool> until = null) => Level.Run(seconds, false, until ?? (() => false));

        /// <summary>
        /// The start of a run of save A: plugin, menu action, level, point activated; frames run
        /// until the lamp hangs ready (or three seconds pass where none comes). The host builds
        /// both players of a room; the singleplayer is actor 0.
        /// </summary>
        protected static Level Start(int haul, bool shop = false, bool host = false)
        {
            Program.Load(null, "A");
            if (host) SemiFunc.MenuActionHostGame("A");
            else SemiFunc.MenuActionSingleplayerGame("A");
            Level level = host ? Level.Build(1, 1, 2) : Level.Build(0);
            IsShop(level.Point) = shop;
            level.Point.Activate(Program.Goal, haul);
            Frames(3f, () => Ready(level));
            return level;
        }

        /// <summary>
        /// The lamp's grab area is switched on only while the lamp hangs ready.
        /// </summary>
        protected static bool Ready(Level level) => level.Point.GetComponentsInChildren<BoxCollider>(true).Any(area => area.enabled);

        /// <summary>
        /// The lamp's socket, which carries its light.
        /// </summary>
        protected static Transform Socket(Level level) => level.Point.GetComponentsInChildren<Light>(true).Single().transform;

        /// <summary>
        /// Plays the player's whole tug, then a few seconds more; true if the player got hold.
        /// </summary>
        protected static bool Tug(Level level, float metres, Action everyFrame = null)
        {
            var player = new Tugger(level, metres);
            bool grabbed = false;
            Frames(6f, () =>
            {
                player.Play();
                everyFrame?.Invoke();
                grabbed |= level.Local.grabbed;
                return false;
            });
            return grabbed;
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
