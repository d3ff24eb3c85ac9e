/*
 * Drives a simulated game world through text commands to check the scooter dashboard. The scroll
 * wheel steps the speed limit, the governor holds a driven scooter to that limit, and the boost
 * switch is toggled from the seat or from outside. Private boost fields on ItemVehicle are read
 * and written through Harmony field refs.
 */
using HarmonyLib;
using RepoTowTuner;
using Xunit;

namespace Tests
{
    public class DashboardTests
    {
        /// <summary>
        /// Field refs can be assigned as well as read, so tests can seed private state before
        /// acting.
        /// </summary>
        static readonly AccessTools.FieldRef<ItemVehicle, float> Hyper = AccessTools.FieldRefAccess<ItemVehicle, float>("hyperSpeedOverTime");
        static readonly AccessTools.FieldRef<ItemVehicle, float> DriftTimer = AccessTools.FieldRefAccess<ItemVehicle, float>("driftBoostActiveTimer");

        [Fact]
        public void Scroll_TheDriverStepsTheLimitFrom5To45_NobodyElse()
        {
            var host = World.Start();
            // From the default of 45, one downward step gives 40, and 40 km/h lights 8 bars.
            string output = host.Run("sit", "scroll -1");
            Assert.Contains("Maximumsnelheid: 40 km/h.", output);
            Assert.Contains("limit 40 km/h, 8 bars lit", output);
            // Seven of these nine steps reach 5, so the last two show the lower clamp.
            for (int i = 0; i < 9; i++) host.Run("wait 0.2", "scroll -1");
            Assert.Equal(5, host.Tow.SpeedLimit);
            host.Run("wait 0.2", "scroll 1");
            Assert.Equal(10, host.Tow.SpeedLimit);
            // Once the driver stands, scrolling no longer changes the limit.
            host.Run("stand", "wait 0.2", "scroll -1");
            Assert.Equal(10, host.Tow.SpeedLimit);
        }

        [Fact]
        public void Scroll_TakesOneStepPer012Seconds_AndNoneWhenSwitchedOff()
        {
            var host = World.Start();
            // The two scrolls come without a wait between them, so only the first step (45 to 40)
            // is taken.
            host.Run("sit", "scroll -1", "scroll -1");
            Assert.Equal(40, host.Tow.SpeedLimit);
            // WheelEnabled is static config, so the finally block restores it for the other tests.
            TowPlugin.WheelEnabled.Value = false;
            try { host.Run("wait 0.2", "scroll -1"); }
            finally { TowPlugin.WheelEnabled.Value = true; }
            Assert.Equal(40, host.Tow.SpeedLimit);
        }

        [Fact]
        public void Governor_BrakesTheDrivenScooterToItsLimit_NotAParkedOne()
        {
            var host = World.Start();
            host.Run("sit", "scroll -1");
            for (int i = 0; i < 4; i++) host.Run("wait 0.2", "scroll -1");
            // Four more steps from 40 set the limit to 20 before the push.
            host.Run("push 10", "wait 0.48");
            Assert.Equal(7f, host.Speed(), 1);
            host.Run("wait 2");
            // The expected speed is the limit divided by 7.2, here 20 / 7.2 ≈ 2.78.
            Assert.Equal(20f / 7.2f, host.Speed(), 2);
            host.Run("stand", "push 10", "wait 2");
            // A parked scooter keeps its pushed speed, so the governor applies only while someone
            // drives.
            Assert.Equal(10f, host.Speed(), 2);
            host = World.Start();
            host.Run("sit", "drive 3");
            // The default limit gives 45 / 7.2 = 6.25.
            Assert.Equal(6.25f, host.Speed(), 2);
        }

        [Fact]
        public void Switch_TheDriverTurnsBoostOff_ClearingAndSuppressingIt_WithoutTheHorn()
        {
            var host = World.Start();
            // A running drift timer lets the test show that switching boost off clears it.
            DriftTimer(host.Scooter) = 1f;
            string output = host.Run("sit", "look button", "fire");
            Assert.Contains("Boost uit.", output);
            Assert.Contains("boost off, lamp amber", output);
            Assert.Contains("Sound: device off", output);
            Assert.DoesNotContain("horn", output);
            Assert.Equal(0f, DriftTimer(host.Scooter));
            // Firing while not aimed at the button still sounds the horn.
            Assert.Contains("Sound: horn", host.Run("look away", "fire"));
            host.Run("drive 2");
            Assert.Equal(0f, Hyper(host.Scooter));
            Assert.Contains("Boost aan.", host.Run("look button", "fire"));
            host.Run("look away", "drive 2");
            Assert.True(Hyper(host.Scooter) > 0f);
        }

        [Fact]
        public void Switch_IgnoresARepeatWithinAQuarterSecond_AndAMovingScooterFromOutside()
        {
            var host = World.Start();
            // The second fire comes within 0.25 s of the first, so only the first toggle counts
            // and boost stays off.
            Assert.Contains("Richt op de boostknop.", host.Run("sit", "look button", "fire", "fire"));
            Assert.False(host.Tow.BoostEnabled);
            host = World.Start();
            Assert.Contains("Boost uit.", host.Run("stand", "look button", "grab", "release"));
            // Same host, so boost is already off, and the moving scooter keeps the toggle from
            // outside from acting.
            string output = host.Run("push 3", "stand", "look button", "grab", "release");
            Assert.DoesNotContain("Boost", output);
            Assert.False(host.Tow.BoostEnabled);
        }
    }
}
