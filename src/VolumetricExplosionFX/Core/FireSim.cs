/*
 * Holds the recorded fireball runs as Variant records, each with a per-frame table of six bounds
 * values, and maps a detonation's warhead and a pick value to a run number. Run numbers 0 to 3
 * address GroundRuns, 0 to 1 address AirRuns, and 4 to 6 address NukeRuns. Usable swaps a run that
 * isn't marked loaded by GroundLoaded, AirLoaded or NukeHave for run 0 or for a loaded nuke run,
 * so callers go through Run rather than indexing the arrays. TimeOf and Frame convert between time
 * and frame along a power curve, and Box interpolates the bounds between frames for Top.
 */
using System;

namespace VolumetricExplosionFX.Core
{
    // Recorded fireball runs, ground and air, with their per-frame bounds tables
    // (in FireSimTable.cs), and the choice between them.
    public static class FireSim
    {
        /// <summary>
        /// Nuke run numbers sit after the ground range; subtracting NukeRun gives the index into
        /// NukeRuns and NukeHave.
        /// </summary>
        public const int NukeRun = 4;
        public const int NukeRun2 = 5;
        public const int NukeAirRun = 6;

        /// <summary>
        /// Bounds holds six values per frame, so it needs at least Frames*6 entries for Box and
        /// Whole to stay in range.
        /// </summary>
        public struct Variant
        {
            /// <summary>
            /// LastWhole is filled in by Whole from the run's own bounds and Height.
            /// </summary>
            public int Frames, LastWhole;
            public float Half, Height, TMax, TimePower, RefRadius, SourceY, MaxXZ, MaxY;
            public float[] Bounds, Radius;
            public bool Ground;
        }

        /// <summary>
        /// Variant is a struct, so the run arrays below hold copies of these values, though the
        /// copies share the same Bounds and Radius arrays.
        /// </summary>
        public static readonly Variant Ground = new Variant {
            Frames = 24, Half = 1.60f, Height = 5.2f, TMax = 8.0f, TimePower = 1.5f,
            RefRadius = 1.1082f, SourceY = 0.35f, MaxXZ = 1.6286f, MaxY = 5.2286f,
            Bounds = FireSimTable.GroundBounds, Radius = FireSimTable.GroundRadius,
            LastWhole = Whole(FireSimTable.GroundBounds, 24, 5.2f), Ground = true };
        public static readonly Variant Ground2 = new Variant {
            Frames = 24, Half = 1.60f, Height = 5.2f, TMax = 8.0f, TimePower = 1.5f,
            RefRadius = 1.3113f, SourceY = 0.35f, MaxXZ = 1.6286f, MaxY = 5.2286f,
            Bounds = FireSimTable.Ground2Bounds, Radius = FireSimTable.Ground2Radius,
            LastWhole = Whole(FireSimTable.Ground2Bounds, 24, 5.2f), Ground = true };
        public static readonly Variant Ground3 = new Variant {
            Frames = 24, Half = 1.60f, Height = 5.2f, TMax = 8.0f, TimePower = 1.5f,
            RefRadius = 0.8788f, SourceY = 0.35f, MaxXZ = 1.6286f, MaxY = 5.2286f,
            Bounds = FireSimTable.Ground3Bounds, Radius = FireSimTable.Ground3Radius,
            LastWhole = Whole(FireSimTable.Ground3Bounds, 24, 5.2f), Ground = true };
        public static readonly Variant Ground4 = new Variant {
            Frames = 24, Half = 1.60f, Height = 5.2f, TMax = 8.0f, TimePower = 1.5f,
            RefRadius = 1.1567f, SourceY = 0.35f, MaxXZ = 1.6286f, MaxY = 5.2286f,
            Bounds = FireSimTable.Ground4Bounds, Radius = FireSimTable.Ground4Radius,
            LastWhole = Whole(FireSimTable.Ground4Bounds, 24, 5.2f), Ground = true };
        // Shorter and slightly lower than the ground ones, anchored above the ground.
        public static readonly Variant Air = new Variant {
            Frames = 24, Half = 1.60f, Height = 4.9714f, TMax = 8.0f, TimePower = 1.5f,
            RefRadius = 1.1723f, SourceY = 1.7f, MaxXZ = 1.6286f, MaxY = 5.0f,
            Bounds = FireSimTable.AirBounds, Radius = FireSimTable.AirRadius,
            LastWhole = Whole(FireSimTable.AirBounds, 24, 4.9714f), Ground = false };
        public static readonly Variant Air2 = new Variant {
            Frames = 24, Half = 1.60f, Height = 4.9714f, TMax = 8.0f, TimePower = 1.5f,
            RefRadius = 0.9519f, SourceY = 1.7f, MaxXZ = 1.6286f, MaxY = 5.0f,
            Bounds = FireSimTable.Air2Bounds, Radius = FireSimTable.Air2Radius,
            LastWhole = Whole(FireSimTable.Air2Bounds, 24, 4.9714f), Ground = false };
        public static readonly Variant Nuke = new Variant {
            Frames = 24, Half = 2.40f, Height = 9.6f, TMax = 4.2f, TimePower = 1.5f,
            RefRadius = 1.8803f, SourceY = 1.15f, MaxXZ = 2.4429f, MaxY = 8.4429f,
            Bounds = FireSimTable.NukeBounds, Radius = FireSimTable.NukeRadius,
            LastWhole = Whole(FireSimTable.NukeBounds, 24, 9.6f), Ground = true };
        public static readonly Variant Nuke2 = new Variant {
            Frames = 24, Half = 2.40f, Height = 9.6f, TMax = 4.2f, TimePower = 1.5f,
            RefRadius = 1.8561f, SourceY = 1.15f, MaxXZ = 2.4429f, MaxY = 8.6143f,
            Bounds = FireSimTable.Nuke2Bounds, Radius = FireSimTable.Nuke2Radius,
            LastWhole = Whole(FireSimTable.Nuke2Bounds, 24, 9.6f), Ground = true };
        public static readonly Variant NukeAir = new Variant {
            Frames = 24, Half = 2.40f, Height = 9.6f, TMax = 4.2f, TimePower = 1.5f,
            RefRadius = 1.8287f, SourceY = 2.6f, MaxXZ = 2.4429f, MaxY = 9.0429f,
            Bounds = FireSimTable.NukeAirBounds, Radius = FireSimTable.NukeAirRadius,
            LastWhole = Whole(FireSimTable.NukeAirBounds, 24, 9.6f), Ground = false };
        /// <summary>
        /// Static fields initialize in textual order, so these arrays and the Base values below
        /// must stay after the Variant fields they read.
        /// </summary>
        public static readonly Variant[] NukeRuns = { Nuke, Nuke2, NukeAir };
        /// <summary>
        /// One flag per nuke run, indexed by run minus NukeRun; all start false, so no nuke run is
        /// usable until a caller sets them.
        /// </summary>
        public static readonly bool[] NukeHave = new bool[3];
        public static bool NukeLoaded
        {
            get => NukeHave[0];
            set => NukeHave[0] = value;
        }
        public static readonly Variant[] GroundRuns = { Ground, Ground2, Ground3, Ground4 };
        public static readonly Variant[] AirRuns = { Air, Air2 };
        /// <summary>
        /// Count of usable runs counting from run 0; Usable rejects any run at or above it, so with
        /// the starting value 1 only run 0 is used.
        /// </summary>
        public static int GroundLoaded = 1;
        public static int AirLoaded = 1;
        public static bool IsNukeRun(int run) => run >= NukeRun && run <= NukeAirRun;
        /// <summary>
        /// Example: surface run 5 with only NukeHave[0] set gives 4; air run 5 with only
        /// NukeHave[2] set gives 6; with no nuke flags set either gives 0; ground run 3 with
        /// GroundLoaded 2 also gives 0.
        /// </summary>
        public static int Usable(bool surface, int run) => IsNukeRun(run)
            ? (NukeHave[run - NukeRun] ? run
                : surface && NukeHave[0] ? NukeRun : !surface && NukeHave[2] ? NukeAirRun : 0)
            : run <= 0 || run >= (surface ? GroundLoaded : AirLoaded) ? 0
            : run;
        public static Variant Run(bool surface, int run)
        {
            int r = Usable(surface, run);
            // The result of Usable indexes these arrays safely while GroundLoaded and AirLoaded
            // don't exceed their array lengths.
            return IsNukeRun(r) ? NukeRuns[r - NukeRun] : surface ? GroundRuns[r] : AirRuns[r];
        }
        // Union over the runs: RefRadius takes the smallest, MaxXZ/MaxY the largest.
        static readonly double BaseRef = Math.Min(Math.Min(Ground.RefRadius, Ground2.RefRadius), Air.RefRadius);
        static readonly double BaseXZ = Math.Max(Math.Max(Ground.MaxXZ, Ground2.MaxXZ), Air.MaxXZ);
        static readonly double BaseY = Math.Max(Math.Max(Ground.MaxY, Ground2.MaxY), Air.MaxY);
        /// <summary>
        /// Takes the smallest reference radius and the widest extents over the base runs and the
        /// two chosen runs, so the result is at least as large as any of them in each extent.
        /// </summary>
        public static void Extents(int groundRun, int airRun, out double refRadius, out double maxXZ, out double maxY)
        {
            Variant g = Run(true, groundRun), a = Run(false, airRun);
            refRadius = Math.Min(BaseRef, Math.Min(g.RefRadius, a.RefRadius));
            maxXZ = Math.Max(BaseXZ, Math.Max(g.MaxXZ, a.MaxXZ));
            maxY = Math.Max(BaseY, Math.Max(g.MaxY, a.MaxY));
        }

        // Which ground run a detonation starts with, from its warhead kind (or, without
        // one, its character) and the caller's pick value.
        public static int ChooseGround(WarheadKind warhead, TankCharacter character, double pick)
        {
            // Non-nuke results are 0 to 3 and may not be loaded yet; Run turns such a choice into
            // 0. Example: a Bomb with pick 0.6 fails the 0.40 test but passes 0.75, giving run 3.
            switch (warhead)
            {
                case WarheadKind.Nuke: return pick < 0.5 ? NukeRun : NukeRun2;
                case WarheadKind.Bomb: return pick < 0.40 ? 1 : pick < 0.75 ? 3 : 2;
                case WarheadKind.Structure: return pick < 0.55 ? 1 : 3;
                case WarheadKind.Thermobaric:
                case WarheadKind.Incendiary: return pick < 0.35 ? 0 : pick < 0.70 ? 3 : 2;
                case WarheadKind.None:
                    switch (character)
                    {
                        case TankCharacter.Fireball: return pick < 0.60 ? 0 : 2;
                        case TankCharacter.Jet: return pick < 0.50 ? 3 : 1;
                        case TankCharacter.Flash: return pick < 0.50 ? 1 : 3;
                        default: return pick < 0.25 ? 0 : pick < 0.55 ? 1 : pick < 0.70 ? 2 : 3;
                    }
                default: return pick < 0.22 ? 0 : pick < 0.52 ? 1 : pick < 0.67 ? 2 : 3;
            }
        }
        public static int ChooseAir(WarheadKind warhead, double pick)
        {
            // Other warheads use the fractional part of pick times 7.31, so the air choice doesn't
            // track the ground thresholds for the same pick; pick 0.2 gives 0.462, not below 0.45,
            // so run 0.
            if (warhead == WarheadKind.Nuke) return NukeAirRun;
            return (pick * 7.31 % 1) < (warhead == WarheadKind.Nuke ? 0.6 : 0.45) ? 1 : 0;
        }

        /// <summary>
        /// Returns the frame before the first whose offset-3 maximum reaches 95% of the height, but
        /// never below 1, or the last frame if none reaches it. Example: height 5.2 gives a
        /// threshold of 4.94, and if frame 10 is first to reach it the result is 9.
        /// </summary>
        static int Whole(float[] bounds, int frames, float height)
        {
            for (int f = 0; f < frames; f++)
                if (bounds[f * 6 + 3] >= 0.95 * height) return Math.Max(f - 1, 1);
            return frames - 1;
        }

        /// <summary>
        /// Reads offset 3 of the interpolated box, the same maximum that Whole compares against the
        /// run's height.
        /// </summary>
        public static double Top(Variant v, double frame)
        {
            double[] box = new double[6];
            Box(v, frame, box);
            return box[3];
        }

        public static double TimeOf(Variant v, double frame)
        {
            // Frame 0 maps to 0 s and the last frame to TMax; for Ground, frame 11.5 of 23 gives 8
            // × 0.5^1.5 ≈ 2.83 s, and frames outside the range clamp.
            return v.TMax * Math.Pow(Numbers.Clamp(frame / Math.Max(v.Frames - 1, 1), 0, 1), v.TimePower);
        }

        public static double Frame(Variant v, double t)
        {
            // Inverse of TimeOf: times at or past TMax give the last frame.
            if (t <= 0) return 0;
            return Math.Pow(Math.Min(t / v.TMax, 1), 1.0 / v.TimePower) * (v.Frames - 1);
        }

        // Interpolated bounds between the two nearest frames, widened midway by the
        // frames' difference; even entries are minima, odd ones maxima.
        public static void Box(Variant v, double frame, double[] box)
        {
            // box must hold at least six entries; the frame is clamped to the recorded range
            // first.
            double f = Numbers.Clamp(frame, 0, v.Frames - 1);
            int lo = Math.Max(0, Math.Min((int)Math.Floor(f), v.Frames - 1));
            // At the last frame lo equals hi, so u is 0 and the box is that frame's bounds.
            int hi = Math.Min(lo + 1, v.Frames - 1);
            double u = f - lo;
            // bulge is 0 on either frame and peaks at 0.5 midway. Example: a minimum going from 1
            // to 2 at u 0.5 gives mid 1.5 and pad 0.5, so 1.0; a maximum with the same values
            // gives 2.0.
            double bulge = 2 * u * (1 - u);
            for (int i = 0; i < 6; i++)
            {
                double a = v.Bounds[lo * 6 + i], b = v.Bounds[hi * 6 + i];
                double mid = a + (b - a) * u;
                double pad = Math.Abs(b - a) * bulge;
                box[i] = (i & 1) == 0 ? mid - pad : mid + pad;
            }
        }
    }
}
