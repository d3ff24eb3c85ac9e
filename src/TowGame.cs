/*
 * Adds a TowVehicle to each vehicle at Start and hooks the vehicle's boost, velocity and cart
 * shutdown logic to it, then starts the plugin. While a TowVehicle is active with boost off, the
 * hyper and drift boost methods are skipped or neutralised and the private boost fields are zeroed
 * through field references. Carts attached by a joint to an active vehicle are forced back to
 * active after AutoTurnOff. On the host, a driven vehicle gets a horizontal governor correction
 * after its velocity limits. The plugin binds the config, applies a one-time default migration,
 * patches everything and creates a hidden persistent object holding TowRuntime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RepoTowTuner
{
    internal static class TowPatches
    {
        /// <summary>
        /// Field references read and write private ItemVehicle fields by name; Hyper is internal
        /// because HyperControl resets it separately.
        /// </summary>
        internal static readonly AccessTools.FieldRef<ItemVehicle, float> Hyper = AccessTools.FieldRefAccess<ItemVehicle, float>("hyperSpeedOverTime");
        static readonly AccessTools.FieldRef<ItemVehicle, float> BoostTimer = AccessTools.FieldRefAccess<ItemVehicle, float>("driftBoostActiveTimer");
        static readonly AccessTools.FieldRef<ItemVehicle, float> BoostForce = AccessTools.FieldRefAccess<ItemVehicle, float>("driftBoostActiveForce");
        static readonly AccessTools.FieldRef<ItemVehicle, float> ExitTimer = AccessTools.FieldRefAccess<ItemVehicle, float>("driftExitDelayTimer");
        static readonly AccessTools.FieldRef<ItemVehicle, int> PendingLevel = AccessTools.FieldRefAccess<ItemVehicle, int>("driftExitPendingBoostLevel");
        static readonly AccessTools.FieldRef<ItemVehicle, bool> PendingRestore = AccessTools.FieldRefAccess<ItemVehicle, bool>("driftExitPendingSpeedRestore");
        static readonly AccessTools.FieldRef<ItemVehicle, int> BoostLevel = AccessTools.FieldRefAccess<ItemVehicle, int>("driftBoostLevel");
        static readonly AccessTools.FieldRef<ItemVehicle, float> BoostProgress = AccessTools.FieldRefAccess<ItemVehicle, float>("driftBoostProgress");
        internal static TowVehicle Control(ItemVehicle vehicle) { return vehicle.GetComponent<TowVehicle>(); }
        /// <summary>
        /// True only when a TowVehicle exists, is active and has boost disabled.
        /// </summary>
        internal static bool BoostOff(ItemVehicle vehicle) { TowVehicle c = Control(vehicle); return c && c.Active && !c.BoostEnabled; }
        internal static void ClearBoost(ItemVehicle vehicle) { Hyper(vehicle) = 0f; BoostTimer(vehicle) = 0f; BoostForce(vehicle) = 0f; ExitTimer(vehicle) = 0f; PendingLevel(vehicle) = 0; PendingRestore(vehicle) = false; BoostLevel(vehicle) = 0; BoostProgress(vehicle) = 0f; }
    }

    [HarmonyPatch(typeof(ItemVehicle), "Start")]
    static class AddTowControls
    {
        static void Postfix(ItemVehicle __instance) { if (!__instance.GetComponent<TowVehicle>()) __instance.gameObject.AddComponent<TowVehicle>(); }
    }
    [HarmonyPatch(typeof(PhysGrabCart), "AutoTurnOff")]
    static class TowedCartHandling
    {
        static readonly AccessTools.FieldRef<PhysGrabCart, bool> CartActive = AccessTools.FieldRefAccess<PhysGrabCart, bool>("cartActive");
        /// <summary>
        /// Runs after AutoTurnOff and sets cartActive back to true whenever any active vehicle
        /// holds this cart with a joint, overriding what AutoTurnOff set.
        /// </summary>
        static void Postfix(PhysGrabCart __instance) { if (TowRuntime.Vehicles.Any(v => v && v.Active && v.AttachedCart == __instance && v.HasJoint)) CartActive(__instance) = true; }
    }
    [HarmonyPatch(typeof(ItemVehicle), "ApplyVehicleMovement")]
    static class HyperControl
    {
        static void Prefix(ItemVehicle __instance, out float? __state)
        {
            __state = null;
            if (!TowPatches.BoostOff(__instance)) return;
            // The original hyperAcceleration is saved in the state and zeroed for this movement
            // call; a null state means there is nothing to restore.
            TowPatches.ClearBoost(__instance); __state = __instance.hyperAcceleration; __instance.hyperAcceleration = 0f;
        }
        /// <summary>
        /// A finalizer restores the value even if movement throws, and clears hyperSpeedOverTime
        /// again afterward.
        /// </summary>
        static void Finalizer(ItemVehicle __instance, float? __state) { if (__state.HasValue) { __instance.hyperAcceleration = __state.Value; TowPatches.Hyper(__instance) = 0f; } }
    }
    [HarmonyPatch]
    static class ExtraBoostControl
    {
        /// <summary>
        /// One prefix is applied to all six listed boost methods.
        /// </summary>
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string method in new[] { "ApplyRampBoost", "ApplyDriftBoost", "UpdateDriftBoostActive", "UpdateDriftExitDelay", "UpdateDriftBoostProgress", "DriftBoostEffects" })
                yield return AccessTools.Method(typeof(ItemVehicle), method);
        }
        /// <summary>
        /// Returning false skips the original method after clearing the boost fields.
        /// </summary>
        static bool Prefix(ItemVehicle __instance) { if (!TowPatches.BoostOff(__instance)) return true; TowPatches.ClearBoost(__instance); return false; }
    }

    [HarmonyPatch(typeof(ItemVehicle), "ApplyVelocityLimits")]
    static class GovernorBrake
    {
        static void Postfix(ItemVehicle __instance)
        {
            TowVehicle control = TowPatches.Control(__instance);
            // Runs only on the host, for an active vehicle with a driver and a non-kinematic body.
            if (!control || !control.Active || !TowRuntime.Host || !control.Driver || __instance.rb.isKinematic) return;
            Rigidbody rb = __instance.rb; Vector3 velocity = rb.velocity;
            // The accumulated force, multiplied by dt over mass, is the velocity change the
            // pending forces will add this step; only its x and z go to the governor.
            Vector3 request = rb.GetAccumulatedForce(Time.fixedDeltaTime) * (Time.fixedDeltaTime / rb.mass);
            var correction = TowRules.GovernorCorrection(velocity.x, velocity.z, request.x, request.z, control.SpeedLimit, Time.fixedDeltaTime);
            // VelocityChange applies the correction directly, independent of mass.
            rb.AddForce(new Vector3(correction.x, 0f, correction.z), ForceMode.VelocityChange);
        }
    }

    [BepInPlugin(Id, Name, Version)]
    public sealed class TowPlugin : BaseUnityPlugin
    {
        public const string Id = "modder.repotowtuner", Name = "Tow Tuner", Version = "0.2.1";
        internal static ManualLogSource Log;
        internal static ConfigEntry<int> DefaultSpeed;
        internal static ConfigEntry<bool> DefaultBoost, WheelEnabled;
        void Awake()
        {
            Log = Logger;
            WheelEnabled = Config.Bind("Controls", "ScrollSpeed", true, "Driver only: scroll up/down to change the speed limit by 5 displayed km/h.");
            DefaultSpeed = Config.Bind("Vehicle", "DefaultSpeedLimit", TowRules.MaxSpeed, new ConfigDescription("Displayed km/h. New scooters start full. The dashboard segments show the limit, the small marker shows current speed.", new AcceptableValueRange<int>(TowRules.MinSpeed, TowRules.MaxSpeed)));
            DefaultBoost = Config.Bind("Vehicle", "DefaultBoostEnabled", true, "New scooters start with boost ON. Driver uses the physical power button, not a keyboard shortcut.");
            var migration = Config.Bind("Migration", "DashboardDefaults", 0, "Internal one-time migration from the prototype defaults.");
            // Config files with a stored value below 2 have their speed and boost defaults reset
            // once, then the marker is raised to 2.
            if (migration.Value < 2) { DefaultSpeed.Value = TowRules.MaxSpeed; DefaultBoost.Value = true; migration.Value = 2; }
            new Harmony(Id).PatchAll(typeof(TowPlugin).Assembly);
            // HideAndDontSave plus DontDestroyOnLoad keep the runtime object alive across scene
            // loads.
            GameObject go = new GameObject("Tow Tuner Session"); go.hideFlags = HideFlags.HideAndDontSave; DontDestroyOnLoad(go); go.AddComponent<TowRuntime>();
            Logger.LogInfo("Tow Tuner 0.2.1: dashboard speed gauge, physical power button and drag-to-connect hook. No screen overlay or H/B shortcuts.");
        }
    }
}
