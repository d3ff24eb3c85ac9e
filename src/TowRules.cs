using System;

namespace RepoTowTuner
{
    /// <summary>Pure rules shared by the tow component. Speeds are metres per second
    /// internally; displayed numbers are m/s * 7.2. The limit moves in 5-unit steps
    /// between 5 and 45, shown as nine bars.</summary>
    public static class TowRules
    {
        /// <summary>
        /// Limits run 5 to 45 in steps of 5, so MaxSpeed / Step gives nine gauge segments; changing
        /// any of these changes the bar count.
        /// </summary>
        public const int MinSpeed = 5, MaxSpeed = 45, Step = 5;
        /// <summary>
        /// Converts m/s to displayed units: 2.5 m/s shows as 18, and a limit of 45 means 6.25 m/s.
        /// </summary>
        public const float HudSpeedFactor = 7.2f;
        public const float Reach = 3f;
        public const float CouplingReach = 2.8f;
        public const float AttachRadius = 0.36f;
        public const float AttachRetainRadius = 0.55f, AttachHostRadius = 0.65f;
        public const float TargetGrace = 0.4f;
        public static int ClampSpeed(int speed) => Math.Max(MinSpeed, Math.Min(MaxSpeed, speed));
        /// <summary>
        /// NaN, infinite or zero input only re-clamps; any other input moves exactly one step
        /// whatever its size, so 30 with input 0.01 becomes 35.
        /// </summary>
        public static int Scroll(int speed, float input) => float.IsNaN(input) || float.IsInfinity(input) || input == 0
            ? ClampSpeed(speed) : ClampSpeed(speed + (input > 0 ? Step : -Step));
        public static bool ValidLimit(int speed) => speed >= MinSpeed && speed <= MaxSpeed;
        /// <summary>
        /// Rounds up after clamping: a limit of 5 lights 1 bar, 45 lights 9, and out-of-range
        /// values light 1 or 9.
        /// </summary>
        public static int LitSegments(int speed) =>
            (ClampSpeed(speed) + Step - 1) / Step;
        /// <summary>
        /// NaN and negative distances are rejected, so a failed measurement never passes as close
        /// enough.
        /// </summary>
        public static bool ValidDistance(float distance, float maximum) =>
            !float.IsNaN(distance) && distance >= 0f && distance <= maximum;

        /// <summary>Applies braking deceleration over dt, never going below the
        /// clamped limit's speed.</summary>
        public static float BrakeSpeed(float speed, int limit, float dt) =>
            Math.Max(ClampSpeed(limit) / HudSpeedFactor, speed - 6f * Math.Max(0f, dt));

        /// <summary>Brings horizontal velocity onto the displayed limit's speed along
        /// its own direction, where the pending values are the signed change the
        /// velocity is about to receive.</summary>
        public static (float x, float z) GovernorCorrection(
            float vx, float vz, float pendingX, float pendingZ, int limit, float dt)
        {
            // The brake target is taken from the current speed, before the pending change is
            // added.
            float target = BrakeSpeed((float)Math.Sqrt(vx * vx + vz * vz), limit, dt);
            float x = vx + pendingX, z = vz + pendingZ;
            float intended = (float)Math.Sqrt(x * x + z * z);
            // Returns no correction when the intended speed is already within target or is not
            // finite.
            if (float.IsNaN(intended) || float.IsInfinity(intended) || intended <= target)
                return (0f, 0f);
            // Scales the intended vector back to the target length along its own direction; with
            // intended 10 and target 6, scale is -0.4, giving a correction of (-4, -1.6) for
            // (10-wide x, 4 z) components.
            float scale = target / intended - 1f;
            return (x * scale, z * scale);
        }

        /// <summary>
        /// Only a parked, unoccupied vehicle counts, with speed at most 1.5 m/s and the player
        /// within Reach.
        /// </summary>
        public static bool MayUseParkedSwitch(bool occupied, bool seatedElsewhere, float speed, float distance) =>
            !occupied && !seatedElsewhere && ValidDistance(speed, 1.5f) && ValidDistance(distance, Reach);

        /// <summary>Whether a contender may perform the given operation, from the
        /// authority values read at the instant of the request.</summary>
        public static bool MayChange(bool driver, bool nearby, int operation, bool parkedSwitch = false)
        {
            // Operations 0 and 3–5 need only proximity, 1 needs the driver or the parked-switch
            // case, 2 needs the driver, and unknown operations are refused.
            switch (operation)
            {
                case 0:
                case 3:
                case 4:
                case 5: return nearby;
                case 1: return driver || parkedSwitch;
                case 2: return driver;
                default: return false;
            }
        }
    }
}
