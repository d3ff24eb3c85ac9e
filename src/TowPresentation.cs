/*
 * Builds and animates an in-world tow display for a vehicle: a segmented speed-limit gauge with an
 * actual-speed marker, a push switch with a boost lamp, a rear hitch socket and a tow hook.
 * Initialize must run first. It creates the materials and child objects, records the owner's
 * boost, cart and hook-holder state, and sets the flag that lets LateUpdate call Present every
 * frame. Present reads the owner's state to relight bars, move the marker, switch and hook, and
 * play a turn-on or turn-off sound when tracked state changes. OnDestroy removes the panel, the
 * socket and the materials Make created.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace RepoTowTuner
{
    /// <summary>A compact in-world speed indicator: nine green segments in 5 km/h
    /// increments, an actual-speed marker, a boost power switch and the tow hook.</summary>
    public sealed class TowPresentation : MonoBehaviour
    {
        /// <summary>
        /// Set only by Initialize. The position properties read it, so they expect Initialize to
        /// have run.
        /// </summary>
        private TowVehicle owner;
        /// <summary>
        /// Panel hangs under the grab mesh, button under panel, dock under the vehicle mesh
        /// transform, hook under this object.
        /// </summary>
        private Transform panel, button, marker, hook, dock;
        private Material green, darkGreen, amber, metal, casing, white;
        private Renderer lamp;
        /// <summary>
        /// Bars are stored bottom to top, so index i is segment i + 1 and the first
        /// DisplayedSegments entries are lit.
        /// </summary>
        private readonly List<Renderer> bars = new List<Renderer>();
        /// <summary>
        /// Collects every material from Make so OnDestroy can destroy them.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// The pressAt start of -100 puts the press curve at its end on the first frame, so the
        /// switch starts at rest.
        /// </summary>
        private float halfHeight, pressAt = -100f;
        private Vector3 buttonHome;

        /// <summary>
        /// Last-seen owner state; Present compares against these to detect changes that trigger a
        /// sound.
        /// </summary>
        private bool lastBoost;
        private bool lastAttached;
        private int lastHolder;
        /// <summary>
        /// Guards Present and LateUpdate until Initialize has built every referenced object.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Falls back to this object's position if the switch was never built.
        /// </summary>
        public Vector3 ButtonPosition => button ? button.position : transform.position;
        public Transform Panel => panel;
        /// <summary>
        /// Before the socket exists, uses the rear anchor on this transform.
        /// </summary>
        public Vector3 SocketPosition => dock ? dock.position : transform.TransformPoint(owner.RearAnchor);

        public bool ButtonAimed(PlayerAvatar player)
        {
            if (!player || !player.localCamera || !button) return false;
            Transform view = player.localCamera.GetOverrideTransform();
            // Test the switch's rectangular hitbox in button-local coordinates.
            Ray local = new Ray(button.InverseTransformPoint(view.position),
                button.InverseTransformDirection(view.forward));
            // The hitbox is centred on the switch. Because the panel cancels its parent's scale,
            // these local units are roughly metres.
            Bounds field = new Bounds(Vector3.zero, new Vector3(0.12f, 0.13f, 0.08f));
            // A miss, or a hit farther along the ray than TowRules.Reach (3), rejects the aim
            // before the finer check.
            if (!field.IntersectRay(local, out float depth) || depth > TowRules.Reach) return false;
            // A box hit alone is not enough; TowInteractions.Aimed, with a 0.12 radius around the
            // switch, makes the final decision.
            return TowInteractions.Aimed(player, ButtonPosition, 0.12f, owner);
        }

        /// <summary>Number of lit green bars.</summary>
        public int DisplayedSegments { get; private set; }
        /// <summary>
        /// Recomputed at the end of every Present.
        /// </summary>
        public bool Highlighted { get; private set; }
        /// <summary>World position of the hook tip.</summary>
        public Vector3 HookPosition => owner.AttachedCart ? owner.AttachedCart.transform.TransformPoint(owner.CartAnchor) :
            (owner.HookHolder ? TowInteractions.TipFor(owner, owner.HookHolder) :
            SocketPosition - (dock ? dock.forward : transform.forward) * 0.11f);

        // The display panel is parented to the grab mesh and cancels its scale.
        public void Initialize(TowVehicle vehicle)
        {
            owner = vehicle;
            casing = Make(new Color(0.045f, 0.055f, 0.039f), Color.black, 0.05f);
            metal = Make(new Color(0.23f, 0.25f, 0.21f), Color.black, 0.35f);
            darkGreen = Make(new Color(0.025f, 0.07f, 0.015f), new Color(0.008f, 0.025f, 0.004f));
            green = Make(new Color(0.12f, 0.48f, 0.02f), new Color(0.35f, 1.10f, 0.035f));
            amber = Make(new Color(0.28f, 0.12f, 0.02f), new Color(0.60f, 0.12f, 0.015f));
            white = Make(new Color(0.7f, 0.8f, 0.45f), new Color(0.9f, 1f, 0.45f));

            MeshRenderer body = vehicle.Vehicle.grabMesh;
            Transform parent = body ? body.transform : transform;
            MeshFilter filter = body ? body.GetComponent<MeshFilter>() : null;
            // Without a mesh, uses a 0.5 by 0.25 plate so the layout still has bounds.
            Bounds local = filter && filter.sharedMesh ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, new Vector3(0.5f, 0.25f, 0.01f));
            panel = new GameObject("Tow dashboard").transform;
            panel.SetParent(parent, false);
            // Places the panel at the mesh's front face (minimum z), 0.008 further out so it is
            // not buried in the surface.
            panel.localPosition = new Vector3(local.center.x, local.center.y, local.min.z - 0.008f);
            Vector3 scale = parent.lossyScale;
            // Inverts the parent's world scale so panel children are sized in metres, clamped at
            // 0.01 to avoid dividing by zero. A parent scale of 2 gives 0.5.
            panel.localScale = new Vector3(1f / Mathf.Max(0.01f, Mathf.Abs(scale.x)), 1f / Mathf.Max(0.01f, Mathf.Abs(scale.y)), 1f / Mathf.Max(0.01f, Mathf.Abs(scale.z)));
            // Half-width in metres, clamped to 0.15–0.5. Extents of 0.4 at scale 1 stay at 0.4.
            float halfWidth = Mathf.Clamp(local.extents.x * Mathf.Abs(scale.x), 0.15f, 0.5f);
            // Gauge half-height is 82% of the mesh's half-height, clamped to 0.075–0.13.
            halfHeight = Mathf.Clamp(local.extents.y * Mathf.Abs(scale.y) * 0.82f, 0.075f, 0.13f);

            float gaugeX = halfWidth * 0.70f;
            Cube("Speed gauge bezel", panel, new Vector3(gaugeX, 0f, 0f), new Vector3(0.052f, halfHeight * 2f + 0.024f, 0.014f), casing);
            Cube("Gauge glass", panel, new Vector3(gaugeX, 0f, -0.008f), new Vector3(0.038f, halfHeight * 2f, 0.006f), darkGreen);
            // 45 / 5 gives nine segments.
            int segments = TowRules.MaxSpeed / TowRules.Step;
            // Each bar sits at its slot's centre with 63% of the slot's height, leaving gaps. A
            // half-height of 0.1 gives slots of about 0.022.
            float step = halfHeight * 2f / segments;
            for (int i = 0; i < segments; i++)
                bars.Add(Cube("Speed segment " + (i + 1), panel,
                    new Vector3(gaugeX, -halfHeight + step * (i + 0.5f), -0.013f),
                    new Vector3(0.030f, step * 0.63f, 0.005f), green));
            // Starts at the gauge bottom, just right of the glass; Present moves only its y.
            marker = Cube("Actual speed marker", panel, new Vector3(gaugeX + 0.032f, -halfHeight, -0.014f), new Vector3(0.010f, 0.009f, 0.007f), white).transform;

            // The switch sits left of the panel's edge and 0.028 toward the viewer (negative z).
            Vector3 buttonPos = new Vector3(-halfWidth - 0.075f, 0f, -0.028f);
            Cube("Power button bezel", panel, buttonPos + new Vector3(0f, 0f, 0.005f), new Vector3(0.095f, 0.1f, 0.025f), casing);
            button = new GameObject("Boost power switch").transform;
            button.SetParent(panel, false);
            button.localPosition = buttonPos;
            // Rest position for the press animation in Present.
            buttonHome = buttonPos;
            Primitive("Power button", PrimitiveType.Cylinder, button,
                Vector3.zero, new Vector3(0.074f, 0.01f, 0.074f), metal).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            lamp = Cube("Boost indicator", button, new Vector3(0f, -0.036f, -0.014f), new Vector3(0.04f, 0.008f, 0.004f), green);
            Transform symbol = new GameObject("Power symbol").transform;
            symbol.SetParent(button, false);
            symbol.localPosition = new Vector3(0f, 0.003f, -0.013f);
            // An open ring with a gap at the top, crossed by a vertical stem.
            Vector3[] arc = new Vector3[13];
            for (int i = 0; i < arc.Length; i++)
            {
                // Angles run from 40° to 320° in 12 steps. With sine for x and cosine for y, 0° is
                // straight up, so the 80° gap centres on the top.
                float angle = (40f + 280f * i / 12f) * Mathf.Deg2Rad;
                arc[i] = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), 0f) * 0.023f;
            }
            Stroke("Power ring", symbol, arc, 0.004f, white);
            Stroke("Power stem", symbol,
                new[] { new Vector3(0f, 0.008f, 0f), new Vector3(0f, 0.03f, 0f) },
                0.004f, white);

            dock = new GameObject("Tow cable socket").transform;
            dock.SetParent(vehicle.Vehicle.meshTransform ? vehicle.Vehicle.meshTransform : transform, false);
            // Placed at the rear anchor in world space, then carried by the mesh transform it is
            // parented to.
            dock.position = transform.TransformPoint(owner.RearAnchor);
            dock.rotation = transform.rotation;
            Cube("Hitch socket", dock, new Vector3(0f, 0f, 0.022f), new Vector3(0.18f, 0.12f, 0.075f), casing);
            Cube("Hitch stripe", dock, new Vector3(0f, 0.037f, -0.005f), new Vector3(0.13f, 0.008f, 0.005f), green);
            Cube("Hook retaining clip", dock, new Vector3(0f, 0.065f, -0.055f), new Vector3(0.085f, 0.026f, 0.13f), casing);

            hook = new GameObject("Tow hook").transform;
            // Present overwrites the hook's world position and rotation every frame, so its parent
            // only supplies a default.
            hook.SetParent(transform, false);
            Primitive("Hook grip", PrimitiveType.Cylinder, hook, new Vector3(0f, 0.035f, 0f),
                new Vector3(0.044f, 0.065f, 0.044f), casing).transform.localRotation = Quaternion.identity;
            // Straight shank followed by a half-circle bend and a short upturned tip.
            List<Vector3> path = new List<Vector3> { new Vector3(0f, 0.02f, 0f), new Vector3(0f, -0.055f, 0f) };
            for (int i = 0; i <= 7; i++)
            {
                // Angle runs from π to 0, tracing a half circle of radius 0.035 centred at (0.035,
                // -0.055). It goes from x 0 to x 0.07 and dips to y -0.09 midway.
                float angle = Mathf.PI - i / 7f * Mathf.PI;
                path.Add(new Vector3(0.035f + Mathf.Cos(angle) * 0.035f, -0.055f - Mathf.Sin(angle) * 0.035f, 0f));
            }
            // The upturned tip ends 0.03 above the bend's right end.
            path.Add(new Vector3(0.07f, -0.025f, 0f));
            for (int i = 1; i < path.Count; i++)
                Rod(hook, path[i - 1], path[i], 0.025f);
            Cube("Hook grip stripe", hook, new Vector3(0f, 0.042f, -0.024f), new Vector3(0.028f, 0.016f, 0.005f), green);

            // Snapshot the current state so the first Present does not mistake it for a change and
            // play a sound.
            lastBoost = owner.BoostEnabled;
            lastAttached = owner.HasCart;
            lastHolder = owner.HookActor;
            initialized = true;
            Present();
        }

        private Material Make(Color color, Color emission, float gloss = 0f)
        {
            // Uses the built-in "Standard" shader; its property names follow.
            Material material = new Material(Shader.Find("Standard"));
            material.color = color;
            material.SetFloat("_Glossiness", gloss);
            // The emission keyword must be on for _EmissionColor to have any effect.
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", emission);
            materials.Add(material);
            return material;
        }

        internal static Renderer Primitive(string name, PrimitiveType type, Transform parent,
            Vector3 position, Vector3 size, Material material)
        {
            GameObject visual = GameObject.CreatePrimitive(type);
            visual.name = name;
            visual.layer = LayerMask.NameToLayer("Ignore Raycast");
            Collider collider = visual.GetComponent<Collider>();
            // Destroy is deferred to the end of the frame, so the collider is disabled first to
            // stop it interacting meanwhile.
            collider.enabled = false;
            Object.Destroy(collider);
            visual.transform.SetParent(parent, false);
            visual.transform.localPosition = position;
            visual.transform.localScale = size;
            Renderer renderer = visual.GetComponent<Renderer>();
            // Shared materials let Present swap between the cached ones without creating
            // per-renderer copies.
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return renderer;
        }

        private static Renderer Cube(string name, Transform parent, Vector3 position,
            Vector3 size, Material material)
        {
            return Primitive(name, PrimitiveType.Cube, parent, position, size, material);
        }

        private void Rod(Transform parent, Vector3 from, Vector3 to, float width)
        {
            // Unity's cylinder primitive is two units tall, so half the distance as y scale spans
            // the segment. It is placed at the midpoint with its up axis turned toward the
            // segment.
            Primitive("Steel hook", PrimitiveType.Cylinder, parent, (from + to) * 0.5f,
                new Vector3(width, Vector3.Distance(from, to) * 0.5f, width), metal)
                .transform.localRotation = Quaternion.FromToRotation(Vector3.up, to - from);
        }

        internal static void Stroke(string name, Transform parent, Vector3[] points, float width, Material material)
        {
            GameObject stroke = new GameObject(name);
            stroke.transform.SetParent(parent, false);
            LineRenderer line = stroke.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            // Points are local to the stroke object, so the symbol moves with the switch.
            line.useWorldSpace = false;
            line.positionCount = points.Length;
            line.SetPositions(points);
            line.startWidth = line.endWidth = width;
            // Zero corner and cap vertices give sharp, unrounded strokes.
            line.numCornerVertices = 0;
            line.numCapVertices = 0;
            line.shadowCastingMode = ShadowCastingMode.Off;
        }

        private void LateUpdate()
        {
            if (initialized) Present();
        }

        public void Present()
        {
            if (!initialized) return;
            bool active = owner.Active;
            // Hiding stops drawing only; the state tracking and sounds below still run while
            // inactive.
            panel.gameObject.SetActive(active);
            hook.gameObject.SetActive(active);
            dock.gameObject.SetActive(active);

            // Rounds up to whole bars: a limit of 23 clamps to 23, and (23 + 4) / 5 lights 5 bars.
            DisplayedSegments = TowRules.LitSegments(owner.SpeedLimit);
            for (int i = 0; i < bars.Count; i++)
                bars[i].sharedMaterial = i < DisplayedSegments ? green : darkGreen;

            Vector3 velocity = owner.Vehicle.rb.velocity;
            velocity.y = 0f;
            Vector3 markerPos = marker.localPosition;
            // Horizontal speed in m/s times 7.2 as a fraction of 45. At 3 m/s, 21.6 / 45 = 0.48,
            // so the marker sits 48% of the way up.
            markerPos.y = Mathf.Lerp(-halfHeight, halfHeight,
                Mathf.Clamp01(velocity.magnitude * TowRules.HudSpeedFactor / TowRules.MaxSpeed));
            marker.localPosition = markerPos;
            // Green lamp when boost is on, amber when off.
            lamp.sharedMaterial = owner.BoostEnabled ? green : amber;

            if (lastBoost != owner.BoostEnabled || lastAttached != owner.HasCart || lastHolder != owner.HookActor)
            {
                if (AssetManager.instance)
                {
                    bool boostChanged = owner.BoostEnabled != lastBoost;
                    // A boost change wins: its sound follows the new boost value at the switch.
                    // Otherwise it plays "on" at the hook if a cart is attached or someone holds
                    // it.
                    bool on = boostChanged ? owner.BoostEnabled : owner.HasCart || owner.HookActor != 0;
                    (on ? AssetManager.instance.soundDeviceTurnOn : AssetManager.instance.soundDeviceTurnOff)
                        .Play(boostChanged ? ButtonPosition : HookPosition, 1f, 1f, 1f, 1f);
                }
                // Only a boost change restarts the press animation.
                if (lastBoost != owner.BoostEnabled) pressAt = Time.time;
                lastBoost = owner.BoostEnabled;
                lastAttached = owner.HasCart;
                lastHolder = owner.HookActor;
            }

            // A sine bump over 0.25 s: the switch sinks up to 0.012 into the panel (+z) at 0.125 s
            // and returns.
            float press = Mathf.Sin(Mathf.Clamp01((Time.time - pressAt) / 0.25f) * Mathf.PI) * 0.012f;
            button.localPosition = buttonHome + Vector3.forward * press;

            hook.position = HookPosition;
            // The hook follows the attached cart, else the holder's camera, else rests on the
            // socket.
            hook.rotation = owner.AttachedCart ? owner.AttachedCart.transform.rotation :
                (owner.HookHolder ? owner.HookHolder.localCamera.GetOverrideTransform().rotation : dock.rotation);
            if (owner.AttachedCart)
                hook.position += hook.rotation * new Vector3(-0.035f, 0.055f, -0.022f);

            Highlighted = active && owner.IsHeldBy(SemiFunc.PlayerGetLocal()) && TowInteractions.Target;
        }

        private void OnDestroy()
        {
            // Panel and socket live under other parents, so they are destroyed here explicitly
            // along with the runtime materials.
            if (panel) Object.Destroy(panel.gameObject);
            if (dock) Object.Destroy(dock.gameObject);
            foreach (Material material in materials)
                if (material) Object.Destroy(material);
        }
    }
}
