/*
 * Gives every cart a tow bracket model with an attachment eye, and runs the local player's hook
 * drag-and-connect and power-button input. A Harmony postfix on cart Start adds the bracket, and
 * its eye ring swaps to a glowing material while the local player is aiming a carried hook at that
 * cart or a vehicle has it attached. TowInteractions.Tick runs at most once per frame from the
 * PhysGrabber Update prefix. It keeps static carry, target and timing state and turns input into
 * numbered requests on TowRuntime. A separate patch uses VehicleInputScope to swallow Fire presses
 * inside a vehicle's own Update while its driver aims at the power button.
 */
using System.Linq;
using UnityEngine;
using HarmonyLib;
namespace RepoTowTuner
{
    [HarmonyPatch(typeof(PhysGrabCart), "Start")]
    static class AddCartHitch
    {
        static void Postfix(PhysGrabCart __instance) { TowCartHitch.Ensure(__instance); }
    }

    public sealed class TowCartHitch : MonoBehaviour
    {
        public Vector3 EyePosition { get { return eye.position; } }
        public Transform Hardware { get { return hardware; } }
        public bool Highlighted { get; private set; }
        Transform hardware, eye; Material steel, glow; LineRenderer ring; PhysGrabCart cart;
        /// <summary>
        /// Returns the existing bracket if the cart already has one, so repeated Start calls do not
        /// stack components.
        /// </summary>
        public static TowCartHitch Ensure(PhysGrabCart cart) { return cart.GetComponent<TowCartHitch>() ?? cart.gameObject.AddComponent<TowCartHitch>(); }
        void Awake()
        {
            cart = GetComponent<PhysGrabCart>(); steel = new Material(Shader.Find("Standard")) { color = new Color(0.3f, 0.33f, 0.23f) }; steel.SetFloat("_Glossiness", 0.32f);
            glow = new Material(steel); glow.EnableKeyword("_EMISSION"); glow.SetColor("_EmissionColor", new Color(0.25f, 1.1f, 0.025f));
            // Prefers cartGrabPoint and falls back to handlePoint; either may be missing.
            Transform anchor = cart.cartGrabPoint ? cart.cartGrabPoint : cart.handlePoint;
            // Skips destroyed or null renderers, then picks the grab mesh whose bounds center lies
            // closest to the cart's pivot along its right axis (smallest sideways offset).
            MeshRenderer body = cart.grabMesh == null ? null : cart.grabMesh.Where(r => r).OrderBy(r => Mathf.Abs(Vector3.Dot(r.bounds.center - transform.position, transform.right))).FirstOrDefault();
            // Fallback chain: chosen mesh center, then anchor position, then 0.6 above the cart
            // pivot.
            Vector3 rearCenter = body ? body.bounds.center : anchor ? anchor.position : transform.position + transform.up * 0.6f;
            hardware = new GameObject("Tow cart mounting bracket").transform; hardware.SetParent(transform, false);
            // Offsets from that center by 0.30 along negative right, 0.12 up and 0.065 along
            // negative forward, all in the cart's axes.
            hardware.position = rearCenter - transform.right * 0.30f + transform.up * 0.12f - transform.forward * 0.065f;
            Part("Bolted mounting plate", new Vector3(0f, -0.10f, 0.09f), new Vector3(0.18f, 0.085f, 0.10f));
            Part("Eye support", new Vector3(0f, -0.10f, -0.015f), new Vector3(0.045f, 0.055f, 0.14f));
            // Two bolts mirrored at local x = -0.06 and +0.06; the 90 degree X rotation turns the
            // cylinder's Y axis onto local Z.
            foreach (int side in new[] { -1, 1 }) TowPresentation.Primitive("Hitch bolt", PrimitiveType.Cylinder, hardware,
                new Vector3(side * 0.06f, -0.10f, 0.032f), new Vector3(0.028f, 0.008f, 0.028f), steel).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            eye = new GameObject("Tow attachment eye").transform; eye.SetParent(hardware, false); eye.localPosition = new Vector3(0f, -0.10f, -0.085f);
            // Thirteen points for twelve segments, so i = 12 gives theta = 2π and repeats the
            // first point, closing the loop. Example: i = 3 gives theta = π/2 and the point
            // (0.085, 0, 0), so the ellipse is 0.17 wide and 0.12 tall.
            Vector3[] points = new Vector3[13];
            for (int i = 0; i < points.Length; i++) { float theta = Mathf.PI * 2f * i / (points.Length - 1); points[i] = new Vector3(Mathf.Sin(theta) * 0.085f, Mathf.Cos(theta) * 0.06f, 0f); }
            TowPresentation.Stroke("Steel attachment eye", eye, points, 0.024f, steel);
            // LateUpdate swaps the material on this one renderer, so only the eye ring glows.
            ring = eye.GetComponentInChildren<LineRenderer>();
        }
        void Part(string name, Vector3 position, Vector3 size) { TowPresentation.Primitive(name, PrimitiveType.Cube, hardware, position, size, steel); }
        void LateUpdate()
        {
            bool visible = TowRuntime.Ready && TowRuntime.Compatible; hardware.gameObject.SetActive(visible);
            // True only for the cart the local player is currently aiming a carried hook at.
            Highlighted = visible && TowInteractions.Gripping && TowInteractions.Target == cart;
            bool inUse = TowRuntime.Vehicles.Any(v => v && v.Active && v.AttachedCart == cart);
            // Assigning sharedMaterial swaps between the two materials made in Awake without
            // creating a per-renderer copy.
            ring.sharedMaterial = (Highlighted || inUse) ? glow : steel;
        }
        /// <summary>
        /// The materials were created with new Material, so they are destroyed explicitly along
        /// with the bracket.
        /// </summary>
        void OnDestroy() { if (hardware) Destroy(hardware.gameObject); if (steel) Destroy(steel); if (glow) Destroy(glow); }
    }

    public static class TowInteractions
    {
        public static bool ConsumingButtonGrab { get { return consumeGrabUntilRelease; } }
        public static bool Gripping { get { return carrying != null; } }
        internal static bool CursorCaptured() { return Cursor.lockState == CursorLockMode.Locked; }
        public static Vector3 LocalTip { get; private set; }
        public static PhysGrabCart Target { get; private set; }
        /// <summary>
        /// carrying is the vehicle whose hook the local player is dragging. beganAt marks when
        /// dragging began and targetAt the last time Target was aimed within AttachRadius.
        /// tickFrame holds Tick to one run per frame. consumeGrabUntilRelease blocks grabbing after
        /// a power-button press until the grab key is released.
        /// </summary>
        static TowVehicle carrying; static float beganAt, targetAt; static int tickFrame = -1; static bool consumeGrabUntilRelease;
        /// <summary>
        /// The point must lie in front of the camera, no farther than Reach along its forward axis,
        /// and within radius of the view ray. Example: a point 2 ahead and 0.1 off-axis passes with
        /// radius 0.24. The line-of-sight ray then stops 0.06 short of the point and ignores the
        /// vehicle, the given cart, the player's own hierarchy, tumbling players and the Player
        /// layer.
        /// </summary>
        public static bool Aimed(PlayerAvatar player, Vector3 point, float radius, TowVehicle vehicle, PhysGrabCart cart = null)
        {
            if (!player || !player.localCamera) return false;
            Transform cam = player.localCamera.GetOverrideTransform(); Vector3 relative = point - cam.position; float along = Vector3.Dot(relative, cam.forward);
            if (along < 0f || along > TowRules.Reach || (relative - cam.forward * along).magnitude > radius) return false;
            return !Physics.RaycastAll(cam.position, relative.normalized, Mathf.Max(0f, relative.magnitude - 0.06f), ~0, QueryTriggerInteraction.Ignore)
                .Any(h => h.rigidbody != vehicle.Vehicle.rb && !(cart && h.rigidbody == cart.GetComponent<Rigidbody>()) && !h.transform.IsChildOf(player.transform) && !h.collider.GetComponentInParent<PlayerTumble>() && h.collider.gameObject.layer != LayerMask.NameToLayer("Player"));
        }
        public static void Tick()
        {
            if (tickFrame == Time.frameCount) return; tickFrame = Time.frameCount;
            PlayerAvatar player = SemiFunc.PlayerGetLocal();
            // Any unusable state drops a local drag through CancelLocal, which also sends the
            // release request.
            if (!player || !TowRuntime.Ready || !TowRuntime.Compatible || !CursorCaptured() || !SemiFunc.NoTextInputsActive() || Time.timeScale <= 0f) { CancelLocal(); return; }
            TowRuntime runtime = TowRuntime.Instance; if (!runtime) return;
            if (consumeGrabUntilRelease)
            {
                // The disable lasts 0.12 s and is renewed every frame until the key is released.
                player.physGrabber.OverrideGrabDisable(0.12f);
                if (!SemiFunc.InputHold(InputKey.Grab)) consumeGrabUntilRelease = false;
                return;
            }
            if (carrying)
            {
                TowVehicle vehicle = carrying;
                player.physGrabber.OverrideGrabDisable(0.12f);
                // Ends the drag when the vehicle deactivates, the player leaves its rear, enters a
                // vehicle, or drags over 25 s. After a 1.5 s grace, it also ends if the vehicle
                // does not report this player as holder.
                if (!vehicle.Active || !vehicle.NearRear(player) || ItemVehicle.GetVehicleForPlayer(player) || Time.unscaledTime - beganAt > 25f || (Time.unscaledTime - beganAt > 1.5f && !vehicle.IsHeldBy(player))) { CancelLocal(); return; }
                Transform cam = player.localCamera.GetOverrideTransform();
                // Keeps the current target while it was last aimed within TargetGrace, is still
                // attachable and is aimed within AttachRetainRadius. Otherwise it picks the
                // nearest attachable cart aimed within AttachRadius.
                if (!(Target && Time.unscaledTime - targetAt <= TowRules.TargetGrace && vehicle.CanAttach(Target, vehicle.transform.TransformPoint(vehicle.RearAnchor)) && Aimed(player, TowVehicle.Hitch(Target), TowRules.AttachRetainRadius, vehicle, Target)))
                    Target = Object.FindObjectsOfType<PhysGrabCart>().Where(c => vehicle.CanAttach(c, vehicle.transform.TransformPoint(vehicle.RearAnchor)) && Aimed(player, TowVehicle.Hitch(c), TowRules.AttachRadius, vehicle, c)).OrderBy(c => Vector3.Distance(cam.position, TowVehicle.Hitch(c))).FirstOrDefault();
                // Only an aim within AttachRadius refreshes targetAt, so the grace period counts
                // from the last such aim.
                if (Target && Aimed(player, TowVehicle.Hitch(Target), TowRules.AttachRadius, vehicle, Target)) targetAt = Time.unscaledTime;
                LocalTip = Target ? TowVehicle.Hitch(Target) : CarryTip(player, vehicle);
                // Releasing grab sends request 4 with the cart, plus its PhotonView id when in
                // multiplayer, or request 5 with no cart. Local drag state is cleared either way.
                if (!SemiFunc.InputHold(InputKey.Grab))
                {
                    if (Target) runtime.Request(vehicle, 4, TowRuntime.Multiplayer ? Target.GetComponent<Photon.Pun.PhotonView>().ViewID : 0, Target);
                    else runtime.Request(vehicle, 5, 0, null);
                    carrying = null; Target = null;
                }
                return;
            }
            TowVehicle driven = TowRuntime.Vehicles.FirstOrDefault(v => v && v.Driver == player);
            TowVehicle switchVehicle = TowRuntime.Vehicles.FirstOrDefault(v => v && v.Active && v.Presentation.ButtonAimed(player));
            bool grabPressed = SemiFunc.InputDown(InputKey.Grab);
            if (switchVehicle && (grabPressed || SemiFunc.InputDown(InputKey.Fire)))
            {
                // When not driving and not holding anything, the press is consumed so the same
                // grab press cannot also pick up an object.
                if (!driven && !player.physGrabber.grabbed && grabPressed) { consumeGrabUntilRelease = true; player.physGrabber.OverrideGrabDisable(0.15f); }
                // The value argument is 1 when boost is currently off and 0 when on.
                if (switchVehicle.CanUseSwitch(player)) runtime.Request(switchVehicle, 1, switchVehicle.BoostEnabled ? 0 : 1, null);
                return;
            }
            if (driven || player.physGrabber.grabbed || !SemiFunc.InputDown(InputKey.Grab)) return;
            // Only hooks with HookActor 0 are eligible; the nearest aimed one within 0.24 wins.
            TowVehicle vehicleFromHook = TowRuntime.Vehicles.Where(v => v && v.Active && v.HookActor == 0 && Aimed(player, v.Presentation.HookPosition, 0.24f, v, v.AttachedCart))
                .OrderBy(v => Vector3.Distance(v.Presentation.HookPosition, player.transform.position)).FirstOrDefault();
            if (!vehicleFromHook) return;
            player.physGrabber.OverrideGrabDisable(0.15f);
            // A hook that already has a cart sends request 0 instead of starting a drag.
            if (vehicleFromHook.HasCart) { runtime.Request(vehicleFromHook, 0, 0, null); return; }
            carrying = vehicleFromHook; beganAt = Time.unscaledTime; Target = null; targetAt = -100f; LocalTip = vehicleFromHook.Presentation.HookPosition;
            runtime.Request(vehicleFromHook, 3, 0, null);
            // On the host, the drag state is dropped straight away if the vehicle does not report
            // this player as holder after the request. Clients rely on the 1.5 s check instead.
            if (TowRuntime.Host && !vehicleFromHook.IsHeldBy(player)) carrying = null;
        }
        /// <summary>
        /// Starts 1.1 ahead of the camera and shortens to 0.08 before the nearest relevant hit, but
        /// never below 0.25, then lowers by 0.10. Example: a hit at 0.5 gives 0.42, and a hit at
        /// 0.2 gives 0.25.
        /// </summary>
        public static Vector3 CarryTip(PlayerAvatar player, TowVehicle vehicle)
        {
            Transform cam = player.localCamera.GetOverrideTransform(); float distance = 1.1f;
            foreach (RaycastHit hit in Physics.RaycastAll(cam.position, cam.forward, distance, ~0, QueryTriggerInteraction.Ignore))
                if (hit.rigidbody != vehicle.Vehicle.rb && !hit.transform.IsChildOf(player.transform) && !hit.collider.GetComponentInParent<PlayerTumble>())
                    distance = Mathf.Min(distance, Mathf.Max(0.25f, hit.distance - 0.08f));
            return cam.position + cam.forward * distance - cam.up * 0.10f;
        }
        /// <summary>
        /// The local dragger uses LocalTip, which may be snapped to a cart hitch; other holders get
        /// a tip computed from their own camera.
        /// </summary>
        public static Vector3 TipFor(TowVehicle v, PlayerAvatar holder) { return carrying == v ? LocalTip : CarryTip(holder, v); }
        public static void CancelLocal()
        {
            if (carrying && TowRuntime.Instance && TowRuntime.Ready) TowRuntime.Instance.Request(carrying, 5, 0, null);
            carrying = null; Target = null; consumeGrabUntilRelease = false;
        }
    }
    [HarmonyPatch(typeof(PhysGrabber), "Update")]
    static class HookGrabInput
    {
        /// <summary>
        /// Only the local player's grabber drives Tick, before the game's own grab handling runs.
        /// </summary>
        static void Prefix(PhysGrabber __instance) { if (__instance == PhysGrabber.instance && TowRuntime.Ready) TowInteractions.Tick(); }
    }

    [HarmonyPatch(typeof(ItemVehicle), "Update")]
    static class VehicleInputScope { internal static ItemVehicle Current; static void Prefix(ItemVehicle __instance, out ItemVehicle __state) { __state = Current; Current = __instance; } static void Finalizer(ItemVehicle __state) { Current = __state; } }
    [HarmonyPatch(typeof(SemiFunc), "InputDown")]
    static class PowerButtonConsumesHonk
    {
        static void Postfix(InputKey key, ref bool __result)
        {
            // Outside a vehicle's Update, Current is null and the result is left as is, so Tick
            // still sees the Fire press.
            if (key != InputKey.Fire || !VehicleInputScope.Current || !TowRuntime.Ready) return;
            TowVehicle tow = VehicleInputScope.Current.GetComponent<TowVehicle>(); PlayerAvatar player = SemiFunc.PlayerGetLocal();
            if (tow && tow.Active && player && tow.Driver == player && tow.Presentation.ButtonAimed(player)) __result = false;
        }
    }
}
