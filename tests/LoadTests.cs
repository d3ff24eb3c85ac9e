/*
 * Checks plugin start-up and level gating. Loading writes migrated settings, patches
 * ItemVehicle.Start, creates one runtime and shows default dashboard state.
 */
using System.IO;
using HarmonyLib;
using RepoTowTuner;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void Load_MigratesTheSettings_PatchesTheGame_StartsTheSession_AndFitsTheScooter()
        {
            var host = World.Start();
            string settings = File.ReadAllText(World.Config);
            foreach (string line in new[] { "ScrollSpeed = true", "DefaultSpeedLimit = 45", "DefaultBoostEnabled = true", "DashboardDefaults = 2" })
                Assert.Contains(line, settings);
            // The postfix must be owned by the plugin's Harmony id.
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemVehicle), "Start")).Postfixes, p => p.owner == TowPlugin.Id);
            Assert.Single(Object.FindObjectsOfType<TowRuntime>());
            // Unity's bool conversion on Object tests that the runtime component exists.
            Assert.True(host.Tow);
            // A limit of 45 lights 9 bars, 5 km/h per bar.
            Assert.Contains("limit 45 km/h, 9 bars lit | boost on, lamp green", host.Run("wait 1"));
        }

        [Fact]
        public void Dashboard_HidesWhileTheLevelIsNotReady()
        {
            var host = World.Start();
            // Until the level reports generated, the dashboard and the cart's hitch hardware stay
            // hidden.
            LevelGenerator.Instance.Generated = false;
            Assert.Contains("dashboard hidden", host.Run("wait 0.1"));
            Assert.False(host.Cart.GetComponent<TowCartHitch>().Hardware.gameObject.activeSelf);
            LevelGenerator.Instance.Generated = true;
            Assert.Contains("dashboard shown", host.Run("wait 0.1"));
        }
    }
}
