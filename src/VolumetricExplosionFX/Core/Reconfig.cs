using System;

namespace VolumetricExplosionFX.Core
{
    /// <summary>
    /// The look's timing and density knobs, owned in one place. Read through
    /// <see cref="Current"/>, falling back to <see cref="Defaults"/> when it is not set.
    /// </summary>
    public static class Reconfig
    {
        /// <summary>The live settings.</summary>
        public static FxSettings Current;

        /// <summary>
        /// Current is read on every call, so replacing it takes effect at the next call; null falls
        /// back to Defaults.
        /// </summary>
        static FxSettings S => Current ?? Defaults;
        static readonly FxSettings Defaults = new FxSettings();

        /// <summary>
        /// Speed multiplier on the fireball simulation. A nuclear frame keeps unit speed
        /// whatever the dial says.
        /// </summary>
        public static double Speed(FxPlan plan) =>
            plan != null && plan.Warhead == WarheadKind.Nuke ? 1 : S.ExplosionSpeed;

        /// <summary>Glow phase duration, seconds: for a nuclear warhead it scales with the yield
        /// against 20 kt, otherwise with the fireball's radius against 12; antimatter halves it.</summary>
        public static double GlowSeconds(FxPlan plan)
        {
            double exotic = plan != null && plan.Exotic == ExoticKind.Antimatter ? 0.5 : 1;
            // 20 kt gives a factor of 1, and 1000 kt gives about 4.8, just under the cap of 5.
            // Yield is floored at 0.001 Mt.
            if (plan != null && plan.Warhead == WarheadKind.Nuke)
                return exotic * S.NukeGlowSeconds * Numbers.Clamp(
                    Math.Pow(Math.Max(plan.WarheadTnt / 1e6, 0.001) / 20, 0.4), 0.4, 5);
            // A null plan uses radius 12, which gives a factor of 1 and so the plain setting.
            double r = plan != null ? VolumeEvolution.FireballRadius(plan) : 12;
            return exotic * S.GlowSeconds * Numbers.Clamp(Math.Pow(Math.Max(r, 0.1) / 12, 0.6), 0.15, 3);
        }

        /// <summary>The look's overall brightness dial, applied on the GPU.</summary>
        public static double Brightness => S.Brightness;
        /// <summary>Whether the smoke casts shadows.</summary>
        public static bool SmokeShadows => S.SmokeShadows;

        /// <summary>The smoke's half-life, with its own setting for nuclear warheads.</summary>
        public static double SmokeHalfLife(FxPlan plan)
        {
            if (plan == null || plan.Warhead != WarheadKind.Nuke)
                return S.SmokeHalfLife;
            return S.NukeSmokeHalfLife;
        }

        /// <summary>Cap on the smoke's opacity.</summary>
        public static double SmokeOpacity => S.SmokeOpacity;
        /// <summary>The strength of the shader's lit-edge term.</summary>
        public static double EdgeGlow => S.EdgeGlow;

        /// <summary>How much of the glow is left, fading out over the last 60% of its duration.</summary>
        public static double GlowLeft(FxPlan plan, double realAge)
        {
            // The result is 1 until 40% of the glow and 0 at its end. The 0.1 s floor keeps the
            // step from collapsing.
            double total = Math.Max(GlowSeconds(plan), 0.1);
            return 1 - Smooth(0.4 * total, total, realAge);
        }

        /// <summary>How much of the smoke is left: it halves every half-life once the glow is
        /// spent.</summary>
        public static double SmokeLeft(FxPlan plan, double realAge)
        {
            // For example, a 2 s glow, a 4 s half-life and an age of 10 s leave 0.25. The
            // half-life is floored at 0.25 s.
            double cloudAge = Math.Max(0, realAge - GlowSeconds(plan));
            return Math.Pow(2, -cloudAge / Math.Max(SmokeHalfLife(plan), 0.25));
        }

        /// <summary>
        /// The simulation's age cap in real seconds; none for a nuclear warhead.
        /// </summary>
        public static double MaxSeconds(FxPlan plan) =>
            plan != null && plan.Warhead == WarheadKind.Nuke
                ? double.MaxValue : S.SmokeMaxSeconds;

        static double Smooth(double a, double b, double x)
        {
            double t = Numbers.Clamp((x - a) / (b - a), 0, 1);
            return t * t * (3 - 2 * t);
        }
    }
}
