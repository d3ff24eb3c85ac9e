// Stand-in for the game's own classes: only the members that src/ and the example call, the
// private ones that src/ reaches through Harmony and AccessTools included. Each patched method is
// here, kept out of line, and called where the game would call it. Sounds are printed where they play.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

#pragma warning disable CS0169, CS0649 // fields the plug-in reads and clears through reflection

public enum InputKey { Grab, Fire, Forward }

/// <summary>Stand-in only: the player's input, set by the host; presses and the wheel last one frame.</summary>
public static class GameInput
{
    public static readonly HashSet<InputKey> Held = new HashSet<InputKey>(), Pressed = new HashSet<InputKey>();
    public static float ScrollY;
    public static void EndFrame() { Pressed.Clear(); ScrollY = 0f; }
}

public static class SemiFunc
{
    public static PlayerAvatar PlayerGetLocal() => PlayerGetList().FirstOrDefault(p => p.isLocal);
    public static List<PlayerAvatar> PlayerGetList() => Object.FindObjectsOfType<PlayerAvatar>().ToList();
    /// <summary>The stand-in's level is never the arena.</summary>
    public static bool RunIsArena() => false;
    /// <summary>The stand-in has no chat or text field.</summary>
    public static bool NoTextInputsActive() => true;
    public static float InputScrollY() => GameInput.ScrollY;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InputDown(InputKey key) => GameInput.Pressed.Contains(key);
    public static bool InputHold(InputKey key) => GameInput.Held.Contains(key);
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    void Awake() { instance = this; }
    public static bool Multiplayer() => PhotonNetwork.InRoom;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    void Awake() { instance = this; }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Main }
    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    void Awake() { instance = this; }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() { Instance = this; }
}

public class Sound
{
    readonly string name;
    public Sound(string name) { this.name = name; }
    public void Play(Vector3 position, float volume, float falloff, float offscreenVolume, float offscreenFalloff) { Console.WriteLine($"Sound: {name} at {position}"); }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public Sound soundDeviceTurnOn = new Sound("device on"), soundDeviceTurnOff = new Sound("device off");
    void Awake() { instance = this; }
}

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class PlayerTumble : MonoBehaviour { }

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public PhotonView photonView;
    public PhysGrabber physGrabber;
    public PlayerLocalCamera localCamera;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool grabbed;
    PhysGrabObject held;
    float disabledUntil;
    public void OverrideGrabDisable(float time) { disabledUntil = Time.time + time; Release(); }
    /// <summary>The local player's grab: while grab is held and not disabled, holds the first object the view meets within 3 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (this != instance) return;
        if (!SemiFunc.InputHold(InputKey.Grab) || Time.time < disabledUntil) { Release(); return; }
        if (grabbed || !SemiFunc.InputDown(InputKey.Grab)) return;
        Transform view = GetComponent<PlayerAvatar>().localCamera.GetOverrideTransform();
        held = Physics.RaycastAll(view.position, view.forward, 3f, ~0, QueryTriggerInteraction.Ignore).Where(h => !h.transform.IsChildOf(transform))
            .OrderBy(h => h.distance).Select(h => h.collider.GetComponentInParent<PhysGrabObject>()).FirstOrDefault();
        if (held) { held.playerGrabbing.Add(this); grabbed = true; Console.WriteLine($"Grab: {held.name} held"); }
    }
    void Release() { if (held) held.playerGrabbing.Remove(this); held = null; grabbed = false; }
}

public class PhysGrabCart : MonoBehaviour
{
    public Transform cartGrabPoint, handlePoint;
    public List<MeshRenderer> grabMesh = new List<MeshRenderer>();
    bool cartActive = true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
    void Update() { AutoTurnOff(); }
    /// <summary>A cart nobody holds is switched off; one that is held is on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void AutoTurnOff() { cartActive = GetComponent<PhysGrabObject>().playerGrabbing.Any(p => (bool)p); }
}

public class ItemVehicle : MonoBehaviour
{
    public class Seat
    {
        public PlayerAvatar seatedPlayer;
        public bool reachedFirstMount;
        public Transform firstMountTransform;
    }
    public Rigidbody rb;
    public Seat[] seats = { new Seat() };
    public Transform meshTransform;
    public MeshRenderer grabMesh;
    public float acceleration = 3f, hyperAcceleration = 1f;
    public Sound soundHorn = new Sound("horn");
    float hyperSpeedOverTime, driftBoostActiveTimer, driftBoostActiveForce, driftExitDelayTimer, driftBoostProgress;
    int driftExitPendingBoostLevel, driftBoostLevel;
    bool driftExitPendingSpeedRestore;

    public static ItemVehicle GetVehicleForPlayer(PlayerAvatar player) =>
        player ? Object.FindObjectsOfType<ItemVehicle>().FirstOrDefault(v => v.seats.Any(s => s.seatedPlayer == player)) : null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
    /// <summary>Fire is the driver's horn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { if (seats[0].seatedPlayer == SemiFunc.PlayerGetLocal() && SemiFunc.InputDown(InputKey.Fire)) soundHorn.Play(transform.position, 1f, 1f, 1f, 1f); }
    void FixedUpdate()
    {
        PlayerAvatar driver = seats[0].seatedPlayer;
        if (driver && driver.isLocal && SemiFunc.InputHold(InputKey.Forward)) ApplyVehicleMovement();
        ApplyRampBoost(); ApplyDriftBoost(); UpdateDriftBoostActive(); UpdateDriftExitDelay(); UpdateDriftBoostProgress(); DriftBoostEffects();
        ApplyVelocityLimits();
    }
    /// <summary>Drives forward; hyper speed builds while the driver holds on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ApplyVehicleMovement()
    {
        hyperSpeedOverTime += hyperAcceleration * Time.fixedDeltaTime;
        rb.AddForce(transform.forward * ((acceleration + hyperSpeedOverTime) * rb.mass));
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ApplyDriftBoost() { if (driftBoostActiveTimer > 0f) rb.AddForce(transform.forward * driftBoostActiveForce); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateDriftBoostActive() { driftBoostActiveTimer = Mathf.Max(0f, driftBoostActiveTimer - Time.fixedDeltaTime); }
    // The stand-in's level has no ramps and no drifting, and the game's own top speed is not modelled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ApplyRampBoost() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateDriftExitDelay() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateDriftBoostProgress() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DriftBoostEffects() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ApplyVelocityLimits() { }
}
