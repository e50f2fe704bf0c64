/*
 * The per-save choice: kept in the config file, set by the companion mod, loaded by the menu starts.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExtractionConfirmationButton.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ExtractionConfirmationButton.Tests
{
    public sealed class ChoiceTests : Scene
    {
        [Fact]
        public void AChoiceSurvivesARestartAndEachMenuStartOfTheSaveLoadsIt()
        {
            // The first plugin stores a choice for save A in the config file, and clearing the
            // engine loop lets a second plugin load over the same folder as after a restart.
            Program.Load("off", "A");
            EngineLoop.Clear();
            Plugin plugin = Program.Load(null, "");
            foreach (Action<string> start in new Action<string>[] { SemiFunc.MenuActionSingleplayerGame, SemiFunc.MenuActionHostGame, SemiFunc.MenuActionRandomMatchmaking })
            {
                // Lobby B has no entry, so the lamp is in use; starting save A must turn it off.
                // The loop repeats this for each of the three menu actions.
                plugin.LoadForLobby("B");
                GameInput.SetLevel(true);
                Assert.True(plugin.UsesPullBulb);
                start("A");
                GameInput.SetLevel(true);
                Assert.False(plugin.UsesPullBulb);
            }
        }

        [Fact]
        public void AChoiceMadeBeforeANewSaveHasANameIsWrittenUnderItOnceTheLevelRuns()
        {
            Plugin plugin = Program.Load("off", "");
            SemiFunc.MenuActionSingleplayerGame("");
            Level.Build(0);
            Frames(0.1f);
            // The private current save name is read after the level ran. A fresh ConfigFile
            // rereads the file from disk, so binding with -1 yields 0 only if the plugin wrote
            // that entry.
            string save = AccessTools.FieldRefAccess<StatsManager, string>("saveFileCurrent")(StatsManager.instance);
            Assert.Equal(0, new ConfigFile(plugin.Config.ConfigFilePath, false).Bind("Save choices", save, -1, "").Value);
        }

        [Fact]
        public void AnEntryLeftAtMinusOneFallsBackToTheDefault()
        {
            // The file sets Enabled to false, so "On" can only come out true through its save
            // entry.
            WriteConfig();
            Plugin plugin = Program.Load(null, "");
            Assert.True(plugin.GetChoiceForSave("On"));
            // An entry of -1 counts as no choice, so "Unset" falls back to Enabled, which is false
            // here.
            Assert.False(plugin.GetChoiceForSave("Unset"));
        }

        [Fact]
        public void WithoutTheCompanionModTheDefaultAppliesAndSaveEntriesAreIgnored()
        {
            WriteConfig();
            Plugin plugin = Program.Load(null, "");
            // Once the companion's entry leaves the loader's list, save entries are skipped and
            // "On" yields the false default.
            Chainloader.PluginInfos.Remove(Program.CompanionId);
            Assert.False(plugin.GetChoiceForSave("On"));
        }

        private void WriteConfig() => File.WriteAllText(Path.Combine(ConfigFolder, Plugin.Id + ".cfg"),
            "[General]\nEnabled = false\n\n[Save choices]\nOn = 1\nUnset = -1\n");
    }
}
