/*
 * Unit tests for the pure TowRules functions. They feed plain numbers and flags into the limit
 * scroll, the segment count, the governor's braking vector and the permission checks, and compare
 * exact results, so no engine objects are needed.
 */
using RepoTowTuner;
using Xunit;

namespace Tests
{
    public class RulesTests
    {
        [Fact]
        public void Scroll_MovesOneStepWithinRange_AndOnlyReclampsOnBadInput()
        {
            // Any positive delta, however small, moves exactly one step of 5, so 30 becomes 35,
            // and -120 moves down only one step, to 25.
            Assert.Equal(35, TowRules.Scroll(30, 0.01f));
            Assert.Equal(25, TowRules.Scroll(30, -120f));
            Assert.Equal(45, TowRules.Scroll(45, 1f));
            Assert.Equal(5, TowRules.Scroll(5, -1f));
            // NaN cancels the step but an out-of-range start is still clamped, so 60 returns as
            // 45; an infinite delta moves nothing, and 0 is clamped up to 5.
            Assert.Equal(45, TowRules.Scroll(60, float.NaN));
            Assert.Equal(30, TowRules.Scroll(30, float.NegativeInfinity));
            Assert.Equal(5, TowRules.Scroll(0, 0f));
            Assert.True(TowRules.ValidLimit(5) && TowRules.ValidLimit(45) && !TowRules.ValidLimit(4) && !TowRules.ValidLimit(50));
        }

        [Fact]
        public void LitSegments_RoundUpAfterClamping()
        {
            // The count is the clamped limit divided by 5, rounded up: 6 gives 2, -10 clamps to 5
            // and gives 1, and 99 clamps to 45 and gives 9.
            Assert.Equal(1, TowRules.LitSegments(5));
            Assert.Equal(2, TowRules.LitSegments(6));
            Assert.Equal(9, TowRules.LitSegments(45));
            Assert.Equal(1, TowRules.LitSegments(-10));
            Assert.Equal(9, TowRules.LitSegments(99));
        }

        [Fact]
        public void Governor_BrakesAtSixPerSecondDownToTheLimit_AlongTheIntendedDirection()
        {
            Assert.Equal((0f, 0f), TowRules.GovernorCorrection(3f, 0f, 0.1f, 0f, 45, 0.02f));
            // Speed 10 is over the 6.25 that a limit of 45 allows, so the brake is 6 times the
            // 0.02 step, 0.12, against the motion.
            var brake = TowRules.GovernorCorrection(10f, 0f, 0f, 0f, 45, 0.02f);
            Assert.Equal(-0.12f, brake.x, 3);
            // At the limit the pending thrust is taken back.
            Assert.Equal(-0.5f, TowRules.GovernorCorrection(6.25f, 0f, 0.5f, 0f, 45, 0.02f).x, 3);
            // Velocity (6, 8) has length 10, so a brake of 6 over a one-second step splits along
            // it as (-3.6, -4.8).
            var turn = TowRules.GovernorCorrection(6f, 8f, 0f, 0f, 5, 1f);
            Assert.Equal(-3.6f, turn.x, 3);
            Assert.Equal(-4.8f, turn.z, 3);
            Assert.Equal((0f, 0f), TowRules.GovernorCorrection(10f, 0f, float.NaN, 0f, 45, 0.02f));
            // A limit of 0 is treated as 5, so the target speed is 5 / 7.2.
            Assert.Equal(5f / 7.2f, TowRules.BrakeSpeed(0.5f, 0, 0.02f), 4);
        }

        [Fact]
        public void MayChange_ProximityForTheHook_TheDriverForTheLimit_TheDriverOrParkedSwitchForBoost()
        {
            foreach (int operation in new[] { 0, 3, 4, 5 })
                Assert.True(TowRules.MayChange(false, true, operation) && !TowRules.MayChange(true, false, operation));
            // Operation 1 accepts either the first flag or the optional fourth one, while
            // operation 2 accepts only the first.
            Assert.True(TowRules.MayChange(true, false, 1) && TowRules.MayChange(false, false, 1, true) && !TowRules.MayChange(false, true, 1));
            Assert.True(TowRules.MayChange(true, false, 2) && !TowRules.MayChange(false, true, 2, true));
            Assert.False(TowRules.MayChange(true, true, 6, true));
            Assert.False(TowRules.MayChange(true, true, -1, true));
        }

        [Fact]
        public void ParkedSwitch_OnlyForAnEmptySlowScooterWithinReach_AndDistancesRejectNaN()
        {
            Assert.True(TowRules.MayUseParkedSwitch(false, false, 1.5f, 3f));
            Assert.False(TowRules.MayUseParkedSwitch(true, false, 0f, 1f));
            Assert.False(TowRules.MayUseParkedSwitch(false, true, 0f, 1f));
            Assert.False(TowRules.MayUseParkedSwitch(false, false, 1.6f, 1f));
            Assert.False(TowRules.MayUseParkedSwitch(false, false, 0f, 3.1f));
            Assert.False(TowRules.MayUseParkedSwitch(false, false, float.NaN, 1f));
            Assert.False(TowRules.ValidDistance(-0.1f, 2.8f));
            Assert.True(TowRules.ValidDistance(0f, 2.8f));
        }
    }
}
