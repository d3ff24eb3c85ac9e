// Stand-in for Photon PUN and its server: only the members that src/ and the example call.
// Offline until the host puts the game in a room with other players; every raised event is
// printed with its receivers and items, and an event that arrives is handed to the callback targets.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>A missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get { return TryGetValue(key, out object value) ? value : null; } set { base[key] = value; } }
    }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }

    public class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public int ActorNumber { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (KeyValuePair<object, object> p in propertiesToSet) { CustomProperties[p.Key] = p.Value; Console.WriteLine($"Photon: actor {ActorNumber} sets {p.Key} = {p.Value}"); }
            return true;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        static readonly List<object> targets = new List<object>();
        static Player[] players = new Player[0];
        public static bool InRoom => players.Length > 0;
        public static Player LocalPlayer { get; private set; } = new Player(-1);
        public static Player MasterClient { get; private set; }
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static Player[] PlayerList => players;
        public static Player[] PlayerListOthers => players.Where(p => p != LocalPlayer).ToArray();
        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) { targets.Remove(target); }

        /// <summary>Stand-in only: the game is in a room with these players, the local one and the master among them; none is offline.</summary>
        public static void SetRoom(Player local, Player master, params Player[] others)
        {
            players = others.Length == 0 ? new Player[0] : new[] { local }.Concat(others).OrderBy(p => p.ActorNumber).ToArray();
            LocalPlayer = local ?? new Player(-1); MasterClient = InRoom ? master : null;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            string to = raiseEventOptions.TargetActors != null ? "actors " + string.Join(",", raiseEventOptions.TargetActors) : raiseEventOptions.Receivers.ToString();
            string items = eventContent is object[] array ? string.Join("; ", array.Select(i => Convert.ToString(i, System.Globalization.CultureInfo.InvariantCulture))) : Convert.ToString(eventContent);
            Console.WriteLine($"Photon: event {eventCode} to {to}: {items}");
            return true;
        }

        /// <summary>Stand-in only: an event from another player arrives and goes to every callback target.</summary>
        public static void Receive(EventData photonEvent)
        {
            foreach (IOnEventCallback target in targets.OfType<IOnEventCallback>().ToArray()) target.OnEvent(photonEvent);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;
        public int OwnerActorNr => Owner != null ? Owner.ActorNumber : 0;
        public static PhotonView Find(int viewID) => FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
    }
}
