/*
 * Scenario tests drive the example host with scripted commands, then check the printed Dutch
 * messages, the hook holder, the spring joint and the speeds. Towing() builds the shared starting
 * point, an attached cart, by grabbing the hook, aiming at the cart's eye and releasing. Later
 * facts then break that tow or drive with it.
 */
using System.Linq;
using RepoTowTuner;
using TowTunerExample;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class TowingTests
    {
        static Host Towing()
        {
            var host = World.Start();
            Assert.Contains("Kar aangekoppeld.", host.Run("stand", "look hook", "grab", "look eye", "wait 0.2", "release"));
            return host;
        }

        [Fact]
        public void TheHook_DraggedToTheCartsEye_TowsTheCartOnASpringRope()
        {
            var host = World.Start();
            string output = host.Run("stand", "look hook", "grab");
            Assert.Contains("Haak opgepakt.", output);
            Assert.Contains("cart free, moving 0.00 m/s, off", output);
            // While the hook is held, HookActor is -1; once the hook is back on the scooter, it
            // reads 0.
            Assert.Equal(-1, host.Tow.HookActor);
            Assert.Contains("eye lit", host.Run("look eye", "wait 0.2"));
            Vector3 rear = host.Scooter.transform.TransformPoint(host.Tow.RearAnchor), eye = host.Cart.GetComponent<TowCartHitch>().EyePosition;
            Assert.Contains("Kar aangekoppeld. Rij rustig; de kar kan nog steeds tegen dingen botsen.", host.Run("release"));
            Assert.Same(host.Scooter.rb, host.Cart.GetComponent<SpringJoint>().connectedBody);
            // The rope length is fixed at attach time to the straight gap between the scooter's
            // rear anchor and the cart's eye.
            Assert.Equal(Vector3.Distance(rear, eye), host.Tow.RopeLength, 3);
            Assert.Contains("on, eye lit", host.Run("wait 1"));
            LineRenderer cable = host.Scooter.GetComponentsInChildren<LineRenderer>().Single(l => l.name == "Tow Tuner tow cable");
            // The five-point cable sags at its middle point 0.10 below the average height of its
            // two ends.
            Assert.Equal((cable.GetPosition(0).y + cable.GetPosition(4).y) / 2f - 0.10f, cable.GetPosition(2).y, 3);
            host.Run("sit", "drive 2");
            Assert.True(host.Speed() > 5f && host.Cart.GetComponent<Rigidbody>().velocity.magnitude > 5f);
            Assert.Same(host.Cart, host.Tow.AttachedCart);
        }

        [Fact]
        public void TheHook_ReleasedInTheAir_LeftFor25Seconds_OrLeftBehind_GoesBack()
        {
            var host = World.Start();
            Assert.Contains("Haak teruggezet.", host.Run("stand", "look hook", "grab", "look away", "release"));
            Assert.Equal(0, host.Tow.HookActor);
            // After 24 s the hook is still held; two more seconds pass 25 s and it returns.
            host.Run("look hook", "grab", "wait 24");
            Assert.Equal(-1, host.Tow.HookActor);
            host.Run("wait 2");
            Assert.Equal(0, host.Tow.HookActor);
            // Sitting down while holding the hook also sends it back.
            host.Run("release", "look hook", "grab", "sit");
            Assert.Equal(0, host.Tow.HookActor);
        }

        [Fact]
        public void GrabbingTheHookOfATowingScooter_ReleasesTheCart()
        {
            var host = Towing();
            Assert.Contains("Kar losgemaakt.", host.Run("look hook", "grab"));
            Assert.False(host.Tow.HasCart);
            Assert.Null(host.Cart.GetComponent<SpringJoint>());
        }

        [Fact]
        public void TheTowEnds_WhenTheCartIsGrabbed_PulledTooFar_OrBreaksItsJoint_OrTheScooterGoesInactive()
        {
            var host = Towing();
            Transform camera = host.Local.localCamera.transform;
            // Aims the camera at a point 0.4 up on the cart, so the next grab takes the cart
            // itself.
            camera.rotation = Quaternion.LookRotation(host.Cart.transform.TransformPoint(new Vector3(0f, 0.4f, 0f)) - camera.position);
            host.Run("wait 0.2", "grab", "wait 0.1");
            Assert.False(host.Tow.HasCart);
            host = Towing();
            // Moving the cart 5 m back stretches the rope past its limit within one short wait.
            host.Cart.transform.position += Vector3.forward * -5f;
            host.Run("wait 0.1");
            Assert.False(host.Tow.HasCart);
            host = Towing();
            // A 40 m/s backward velocity breaks the joint within 0.06 s.
            host.Cart.GetComponent<Rigidbody>().velocity = Vector3.forward * -40f;
            host.Run("wait 0.06");
            Assert.False(host.Tow.HasCart);
            host = Towing();
            // The tow ends at once on deactivation, with no wait.
            host.Scooter.gameObject.SetActive(false);
            Assert.False(host.Tow.HasCart);
        }

        [Fact]
        public void AnObstacleBetweenHitchAndEye_RefusesTheAttach()
        {
            var host = World.Start();
            GameObject crate = new GameObject("Crate");
            // The crate sits between the hitch and the eye, so the attach is refused.
            crate.transform.position = new Vector3(0f, 0.5f, -1.45f);
            crate.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            Assert.DoesNotContain("Kar aangekoppeld.", host.Run("stand", "look hook", "grab", "look eye", "wait 0.2", "release"));
            Assert.False(host.Tow.HasCart);
        }

        [Fact]
        public void TheHook_CannotBeTakenOrAttachedWhileTheScooterMoves()
        {
            Assert.Contains("Haak niet beschikbaar.", World.Start().Run("push 3", "stand", "look hook", "grab"));
            Assert.Contains("Stop even om de kar aan te koppelen.", World.Start().Run("stand", "look hook", "grab", "push 3", "look eye", "release"));
        }

        [Fact]
        public void ABumpFromTheTowedCart_CapsTheScooterSpeedFor04Seconds()
        {
            var host = Towing();
            host.Run("sit", "push 10", "bump");
            // Right after the bump the speed stays between 6.2 and 46/7.2 despite a push to 10.
            // After 0.5 s the cap is gone and the push gives 9.88.
            Assert.InRange(host.Speed(), 6.2f, 46f / 7.2f);
            host.Run("wait 0.2", "push 10");
            Assert.InRange(host.Speed(), 6.2f, 46f / 7.2f);
            host.Run("wait 0.3", "push 10");
            Assert.Equal(9.88f, host.Speed(), 2);
        }
    }
}
