/*
 * The load job: the plugin added to a GameObject as the loader does.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ExtractionConfirmationButton.Tests
{
    public sealed class LoadTests : Scene
    {
        [Fact]
        public void LoadingBindsTheDefaultPatchesAddsTheNetworkAndLogs()
        {
            var log = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is captured while the component is added. The finally block restores
            // it, so a failing load leaves the runner's console intact.
            Console.SetOut(log);
            Plugin plugin;
            try
            {
                plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            }
            finally
            {
                Console.SetOut(console);
            }
            // Binding an entry the plugin already bound returns the plugin's entry, so this checks
            // its value of true, not the false passed here.
            Assert.True(plugin.Config.Bind("General", "Enabled", false, "").Value);
            foreach (string menu in new[] { "MenuActionSingleplayerGame", "MenuActionHostGame", "MenuActionRandomMatchmaking" })
            {
                Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(SemiFunc), menu)).Prefixes, patch => patch.owner == Plugin.Id);
            }
            // Unity's object-to-bool conversion makes this true only when the network component
            // exists.
            Assert.True(plugin.GetComponent<BulbNetwork>());
            Assert.Contains("Extraction Pull Bulb 0.4.0 loaded.", log.ToString());
        }
    }
}
