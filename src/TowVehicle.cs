/*
 * Tows a physics cart behind a vehicle: a player picks up a hook, carries it to a cart and couples
 * it, after which the host joins the cart to the vehicle with a spring joint. Player actions
 * arrive through HandleRequest, which checks reach, seat and aim, changes the towing state and
 * returns a message. Clients receive that state through ReceiveState, resolve the cart from its
 * PhotonView id and keep no joint of their own. FixedUpdate and the collision callbacks watch the
 * coupling each physics step, and LateUpdate draws a sagging cable from socket to hook.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RepoTowTuner
{
    public sealed class TowVehicle : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time after which the host drops a held hook; it is set 25 seconds ahead on
        /// pickup and whenever a received holder differs from the current one.
        /// </summary>
        private float hookDeadline;
        private PhysGrabCart cart;
        private Rigidbody cartBody;
        private PhysGrabObject cartItem;
        private SpringJoint joint;
        private LineRenderer line;
        private Material lineMaterial;
        /// <summary>
        /// Set when a joint is created, so that a joint which has vanished (for example one
        /// destroyed by Unity after exceeding its break force) can be told apart from one never
        /// made.
        /// </summary>
        private bool hadJoint;
        private float lastSwitchAt = -100f;
        public ItemVehicle Vehicle { get; private set; }
        public PhotonView View { get; private set; }
        public int SpeedLimit { get; private set; }
        public bool BoostEnabled { get; private set; }
        public int CartViewId { get; private set; }
        public Vector3 CartAnchor { get; private set; }
        public Vector3 RearAnchor { get; private set; }
        public float RopeLength { get; private set; }
        /// <summary>
        /// A client may know the cart's view id before it has resolved the cart object, so either
        /// one counts as having a cart.
        /// </summary>
        public bool HasCart
        {
            get { return cart || CartViewId > 0; }
        }
        public PlayerAvatar Driver
        {
            get
            {
                return Vehicle && Vehicle.seats != null && Vehicle.seats.Length > 0 ? Vehicle.seats[0].seatedPlayer : null;
            }
        }

        /// <summary>
        /// The first seat's occupant counts as driver only once they have reached the first mount
        /// point, or when the seat has no such point.
        /// </summary>
        public bool IsSeatedDriver(PlayerAvatar player)
        {
            return player && Driver == player && (Vehicle.seats[0].reachedFirstMount || !Vehicle.seats[0].firstMountTransform);
        }
        public bool Active
        {
            get { return enabled && gameObject.activeInHierarchy && TowRuntime.Ready && TowRuntime.Compatible; }
        }
        public PhysGrabCart AttachedCart
        {
            get { return cart; }
        }
        public bool HasJoint
        {
            get { return joint; }
        }
        public TowPresentation Presentation { get; private set; }
        public int HookActor { get; private set; }
        public PlayerAvatar HookHolder
        {
            get
            {
                // 0 means no holder, -1 marks the local player when not in multiplayer (see
                // Actor), and any other value is matched against Photon owner actor numbers.
                return HookActor == 0 ? null : HookActor == -1 ? SemiFunc.PlayerGetLocal() : SemiFunc.PlayerGetList().FirstOrDefault(p => p && p.photonView && p.photonView.OwnerActorNr == HookActor);
            }
        }
        /// <summary>
        /// Registers the vehicle in TowRuntime.Vehicles, which CanAttach scans to keep one cart
        /// from being coupled to two vehicles; OnDestroy removes it again.
        /// </summary>
        private void Awake()
        {
            Vehicle = GetComponent<ItemVehicle>();
            View = GetComponent<PhotonView>();
            SpeedLimit = TowRules.ClampSpeed(TowPlugin.DefaultSpeed.Value);
            BoostEnabled = TowPlugin.DefaultBoost.Value;
            RearAnchor = FindRearAnchor(Vehicle);
            TowRuntime.Vehicles.Add(this);
            Presentation = gameObject.AddComponent<TowPresentation>();
            Presentation.Initialize(this);
        }
        /// <summary>
        /// Returns a point in vehicle-local space: the back face of the rear light holder mesh
        /// (bounds centre x and y, max z), shifted 0.025 units toward the rear. Other bodies get
        /// the fixed fallback (0, 0.46, -0.5).
        /// </summary>
        public static Vector3 FindRearAnchor(ItemVehicle vehicle)
        {
            var lightHolder = (vehicle.meshTransform ? vehicle.meshTransform : vehicle.transform).GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(m => m.name == "item vehicle bike back lights holder MAIN" && m.sharedMesh);
            if (lightHolder)
            {
                var b = lightHolder.sharedMesh.bounds;
                var outside = lightHolder.transform.TransformPoint(new Vector3(b.center.x, b.center.y, b.max.z));
                return vehicle.transform.InverseTransformPoint(outside - vehicle.transform.forward * 0.025f);
            }
            TowPlugin.Log.LogWarning("Unknown vehicle body: using compact fallback hitch mount.");
            return new Vector3(0f, 0.46f, -0.5f);
        }
        public bool CanUseSwitch(PlayerAvatar player)
        {
            if (player)
            {
                bool anySeatOccupied = Vehicle.seats.Any(s => s.seatedPlayer);
                // The driver may always use it; anyone else depends on TowRules, given seat
                // occupancy, whether they sit in a vehicle, the vehicle's speed and their distance
                // to the button.
                return Driver == player || TowRules.MayUseParkedSwitch(anySeatOccupied, ItemVehicle.GetVehicleForPlayer(player) != null, Vehicle.rb.velocity.magnitude, Vector3.Distance(player.transform.position, Presentation.ButtonPosition));
            }
            return false;
        }
        public bool NearRear(PlayerAvatar player)
        {
            return player && Vector3.Distance(player.transform.position, transform.TransformPoint(RearAnchor)) <= TowRules.Reach;
        }
        /// <summary>
        /// Host-side handler that returns the message to show. The operation codes handled are 0
        /// detach, 1 boost switch (value 0 or 1), 2 speed limit, 3 pick up hook, 4 couple the held
        /// hook to candidate, and 5 put the hook back.
        /// </summary>
        public string HandleRequest(PlayerAvatar player, int operation, int value, PhysGrabCart candidate = null)
        {
            // A player counts as working on the tow when they are within reach of the rear anchor
            // or of the attached cart's hitch.
            bool working = player && (NearRear(player) || HasCart && cart && Vector3.Distance(player.transform.position, Hitch(cart)) <= TowRules.Reach);
            if (!Active || !TowRuntime.Host || !player || !TowRules.MayChange(IsSeatedDriver(player), working, operation, operation == 1 && CanUseSwitch(player)))
                return "Niet bereikbaar of niet de bestuurder.";
            if (operation == 3)
            {
                // Pickup needs no cart, no other holder, speed at most 1.5, the player at the rear
                // with empty hands and not in a vehicle, and aim at the hook within 0.24.
                if (HasCart || HookActor != 0 || Vehicle.rb.velocity.magnitude > 1.5f || !NearRear(player) || player.physGrabber.grabbed || ItemVehicle.GetVehicleForPlayer(player) || !TowInteractions.Aimed(player, Presentation.HookPosition, 0.24f, this, null))
                    return "Haak niet beschikbaar.";
                HookActor = Actor(player);
                hookDeadline = Time.unscaledTime + 25f;
                return "Haak opgepakt.";
            }
            if (operation == 5)
            {
                if (IsHeldBy(player)) CancelHook();
                return "Haak teruggezet.";
            }
            if (operation == 1)
            {
                // Besides the value and aim checks, switch presses less than 0.25 seconds apart
                // are refused.
                if ((value != 0 && value != 1) || !CanUseSwitch(player) || !Presentation.ButtonAimed(player) || Time.unscaledTime - lastSwitchAt < 0.25f) return "Richt op de boostknop.";
                lastSwitchAt = Time.unscaledTime; BoostEnabled = value == 1; if (!BoostEnabled) TowPatches.ClearBoost(Vehicle);
                return "Boost " + (BoostEnabled ? "aan." : "uit.");
            }
            if (operation == 2)
            {
                if (!TowRules.ValidLimit(value)) return "Ongeldige snelheid.";
                SpeedLimit = value; return $"Maximumsnelheid: {SpeedLimit} km/h.";
            }
            if (operation == 0)
            {
                if (HasCart && TowInteractions.Aimed(player, Presentation.HookPosition, 0.24f, this, cart))
                { Detach(); return "Kar losgemaakt."; }
                return "Richt op de aangesloten haak.";
            }
            // Any remaining operation is only accepted as code 4 from the player holding the hook.
            if (operation != 4 || !IsHeldBy(player)) return "Pak eerst de haak.";
            // The hook is released before the attach checks, so a refused attach also costs the
            // player the hook.
            CancelHook();
            if (Vehicle.rb.velocity.magnitude > 1.5f) return "Stop even om de kar aan te koppelen.";
            var rear = transform.TransformPoint(RearAnchor);
            if (!candidate || !CanAttach(candidate, rear) || !TowInteractions.Aimed(player, Hitch(candidate), TowRules.AttachHostRadius, this, candidate))
                return "Breng de haak naar het bevestigingsoog op de kar.";
            cart = candidate; cartBody = cart.GetComponent<Rigidbody>(); cartItem = cart.GetComponent<PhysGrabObject>();
            // Rope length is the current gap clamped to 0.45–CouplingReach, the same distance limit
            // as in CanAttach, so an accepted cart is never pulled in at once.
            CartAnchor = cart.transform.InverseTransformPoint(Hitch(cart)); RopeLength = Mathf.Clamp(Vector3.Distance(rear, Hitch(cart)), .45f, TowRules.CouplingReach);
            // In single player the cart is kept only by reference and CartViewId stays 0.
            CartViewId = TowRuntime.Multiplayer ? cart.GetComponent<PhotonView>().ViewID : 0; EnsureJoint();
            return "Kar aangekoppeld. Rij rustig; de kar kan nog steeds tegen dingen botsen.";
        }
        public bool IsHeldBy(PlayerAvatar player)
        {
            return HookActor != 0 && player && HookActor == Actor(player);
        }
        private static int Actor(PlayerAvatar p) => TowRuntime.Multiplayer ? p.photonView.OwnerActorNr : -1;
        public void CancelHook()
        {
            HookActor = 0; hookDeadline = 0f;
        }
        /// <summary>
        /// Rejects carts coupled to another vehicle, kinematic or grabbed carts, and in multiplayer
        /// carts without a valid view id. The hitch must be within CouplingReach of the rear and
        /// more than 0.2 behind the vehicle's position along its forward axis.
        /// </summary>
        public bool CanAttach(PhysGrabCart candidate, Vector3 rear)
        {
            if (!candidate || !candidate.gameObject.activeInHierarchy || TowRuntime.Vehicles.Any(v => v && v != this && v.cart == candidate)) return false;
            var body = candidate.GetComponent<Rigidbody>();
            var item = candidate.GetComponent<PhysGrabObject>();
            if (!body || body.isKinematic || !item || item.playerGrabbing.Any(p => (bool)p)) return false;
            if (TowRuntime.Multiplayer && (!candidate.GetComponent<PhotonView>() || candidate.GetComponent<PhotonView>().ViewID <= 0)) return false;
            var anchor = Hitch(candidate);
            if (!TowRules.ValidDistance(Vector3.Distance(rear, anchor), TowRules.CouplingReach) || Vector3.Dot(anchor - transform.position, transform.forward) > -0.2f) return false;
            var ray = anchor - rear;
            // The line from rear to hitch must be clear; hits on the cart, the vehicle, players,
            // tumbling players or the Player layer do not block it.
            return !Physics.RaycastAll(rear, ray.normalized, ray.magnitude, ~0, QueryTriggerInteraction.Ignore).Any(hit =>
                hit.rigidbody != body && hit.rigidbody != Vehicle.rb && !hit.collider.GetComponentInParent<PlayerAvatar>() &&
                !hit.collider.GetComponentInParent<PlayerTumble>() && hit.collider.gameObject.layer != LayerMask.NameToLayer("Player"));
        }
        public static Vector3 Hitch(PhysGrabCart c)
        {
            return TowCartHitch.Ensure(c).EyePosition;
        }
        /// <summary>
        /// Applies state sent by the host. When the cart id changes, the old joint and cart
        /// references are dropped before the new id is stored, and ResolveCart then looks up the
        /// new cart.
        /// </summary>
        public void ReceiveState(int speed, bool boost, int cartId, Vector3 cartAnchor, Vector3 rearAnchor, float length, int holder)
        {
            SpeedLimit = speed; BoostEnabled = boost;
            if (CartViewId != cartId) { ReleaseJoint(); cart = null; cartBody = null; cartItem = null; }
            CartViewId = cartId; CartAnchor = cartAnchor; RearAnchor = rearAnchor; RopeLength = length;
            if (HookActor != holder) hookDeadline = Time.unscaledTime + 25f;
            HookActor = holder; ResolveCart();
        }
        private void ResolveCart()
        {
            if (cart || CartViewId <= 0) return;
            // Returns quietly when the view is not yet present, so later FixedUpdate calls keep
            // retrying.
            var view = PhotonView.Find(CartViewId); if (!view) return;
            cart = view.GetComponent<PhysGrabCart>();
            if (cart) { cartBody = cart.GetComponent<Rigidbody>(); cartItem = cart.GetComponent<PhysGrabObject>(); }
        }
        private void FixedUpdate()
        {
            // When inactive the host cancels the hook and detaches, which broadcasts the change; a
            // client only releases its joint.
            if (!Active)
            {
                if (TowRuntime.Host) CancelHook();
                if (TowRuntime.Host && HasCart) { Detach(); return; }
                ReleaseJoint();
                return;
            }
            // Only the host simulates the joint; clients release any joint every step.
            ResolveCart(); if (!TowRuntime.Host) { ReleaseJoint(); return; }
            // The hook is dropped if its holder vanished, the 25 second deadline passed, they left
            // the rear, or they entered a vehicle.
            if (HookActor != 0 && (!HookHolder || !HookHolder.gameObject.activeInHierarchy || Time.unscaledTime > hookDeadline || !NearRear(HookHolder) || ItemVehicle.GetVehicleForPlayer(HookHolder))) { CancelHook(); TowRuntime.Broadcast(this); }
            if (!HasCart) return;
            // Detaches when the cart is gone, inactive, kinematic or grabbed, when the anchors are
            // more than 2.5 beyond the rope length apart, or when a joint that existed has
            // vanished.
            if (!cart || !cartBody || !cartItem || !cart.gameObject.activeInHierarchy || cartBody.isKinematic || cartItem.playerGrabbing.Any(p => (bool)p) || Vector3.Distance(transform.TransformPoint(RearAnchor), cart.transform.TransformPoint(CartAnchor)) > RopeLength + 2.5f || (hadJoint && !joint)) { Detach(); return; }
            EnsureJoint();
        }
        private void EnsureJoint()
        {
            if (joint || !cartBody || !TowRuntime.Host) return;
            // The joint sits on the cart and connects to the vehicle body with manual anchors, so
            // the stored local anchors are used as they are.
            joint = cartBody.gameObject.AddComponent<SpringJoint>(); joint.autoConfigureConnectedAnchor = false; joint.connectedBody = Vehicle.rb;
            // With minDistance 0 and maxDistance RopeLength the spring acts like slack rope: it
            // pulls only when the gap exceeds RopeLength.
            joint.anchor = CartAnchor; joint.connectedAnchor = RearAnchor; joint.minDistance = 0f; joint.maxDistance = RopeLength;
            // A connectedMassScale of 0.15 scales the vehicle's inverse mass down in the solver,
            // so the cart moves the vehicle less than the vehicle moves the cart.
            joint.spring = 160f; joint.damper = 22f; joint.tolerance = .03f; joint.connectedMassScale = .15f;
            joint.breakForce = 650f; joint.enableCollision = true; hadJoint = true;
        }
        private float cartContactUntil = -1f;
        private void OnCollisionEnter(Collision collision) => CoupledContact(collision);
        private void OnCollisionStay(Collision collision) => CoupledContact(collision);
        private void CoupledContact(Collision collision)
        {
            if (!Active || !TowRuntime.Host || !cartBody || !Driver) return;
            // Each contact with the cart body keeps the speed limit window open for 0.4 seconds.
            if (collision.rigidbody == cartBody) cartContactUntil = Time.fixedTime + .4f;
            LimitTrailerShunt();
        }
        /// <summary>
        /// During that window, horizontal speed is capped at (SpeedLimit + 1) / HudSpeedFactor and
        /// vertical speed is kept; for example a limit of 20 caps flat speed at 21 /
        /// HudSpeedFactor.
        /// </summary>
        private void LimitTrailerShunt()
        {
            if (!Active || !TowRuntime.Host || !HasCart || !Driver || Time.fixedTime > cartContactUntil) return;
            var v = Vehicle.rb.velocity; var flat = new Vector3(v.x, 0f, v.z);
            float max = (SpeedLimit + 1f) / TowRules.HudSpeedFactor;
            if (flat.sqrMagnitude <= max * max) return;
            flat = flat.normalized * max; Vehicle.rb.velocity = new Vector3(flat.x, v.y, flat.z);
        }
        private void LateUpdate()
        {
            LimitTrailerShunt();
            // The cable is shown while a cart is coupled or the hook is held, and hidden
            // otherwise.
            if (!Active || (!cart && HookActor == 0)) { if (line) line.enabled = false; return; }
            if (!line)
            {
                // The line and its material are created once; if the Standard shader is missing,
                // no cable is drawn.
                var shader = Shader.Find("Standard"); if (!shader) return;
                lineMaterial = new Material(shader); lineMaterial.color = new Color(.16f, .18f, .14f); lineMaterial.SetFloat("_Glossiness", 0.2f);
                var go = new GameObject("Tow Tuner tow cable"); go.transform.SetParent(transform, false);
                line = go.AddComponent<LineRenderer>(); line.sharedMaterial = lineMaterial; line.positionCount = 5; line.useWorldSpace = true;
                line.startWidth = line.endWidth = 0.018f; line.startColor = line.endColor = Color.white; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            line.enabled = true; var a = Presentation.SocketPosition; var b = Presentation.HookPosition;
            for (int i = 0; i < 5; i++)
            {
                float t = i / 4f;
                // Five points along the straight line sag downward by sin(t·π)·0.10: 0 at both
                // ends and 0.10 at the middle point (t = 0.5).
                line.SetPosition(i, Vector3.Lerp(a, b, t) - Vector3.up * (Mathf.Sin(t * Mathf.PI) * 0.10f));
            }
        }
        public void Detach()
        {
            // Clears every cart field, including CartViewId, so HasCart turns false, then
            // broadcasts the new state.
            ReleaseJoint(); cart = null; cartBody = null; cartItem = null; CartViewId = 0; hadJoint = false; CancelHook(); TowRuntime.Broadcast(this);
        }
        private void ReleaseJoint()
        {
            cartContactUntil = -1f;
            // Destroy takes effect only at the end of the frame, so the spring and damper are
            // zeroed first to stop the joint pulling in the meantime.
            if (joint) { joint.spring = 0f; joint.damper = 0f; Destroy(joint); }
            joint = null; hadJoint = false;
        }
        /// <summary>
        /// Disabling the component therefore uncouples and broadcasts, even on a client.
        /// </summary>
        private void OnDisable() { Detach(); }
        /// <summary>
        /// The material is created by this component in LateUpdate, so it is destroyed here along
        /// with the vehicle.
        /// </summary>
        private void OnDestroy() { ReleaseJoint(); TowRuntime.Vehicles.Remove(this); if (lineMaterial) Destroy(lineMaterial); }
    }
}
