/*
 * Keeps tow vehicle settings in step across a Photon room, with the host as the only place where
 * requests are applied. Update registers for Photon events, advertises this mod's version as a
 * player property and decides whether every player is compatible. When the level is ready, the
 * host rebroadcasts every vehicle's state once per second, and the local driver's scroll wheel
 * turns into speed-limit requests. Request applies locally on the host; clients send a kind-0
 * event to the master, which OnEvent checks, throttles and hands to Apply. Apply replies to the
 * requester and broadcasts the new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoTowTuner;

/// <summary>
/// requests holds the last accepted time per sender and operation for throttling. Vehicles is the
/// shared registry that sync, input and lookups by view id all read.
/// </summary>
public sealed class TowRuntime : MonoBehaviour, IOnEventCallback { private const byte EventCode = 202, EventVehicle = 1, EventMessage = 2; private const string Protocol = "modder.towtuner/2", VersionKey = "TowTuner.Version", Version = TowPlugin.Version; private bool registered; private float nextSync, nextScroll; private LevelGenerator generation; private readonly Dictionary<int, float> requests = new(); internal static readonly List<TowVehicle> Vehicles = new();
    public static TowRuntime Instance { get; private set; }
    public static bool Ready => GameManager.instance && RunManager.instance && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main && LevelGenerator.Instance && LevelGenerator.Instance.Generated && !SemiFunc.RunIsArena();
    internal static bool Multiplayer => GameManager.instance && GameManager.Multiplayer();
    /// <summary>
    /// Outside multiplayer the local game counts as host, so requests apply directly.
    /// </summary>
    internal static bool Host => !Multiplayer || (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient); internal static bool Compatible { get; private set; }
    /// <summary>
    /// Compatible is reset so a new instance starts out refusing requests until Update checks the
    /// room again.
    /// </summary>
    private void Awake() => Instance = this; private void OnDestroy() { if (registered) PhotonNetwork.RemoveCallbackTarget(this); if (Instance == this) Instance = null; Compatible = false; }
    private void Update() {
        if (!GameManager.instance || !RunManager.instance || !LevelGenerator.Instance) { Compatible = false; return; }
        if (!registered) { PhotonNetwork.AddCallbackTarget(this); registered = true; }
        // A new level generator clears the throttle history and sets nextSync to zero so state is
        // sent on the first ready frame.
        if (generation != LevelGenerator.Instance) { generation = LevelGenerator.Instance; requests.Clear(); nextSync = 0; }
        // The property is written only when it differs, not on every frame.
        if (Multiplayer && PhotonNetwork.InRoom && (PhotonNetwork.LocalPlayer.CustomProperties[VersionKey] as string) != Version)
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [VersionKey] = Version });
        // Only one mismatched or missing version in the room blocks all requests.
        Compatible = !Multiplayer || (PhotonNetwork.InRoom && PhotonNetwork.PlayerList.All(p => (p.CustomProperties[VersionKey] as string) == Version));
        if (!Ready) { TowInteractions.CancelLocal(); return; }
        // The loop walks a copied array and skips destroyed vehicles.
        if (Host && Time.unscaledTime >= nextSync) { nextSync = Time.unscaledTime + 1; foreach (var v in Vehicles.ToArray()) if (v) Broadcast(v); }
        var local = SemiFunc.PlayerGetLocal(); if (!local) return;
        TowInteractions.Tick();
        var vehicle = Vehicles.FirstOrDefault(v => v && v.Driver == local);
        // Input counts only for the local driver, with the cursor locked, no text field active and
        // the game not paused.
        if (!vehicle || Cursor.lockState != CursorLockMode.Locked || !SemiFunc.NoTextInputsActive() || Time.timeScale <= 0 || vehicle.Driver != local) return;
        // One wheel request is allowed every 0.12 s. Operation 2 carries the new limit that
        // TowRules.Scroll computes.
        if (TowPlugin.WheelEnabled.Value && Time.unscaledTime >= nextScroll) { var y = SemiFunc.InputScrollY(); if (Mathf.Abs(y) > .01f) { nextScroll = Time.unscaledTime + .12f; Request(vehicle, 2, TowRules.Scroll(vehicle.SpeedLimit, y)); } }
    }
    public void Request(TowVehicle vehicle, int operation, int value, PhysGrabCart cart = null) {
        if (!Ready || !Compatible) { Show("Iedereen in de lobby heeft Tow Tuner 0.2.1 nodig."); return; }
        var local = SemiFunc.PlayerGetLocal(); if (!local) return;
        // The cart argument is not sent to the host. For operation 4 the host resolves a cart from
        // value as a view id.
        if (Host) Apply(vehicle, local, operation, value, cart);
        else PhotonNetwork.RaiseEvent(EventCode, new object[] { Protocol, 0, vehicle.View.ViewID, operation, value }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
    }
    /// <summary>
    /// The result text goes only to the requesting player, either shown locally or sent to that
    /// player's owner actor. Everyone else gets the state broadcast.
    /// </summary>
    private void Apply(TowVehicle vehicle, PlayerAvatar player, int operation, int value, PhysGrabCart cart = null) { var result = vehicle.HandleRequest(player, operation, value, cart); if (player == SemiFunc.PlayerGetLocal()) Show(result); else if (Multiplayer && player.photonView && player.photonView.Owner != null) Send(new object[] { Protocol, EventMessage, result }, new[] { player.photonView.OwnerActorNr }); Broadcast(vehicle); }
    internal static void Broadcast(TowVehicle vehicle) {
        if (!Multiplayer || !PhotonNetwork.InRoom || !Host || !vehicle.View || vehicle.View.ViewID <= 0) return;
        Send(new object[] { Protocol, EventVehicle, vehicle.View.ViewID, vehicle.SpeedLimit, vehicle.BoostEnabled, vehicle.CartViewId, vehicle.CartAnchor, vehicle.RearAnchor, vehicle.RopeLength, vehicle.HookActor }, PeerActors());
    }
    /// <summary>
    /// Peers with another version are left out, so they never get payloads they might read wrongly.
    /// </summary>
    private static int[] PeerActors() => PhotonNetwork.PlayerListOthers.Where(p => (p.CustomProperties[VersionKey] as string) == Version).Select(p => p.ActorNumber).ToArray();
    /// <summary>
    /// With no matching peers nothing is raised.
    /// </summary>
    private static void Send(object[] data, int[] actors) { if (actors.Length > 0) PhotonNetwork.RaiseEvent(EventCode, data, new RaiseEventOptions { TargetActors = actors }, SendOptions.SendReliable); }
    public void OnEvent(EventData ev) {
        // The payload is an object array: protocol tag, then kind, then fields that depend on the
        // kind.
        if (ev.Code != EventCode || !Ready || ev.CustomData is not object[] data || data.Length < 3 || data[0] as string != Protocol || data[1] is not int kind) return;
        if (kind == 0 && Host && Compatible && data.Length == 5 && data[2] is int viewId && data[3] is int operation && data[4] is int value) {
            if (operation < 0 || operation > 5) return;
            // Operations stay below 8, so keys never collide. For example, sender 3 with operation
            // 2 gives key 26, and a repeat within 0.08 s is dropped.
            var key = ev.Sender * 8 + operation; if (requests.TryGetValue(key, out var last) && Time.unscaledTime - last < .08f) return; requests[key] = Time.unscaledTime;
            var player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && p.photonView && p.photonView.OwnerActorNr == ev.Sender);
            var vehicle = Vehicles.FirstOrDefault(v => v && v.View && v.View.ViewID == viewId);
            var cart = operation == 4 && value > 0 ? PhotonView.Find(value)?.GetComponent<PhysGrabCart>() : null;
            if (player && vehicle) Apply(vehicle, player, operation, value, cart); return;
        }
        // Replies and state are accepted only from the current master client.
        if (!PhotonNetwork.InRoom || ev.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
        if (kind == EventMessage && data.Length == 3 && data[2] is string text) { Show(text); return; }
        // Each field is type-checked and range-checked before any vehicle changes.
        if (kind == EventVehicle && data.Length == 10 && data[2] is int id && data[3] is int limit && data[4] is bool boost && data[5] is int cartId && data[6] is Vector3 cartAnchor && data[7] is Vector3 rearAnchor && data[8] is float rope && data[9] is int actor && actor >= 0 && TowRules.ValidLimit(limit) && cartId >= 0 && Finite(cartAnchor) && Finite(rearAnchor) && TowRules.ValidDistance(rope, TowRules.CouplingReach)) {
            var vehicle = Vehicles.FirstOrDefault(v => v && v.View && v.View.ViewID == id); if (vehicle) vehicle.ReceiveState(limit, boost, cartId, cartAnchor, rearAnchor, rope, actor);
        }
    }
    /// <summary>
    /// A sqrMagnitude below 10000 also keeps anchors within 100 units of the origin.
    /// </summary>
    private static bool Finite(Vector3 value) => !float.IsNaN(value.sqrMagnitude) && !float.IsInfinity(value.sqrMagnitude) && value.sqrMagnitude < 10000;
    internal void Show(string text) => TowPlugin.Log.LogDebug(text);
}
