using System;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoTowTuner;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TowTunerExample
{
    /// <summary>
    /// The host's part, for the example and the tests: BepInEx loads the plug-in once, the game
    /// builds its level (a scooter, a cart behind it, the local player), the player's input comes
    /// from commands, and the engine's loop runs the frames.
    /// </summary>
    public sealed class Host
    {
        static GameObject loader;
        static readonly AccessTools.FieldRef<ItemVehicle, float> Hyper = AccessTools.FieldRefAccess<ItemVehicle, float>("hyperSpeedOverTime");
        static readonly AccessTools.FieldRef<PhysGrabCart, bool> CartActive = AccessTools.FieldRefAccess<PhysGrabCart, bool>("cartActive");
        public readonly ItemVehicle Scooter;
        public readonly PhysGrabCart Cart;
        public readonly PlayerAvatar Local;
        public PlayerAvatar Other { get; private set; }
        public TowVehicle Tow => Scooter.GetComponent<TowVehicle>();
        Transform Camera => Local.localCamera.transform;

        public Host()
        {
            if (!loader) { loader = new GameObject("BepInEx_Manager"); Object.DontDestroyOnLoad(loader); loader.AddComponent<TowPlugin>(); }
            EngineLoop.LoadScene(); PhotonNetwork.SetRoom(null, null); GameInput.Held.Clear(); GameInput.EndFrame();
            GameObject game = new GameObject("Game");
            game.AddComponent<GameManager>(); game.AddComponent<RunManager>(); game.AddComponent<GameDirector>(); game.AddComponent<AssetManager>();
            game.AddComponent<LevelGenerator>().Generated = true;
            Cursor.lockState = CursorLockMode.Locked;

            GameObject scooter = Body("Item Vehicle", Vector3.zero, Quaternion.identity, 20f, new Vector3(0f, 0.5f, 0f), new Vector3(0.6f, 1f, 1.4f), 1001);
            Transform mesh = Part("Vehicle mesh", scooter.transform, Vector3.zero, Vector3.zero);
            // The model's back-lights holder faces backwards, as imported.
            Part("item vehicle bike back lights holder MAIN", mesh, new Vector3(0f, 0.5f, -0.66f), new Vector3(0.2f, 0.1f, 0.1f)).localRotation = Quaternion.Euler(0f, 180f, 0f);
            Scooter = scooter.AddComponent<ItemVehicle>();
            Scooter.rb = scooter.GetComponent<Rigidbody>(); Scooter.meshTransform = mesh;
            Scooter.grabMesh = Part("Handlebar", mesh, new Vector3(0f, 1f, 0.55f), new Vector3(0.6f, 0.2f, 0.1f)).GetComponent<MeshRenderer>();

            // The cart faces away from the scooter, its handle towards it.
            GameObject cart = Body("Cart", new Vector3(-0.3f, 0f, -2.95f), Quaternion.Euler(0f, 180f, 0f), 5f, new Vector3(0f, 0.4f, 0f), new Vector3(0.8f, 0.8f, 1f), 1002);
            cart.AddComponent<PhysGrabObject>();
            Transform handle = Part("Cart handle", cart.transform, new Vector3(0f, 0.5f, -0.6f), new Vector3(0.6f, 0.05f, 0.05f));
            Cart = cart.AddComponent<PhysGrabCart>();
            Cart.grabMesh.Add(handle.GetComponent<MeshRenderer>()); Cart.cartGrabPoint = handle; Cart.handlePoint = handle;

            Local = Avatar("Player", true, PhotonNetwork.LocalPlayer);
            PhysGrabber.instance = Local.physGrabber;
            Frame(1);
            Stand(Local);
        }

        static GameObject Body(string name, Vector3 position, Quaternion rotation, float mass, Vector3 center, Vector3 size, int viewId)
        {
            GameObject go = new GameObject(name); go.transform.position = position; go.transform.rotation = rotation;
            go.AddComponent<Rigidbody>().mass = mass;
            BoxCollider box = go.AddComponent<BoxCollider>(); box.center = center; box.size = size;
            go.AddComponent<PhotonView>().ViewID = viewId;
            return go;
        }

        static Transform Part(string name, Transform parent, Vector3 position, Vector3 size)
        {
            GameObject go = new GameObject(name); go.transform.SetParent(parent, false); go.transform.localPosition = position;
            if (size.sqrMagnitude > 0f) { go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) }; go.AddComponent<MeshRenderer>(); }
            return go.transform;
        }

        static PlayerAvatar Avatar(string name, bool local, Player owner)
        {
            GameObject go = new GameObject(name); go.layer = LayerMask.NameToLayer("Player");
            BoxCollider box = go.AddComponent<BoxCollider>(); box.center = new Vector3(0f, 0.9f, 0f); box.size = new Vector3(0.5f, 1.8f, 0.5f);
            PlayerAvatar avatar = go.AddComponent<PlayerAvatar>(); avatar.isLocal = local;
            avatar.photonView = go.AddComponent<PhotonView>(); avatar.photonView.Owner = owner;
            avatar.physGrabber = go.AddComponent<PhysGrabber>();
            avatar.localCamera = Part("Camera", go.transform, new Vector3(0f, 1.5f, 0f), Vector3.zero).gameObject.AddComponent<PlayerLocalCamera>();
            return avatar;
        }

        /// <summary>About 1.2 m behind the scooter's rear hitch, facing the way it faces.</summary>
        void Stand(PlayerAvatar avatar, float aside = 0f)
        {
            Transform t = Scooter.transform; Vector3 spot = t.TransformPoint(Tow.RearAnchor) - t.forward * 1.2f + t.right * aside;
            avatar.transform.SetParent(null, false); avatar.transform.position = new Vector3(spot.x, t.position.y, spot.z);
            avatar.transform.rotation = t.rotation; avatar.localCamera.transform.localRotation = Quaternion.identity;
        }

        void Look(Transform camera, Vector3 point) { camera.rotation = Quaternion.LookRotation(point - camera.position); }

        public void Frame(int frames)
        {
            for (int i = 0; i < Math.Max(1, frames); i++) { EngineLoop.Frame(); GameInput.EndFrame(); }
        }

        public void Wait(float seconds) { Frame((int)Math.Round(seconds / Time.fixedDeltaTime)); }

        /// <summary>Runs one command of the example; each runs at least one frame, then prints the status line.</summary>
        public void Command(string line)
        {
            string[] w = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            float Number(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            switch (w[0])
            {
                case "sit":
                    Scooter.seats[0].seatedPlayer = Local; Scooter.seats[0].reachedFirstMount = true;
                    Local.transform.SetParent(Scooter.transform, false); Local.transform.localPosition = new Vector3(0f, 0.3f, -0.2f);
                    Local.transform.localRotation = Quaternion.identity; Camera.localRotation = Quaternion.identity; Frame(1); break;
                case "stand": Scooter.seats[0].seatedPlayer = null; Stand(Local); Frame(1); break;
                case "look":
                    Look(Camera, w[1] == "button" ? Tow.Presentation.ButtonPosition : w[1] == "hook" ? Tow.Presentation.HookPosition :
                        w[1] == "eye" ? Cart.GetComponent<TowCartHitch>().EyePosition : Camera.position + Vector3.up);
                    Frame(1); break;
                case "grab": GameInput.Held.Add(InputKey.Grab); GameInput.Pressed.Add(InputKey.Grab); Frame(1); break;
                case "release": GameInput.Held.Remove(InputKey.Grab); Frame(1); break;
                case "fire": GameInput.Pressed.Add(InputKey.Fire); Frame(1); break;
                case "scroll": GameInput.ScrollY = Number(1); Frame(1); break;
                case "drive": GameInput.Held.Add(InputKey.Forward); Wait(Number(1)); GameInput.Held.Remove(InputKey.Forward); break;
                case "push": Scooter.rb.velocity = Scooter.transform.forward * Number(1); Frame(1); break;
                case "bump": Physics.Contact(Cart.GetComponent<Rigidbody>(), Scooter.rb); Frame(1); break;
                case "wait": Wait(Number(1)); break;
                case "join": Join(w[1] == "host", w.Length > 2 ? w[2] : null); Frame(1); break;
                case "event":
                    PhotonNetwork.Receive(new EventData { Sender = int.Parse(w[1]), Code = byte.Parse(w[2]), CustomData = w.Length > 3 ? w[3].Split(';').Select(Item).ToArray() : new object[0] });
                    Frame(1); break;
                default: Console.WriteLine("Unknown command: " + line); return;
            }
            Console.WriteLine(Status());
        }

        /// <summary>In a room with one other player, as master (the other is actor 2) or as actor 2 (the other is master actor 1).</summary>
        void Join(bool master, string otherVersion)
        {
            Player self = new Player(master ? 1 : 2), other = new Player(master ? 2 : 1);
            if (otherVersion != null) other.CustomProperties["TowTuner.Version"] = otherVersion;
            PhotonNetwork.SetRoom(self, master ? self : other, other);
            Local.photonView.Owner = self;
            Other = Avatar("Other player", false, other); Stand(Other, 0.4f);
            Look(Other.localCamera.transform, Tow.Presentation.HookPosition);
        }

        static object Item(string text)
        {
            string[] v = text.Split(',');
            if (bool.TryParse(text, out bool flag)) return flag;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int whole)) return whole;
            if (v.Length == 3 && v.All(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                return new Vector3(float.Parse(v[0], CultureInfo.InvariantCulture), float.Parse(v[1], CultureInfo.InvariantCulture), float.Parse(v[2], CultureInfo.InvariantCulture));
            if (text.Contains('.') && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number)) return number;
            return text;
        }

        public string Status()
        {
            TowVehicle tow = Tow;
            Renderer[] panel = tow.Presentation.Panel.GetComponentsInChildren<Renderer>(true);
            Color lamp = panel.First(r => r.name == "Boost indicator").sharedMaterial.color;
            Vector3 v = Scooter.rb.velocity; float speed = new Vector3(v.x, 0f, v.z).magnitude;
            string hook = tow.HookActor != 0 ? "held by actor " + tow.HookActor : tow.HasCart ? "on the cart's eye" : "at its socket";
            string cart = tow.HasCart ? FormattableString.Invariant($"towed, rope {tow.RopeLength:0.00} m, {(tow.HasJoint ? "joint" : "no joint")}") : "free";
            cart += FormattableString.Invariant($", moving {Cart.GetComponent<Rigidbody>().velocity.magnitude:0.00} m/s");
            bool eyeLit = Cart.GetComponent<TowCartHitch>().Hardware.GetComponentInChildren<LineRenderer>() is LineRenderer ring && ring.sharedMaterial.IsKeywordEnabled("_EMISSION");
            return FormattableString.Invariant($"[status] limit {tow.SpeedLimit} km/h, {panel.Count(r => r.name.StartsWith("Speed segment") && r.sharedMaterial.color.g > 0.3f)} bars lit | boost {(tow.BoostEnabled ? "on" : "off")}, lamp {(lamp.g > lamp.r ? "green" : "amber")} | ") +
                FormattableString.Invariant($"speed {speed:0.00} m/s, hyper {Hyper(Scooter):0.00} | hook {hook} | cart {cart}, {(CartActive(Cart) ? "on" : "off")}, eye {(eyeLit ? "lit" : "dark")} | dashboard {(tow.Presentation.Panel.gameObject.activeSelf ? "shown" : "hidden")}");
        }
    }
}
