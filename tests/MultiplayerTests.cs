/*
 * Checks the event-202 protocol between master and clients. The master applies requests, replies
 * only to the requester and broadcasts state. A client sends requests and mirrors state from the
 * master. Bad, foreign or repeated events and peers without a matching plugin version are turned
 * away.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class MultiplayerTests
    {
        /// <summary>
        /// A state event from actor 1; each malformed variant below alters one part of it.
        /// </summary>
        const string State = "event 1 202 modder.towtuner/2;1;1001;40;false;1002;0,0,0;0,0.46,-0.5;1.5;0";

        [Fact]
        public void TheMasterAppliesARequest_AnswersTheRequesterAlone_AndBroadcasts_WhileAClientMirrors()
        {
            var host = World.Start();
            // After about a second, the host publishes its version and sends the full state to the
            // newly joined peer.
            string output = host.Run("join host 0.2.1", "wait 1.1");
            Assert.Contains("actor 1 sets TowTuner.Version = 0.2.1", output);
            Assert.Contains("event 202 to actors 2: modder.towtuner/2; 1; 1001; 45; True; 0;", output);
            output = host.Run("event 2 202 modder.towtuner/2;0;1001;3;0");
            Assert.Contains("event 202 to actors 2: modder.towtuner/2; 2; Haak opgepakt.", output);
            Assert.DoesNotContain("[Debug", output);
            // The broadcast state now ends with the hook holder's actor number, 2.
            Assert.Matches("modder.towtuner/2; 1; 1001; 45; True; 0; .*; 2\r?\n", output);
            Assert.Equal(2, host.Tow.HookActor);

            host = World.Start();
            output = host.Run("join client 0.2.1", "sit", "scroll -1");
            // The client only sends a request, so its own limit stays at 45 until state arrives.
            Assert.Contains("event 202 to MasterClient: modder.towtuner/2; 0; 1001; 2; 40", output);
            Assert.Equal(45, host.Tow.SpeedLimit);
            output = host.Run(State, "event 1 202 modder.towtuner/2;2;Maximumsnelheid: 40 km/h.");
            // A reply of kind 2 is logged as debug text on the client.
            Assert.Contains("[Debug  : Tow Tuner] Maximumsnelheid: 40 km/h.", output);
            Assert.Equal(40, host.Tow.SpeedLimit);
            Assert.False(host.Tow.BoostEnabled);
            Assert.Same(host.Cart, host.Tow.AttachedCart);
            Assert.False(host.Tow.HasJoint);
        }

        [Fact]
        public void APeerWithoutThePlugIn_BlocksRequests_HidesTheDashboard_AndGetsNoState()
        {
            var host = World.Start();
            // The peer joins without a version, so the request is refused and no state is sent.
            string output = host.Run("join host", "sit", "scroll -1", "wait 1.1");
            Assert.Contains("Iedereen in de lobby heeft Tow Tuner 0.2.1 nodig.", output);
            Assert.Contains("dashboard hidden", output);
            Assert.DoesNotContain("event 202", output);
            Assert.Equal(45, host.Tow.SpeedLimit);
        }

        [Fact]
        public void EventsNotFromTheMaster_OfAnotherCodeOrProtocol_OrMalformed_AreIgnored()
        {
            var host = World.Start();
            // These events are rejected in turn: wrong sender, code or protocol; a limit of 50;
            // 9.5 in place of 1.5; a two-part vector; a truncated payload.
            host.Run("join client 0.2.1", State.Replace("event 1", "event 2"), State.Replace(" 202 ", " 201 "), State.Replace("towtuner/2", "towtuner/1"),
                State.Replace(";40;", ";50;"), State.Replace(";1.5;", ";9.5;"), State.Replace(";0,0,0;", ";0,0;"), "event 1 202 modder.towtuner/2;1;1001");
            Assert.Equal(45, host.Tow.SpeedLimit);
            host = World.Start();
            // An unknown action, 9, and a request missing its last field both go unanswered.
            string output = host.Run("join host 0.2.1", "wait 1.1", "event 2 202 modder.towtuner/2;0;1001;9;0", "event 2 202 modder.towtuner/2;0;1001;3");
            Assert.DoesNotMatch("to actors 2: modder.towtuner/2; 2;", output);
            Assert.Equal(0, host.Tow.HookActor);
        }

        [Fact]
        public void ARepeatOfTheSameRequestWithin008Seconds_IsDropped()
        {
            var host = World.Start();
            const string Request = "event 2 202 modder.towtuner/2;0;1001;2;30";
            string output = host.Run("join host 0.2.1", Request, Request);
            // The identical second request falls within 0.08 s and is dropped, so only one reply
            // appears.
            Assert.Single(Regex.Matches(output, "Niet bereikbaar of niet de bestuurder."));
            // After 0.1 s the same request is answered again.
            Assert.Contains("Niet bereikbaar", host.Run("wait 0.1", Request));
            Assert.Equal(45, host.Tow.SpeedLimit);
        }
    }
}
