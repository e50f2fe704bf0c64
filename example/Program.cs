/*
 * The start: a console program that plays the mod loader's and the game's part around the plugin,
 * and no more. "solo" runs a singleplayer level; "host" and "guest" are the two sides of a room on
 * this machine's loopback port. Each loads the plugin as the loader does, starts the run through the
 * game's menu action (guests pick no save), builds the level, plays the player and prints what
 * happens: the plugin's log, the point's state changes, the game's texts, each grab and release.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ExtractionConfirmationButton.Example
{
    public static class Program
    {
        public const int Goal = 3000;
        /// <summary>
        /// The companion mod that sets the per-save choice; the start plays it as installed.
        /// </summary>
        public const string CompanionId = "9ty.modcontrol";
        public static readonly AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> PointState =
            AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");
        private static readonly AccessTools.FieldRef<PullBulb, bool> Acknowledged = AccessTools.FieldRefAccess<PullBulb, bool>("guestAcknowledged");

        /// <summary>
        /// solo|host|guest, then --save NAME (left out: a new save), --haul N, --tug METRES,
        /// --choice on|off and, for host and guest, --port N.
        /// </summary>
        public static int Main(string[] args)
        {
            string role = args.FirstOrDefault() ?? "solo";
            var options = new Dictionary<string, string>();
            for (int i = 1; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
            string save = options.GetValueOrDefault("save", "");
            int haul = int.Parse(options.GetValueOrDefault("haul", Goal.ToString()), CultureInfo.InvariantCulture);
            float tug = float.Parse(options.GetValueOrDefault("tug", "0.3"), CultureInfo.InvariantCulture);
            int port = int.Parse(options.GetValueOrDefault("port", "5055"), CultureInfo.InvariantCulture);
            if (role == "guest")
            {
                Load(null, save);
                PhotonNetwork.JoinRoom(port);
                Guest(Level.Build(2, 1, 2), tug);
                PhotonNetwork.LeaveRoom();
                return 0;
            }
            if (role == "host") PhotonNetwork.HostRoom(port);
            Plugin plugin = Load(options.GetValueOrDefault("choice"), save);
            if (role == "host") SemiFunc.MenuActionHostGame(save);
            else SemiFunc.MenuActionSingleplayerGame(save);
            Level level = role == "host" ? Level.Build(1, 1, 2) : Level.Build(0);
            Console.WriteLine($"Haul goal {Goal}, haul {haul}, tug {tug} m.");
            level.Point.Activate(Goal, haul);
            var player = new Tugger(level, tug);
            int ended = 0;
            Level.Run(role == "host" ? 60f : 30f, role == "host", () =>
            {
                ExtractionPoint.State state = PointState(level.Point);
                if (role != "host") player.Play();
                if (state == ExtractionPoint.State.Success || state == ExtractionPoint.State.MiniGame || player.Done) ended++;
                return ended > 180;
            });
            Console.WriteLine($"Final state: {PointState(level.Point)}");
            Console.WriteLine($"Config file: {plugin.Config.ConfigFilePath}");
            PhotonNetwork.LeaveRoom();
            EngineLoop.Clear();
            return 0;
        }

        /// <summary>
        /// Creates the plugin on a GameObject as the loader does and records it, and the companion
        /// mod, by GUID; with a choice, the companion hands it to the plugin it finds there.
        /// </summary>
        public static Plugin Load(string choice, string save)
        {
            string id = typeof(Plugin).GetCustomAttribute<BepInPlugin>().GUID;
            Chainloader.PluginInfos[id] = new PluginInfo { Instance = new GameObject("BepInEx_Manager").AddComponent<Plugin>() };
            Chainloader.PluginInfos[CompanionId] = new PluginInfo();
            var plugin = (Plugin)Chainloader.PluginInfos[id].Instance;
            if (choice != null) plugin.SetCombinedChoice(choice == "on", save);
            return plugin;
        }

        /// <summary>
        /// Waits for the replica lamp, tugs it as in solo, and prints when the replica appears, when
        /// the host acknowledges the grab, and when the replica hides.
        /// </summary>
        private static void Guest(Level level, float tug)
        {
            level.Point.Activate(Goal, 0);
            var player = new Tugger(level, tug);
            bool appeared = false, acknowledged = false;
            int hidden = 0;
            Level.Run(60f, true, () =>
            {
                GameObject lamp = level.Lamp;
                bool shown = lamp && lamp.activeSelf, held = lamp && Acknowledged(level.Point.GetComponent<PullBulb>());
                if (shown && !appeared) Console.WriteLine("[Guest] The replica lamp appears.");
                if (held && !acknowledged) Console.WriteLine("[Guest] The host acknowledges the grab.");
                if (appeared && !shown && hidden++ == 0) Console.WriteLine("[Guest] The replica lamp hides.");
                appeared |= shown;
                acknowledged |= held;
                player.Play();
                return hidden > 30;
            });
        }
    }
}
