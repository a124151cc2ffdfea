using System;
using UnityEngine;
using VolumetricExplosionFX.Core;

namespace VolumetricExplosionFX.Rendering
{
    /// <summary>
    /// The fire that outlasts the fireball and the smoke that outlasts the fire.
    ///
    /// The smoke persona, tint and mix are decided ONCE at spawn/reset in Begin;
    /// Tick only spends them.
    /// </summary>
    internal sealed class ResidueEmitter
    {
        ResiduePlan plan;
        SplitRandom rnd;
        float flames, smoke, phase, smokeStart;
        Color tint;
        Vector3 drift;
        bool modern;
        internal bool Active { get; private set; }
        /// <summary>Exposed for tests.</summary>
        internal ResiduePlan Plan { get { return plan; } }

        /// <summary>
        /// Flame colours are explicit: yellow-orange, or the ExoticKind.Lithium crimson.
        /// </summary>
        Color Tongue(float r, float a)
        {
            return lithium
                ? new Color(1.0f, 0.42f + 0.3f * r, 0.52f + 0.2f * r, a)
                : new Color(1.0f, 0.62f + 0.25f * r, 0.24f, a);
        }

        Color Sheet(float a)
        {
            // The same pools that flare as tongues lie low as the sheet / flash-pool.
            // White-hot over yellow, pale rose over crimson.
            return lithium ? new Color(1.0f, 0.62f, 0.72f, a) : new Color(1.0f, 1.0f, 1.0f, a);
        }

        /// <summary>
        /// Reconfigured "sheet" look, honoured only where systems are full strength.
        /// </summary>
        internal bool Sheets;
        internal bool Volume;
        bool lithium;

        /// <summary>
        /// Upslope convection: extra upward speed added to the rise of the smoke column.
        /// </summary>
        internal float Updraft;
        float floor;
        Color second;
        float secondShare;
        float creepSpeed, creepDebt;

        /// <summary>A strip of terrain the fuel runs along — streams and wadis keep
        /// what the ground escape dries up, and draw a plume that stands.</summary>
        Vector3 stripDir;
        float stripLength;
        internal int PoolsLit;
        internal readonly Vector4[] Pools = new Vector4[8];

        internal void Begin(ResiduePlan residue, FxPlan fx, uint seed, float groundY, Vector3 wind)
        {
            // Strip length is cleared here, so Strip must be called after Begin to take effect.
            stripLength = 0f;
            this.plan = residue;
            rnd = new SplitRandom(seed ^ 0x5EEDu);
            flames = 0; smoke = 0;
            floor = groundY;
            lithium = fx.Exotic == ExoticKind.Lithium;
            Active = residue.HasFire;

            // The smoke tint is the plan's own precomputation, darkened by soot the damped
            // way (never all the way black — the charred plume near the ground stays hot).
            var soot = Numbers.Clamp(fx.Soot, 0.0, 1.0);
            // The soot factor scales each channel by 1.10 at no soot down to 0.85 at full soot,
            // with a floor of 0.10. A channel of 0.5 becomes 0.55 or 0.425.
            tint = new Color(
                (float)Numbers.Clamp(fx.SmokeR * (1.10 - 0.25 * soot), 0.10, 1.0),
                (float)Numbers.Clamp(fx.SmokeG * (1.10 - 0.25 * soot), 0.10, 1.0),
                (float)Numbers.Clamp(fx.SmokeB * (1.10 - 0.25 * soot), 0.10, 1.0), 1f);

            // Wind is the continuing drift; nothing is added at steady state.
            drift = wind;

            phase = (float)(rnd.Next() * 6.283);
            modern = fx.Look != null && fx.Look.Modern;
            // A forced style is honoured only with the modern look. Otherwise the style is drawn
            // from the seed.
            Style = Forced.HasValue && fx.Look != null && fx.Look.Modern
                ? Forced.Value
                : SmokeStyles.Choose(fx, rnd.Next());
            // The draw order in Begin fixes the smoke character for a given seed: phase, then the
            // style draw, then the mix draw. When a forced style applies, the style draw is
            // skipped, so the mix comes from a different draw for the same seed. Reordering these
            // calls changes every result.
            var mix = Chemistry.SmokeMix(fx, rnd.Next());
            second = new Color((float)mix.X, (float)mix.Y, (float)mix.Z, 1f);
            // This is the per-puff probability of using the second colour rather than the tint.
            secondShare = (float)mix.W * 0.6f;
            double rise, size, drag;
            SmokeStyles.Shape(Style, out rise, out size, out drag);
            riseScale = (float)rise; sizeScale = (float)size; driftScale = (float)drag;

            // The plume must BIRTH tall columns rising near-vertically on calm, so it
            // matures in LOCAL time, exactly like the fireball smoke. Steady-state rise,
            // radius and tint are untouched.
            smokeStart = (float)Residue.SmokeStart(fx);
        }

        /// <summary>Test/debug: pin the rendered smoke persona (the one decision that
        /// decides the whole color/rise/size/drag character of calm).</summary>
        internal static SmokeStyle? Forced { get; set; }
        internal SmokeStyle Style { get; private set; }

        internal void Stop() { Active = false; }

        /// <summary>
        /// Front propagation along the ground. Fire does not appear everywhere at
        /// once: it travels. The flame ARRAY is reachable ground clipped to a slowly
        /// spreading circle whose radius grows at <paramref name="speed"/> once the
        /// flash has ramped up. Three sins are avoided: no lit tree with smoke under
        /// it, no leading edge (the circle clips the array), no burning from frame zero.
        /// </summary>
        internal void Creep(float speed)
        {
            creepSpeed = speed;
            // Clearing the debt means a new speed does not emit a burst of points owed at the old
            // rate. A speed of zero or less disables the creep.
            creepDebt = 0f;
        }

        void CreepTick(float age, float dt, ParticleSystem fire, ParticleSystem tongues)
        {
            float start = (float)(plan.Delay + plan.Ramp);
            // Stop while the plume can still register as coming from this source: a
            // stranded re-ignition far out reads as a second, weaker explosion. At most
            // one minute after the start.
            float end = Mathf.Min((float)plan.SmokeSeconds - 3f, start + 60f);
            // Without a tongues system the creep never runs, even when a fire system exists.
            if (creepSpeed <= 0f || tongues == null || age < start || age > end) return;
            float s = age - start;
            float radius = (float)plan.FireRadius + creepSpeed * s;
            // Fade ramps linearly from 1 to 0 over the last 10 s before end. With end at 50 s, age
            // 45 gives 0.5.
            float fade = 1f - Mathf.Clamp01((age - (end - 10f)) / 10f);
            float h = new Vector2(drift.x, drift.z).magnitude;
            Vector2 hd = h > 1e-3f ? new Vector2(drift.x, drift.z) / h : Vector2.zero;
            // Recruit rate: enough new ignition points per second to keep the seam
            // continuous as it sweeps, so the frame-to-frame offset of the clipped set
            // stays below the inter-flame distance (velocity, not a gate).
            creepDebt += dt * Mathf.Min(6.2831855f * radius * 0.8f, 90f) * fade;
            while (creepDebt >= 1f)
            {
                creepDebt -= 1f;
                float a = (float)(rnd.Next() * 6.2831853);
                // The ARRAY is a fixed set of places with ground that burns better there.
                float w = 0.5f + 0.5f * Mathf.Sin(a * 5f + phase) * Mathf.Sin(a * 3.7f - phase * 1.3f + s * 0.05f);
                // The angular weight depends on phase, which is fixed per Begin, and drifts slowly
                // with s. So the same angles keep burning and roughly a third of the ring stays
                // dark.
                if (w < 0.35f) continue;
                var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // When the plume leans over, the head reaches further DOWNWIND.
                float r1 = radius * (1f + 0.6f * Mathf.Max(0f, Vector2.Dot(d, hd)) * Mathf.Min(h / 3f, 1f))
                    * (0.92f + 0.16f * (float)rnd.Next());
                var pos = new Vector3(d.x * r1, floor, d.y * r1);
                float lift = 1.5f + 1.5f * (float)rnd.Next();
                if (Sheets)
                    // Sheet mode has no POOL anywhere — the creep must not plant a tongue
                    // ON the centre: ground flash only, in the pool's colours.
                    SmokeParticles.Emit(tongues, pos, drift * 0.1f, lift, 1.0f + 0.8f * (float)rnd.Next(), Sheet(0.6f * fade), 0f);
                else
                {
                    // Lit ground FLARES first: a local pop that stands up off the
                    // ground, then the tongues settle.
                    SmokeParticles.Emit(tongues, pos + Vector3.up * lift * 0.3f, Vector3.up * lift * 0.8f + drift * 0.2f, lift * 0.6f,
                        0.6f + 0.4f * (float)rnd.Next(), Tongue((float)rnd.Next(), 0.7f * fade), (float)(rnd.Next() * 360.0));
                }
                // About 55% of creep points also loft a grey puff into the fire system, so the
                // front carries smoke with it.
                if (fire != null && rnd.Next() < 0.55)
                    SmokeParticles.Emit(fire, pos + Vector3.up * lift, Vector3.up *
                        (1.2f + 0.8f * (float)rnd.Next()) + drift * 0.6f,
                        lift * 2.8f, 4f + 3f * (float)rnd.Next(),
                        new Color(0.74f, 0.73f, 0.7f, 0.55f * fade), (float)(rnd.Next() * 360.0));
            }
        }

        /// <summary>Swaps in a re-derived plan without restarting the emitter.</summary>
        internal void Grow(ResiduePlan residue) => plan = residue;

        /// <summary>The burning terrain, exactly as sampled by the effect: a strip
        /// (direction + length in metres) overlaid on the circular footprint.
        /// Fire must follow fuel, not a fixed disc on the frozen crater.</summary>
        internal void Strip(Vector3 direction, float length)
        {
            stripDir = direction;
            stripLength = Mathf.Max(length, 0f);
        }

        Vector3 AlongStrip()
        {
            // A non-contiguous patchwork would blob one column per patch; spawn across
            // the pools so the fuel reads as connected.
            if (PoolsLit > 1)
            {
                // The modulo keeps the index inside the lit pools even if the product reaches
                // PoolsLit. PoolsLit must not exceed the 8 slots of Pools.
                var p = Pools[(int)(rnd.Next() * PoolsLit) % PoolsLit];
                float a = (float)(rnd.Next() * 6.283);
                // Taking the square root of a uniform draw spreads points evenly over the disc's
                // area instead of bunching them at the centre. The 0.8 keeps them inside 80% of
                // the pool radius held in w.
                float q = p.w * Mathf.Sqrt((float)rnd.Next()) * 0.8f;
                return new Vector3(p.x + Mathf.Cos(a) * q, 0, p.z + Mathf.Sin(a) * q);
            }
            // Strips of 0.5 m or less count as none. The offset runs from the origin along
            // stripDir, which is not normalised here.
            if (stripLength <= 0.5f) return Vector3.zero;
            return stripDir * (stripLength * (float)rnd.Next());
        }

        float riseScale = 1f, sizeScale = 1f, driftScale = 1f;

        /// <summary>Emits the residual flames, their tongues, the creeping front and
        /// the smoke column for this frame.</summary>
        internal void Tick(float age, float dt, ParticleSystem fire, ParticleSystem column, ParticleSystem tongues = null)
        {
            if (!Active) return;
            // Past SmokeSeconds the emitter turns itself off, and later Ticks do nothing.
            if (age > plan.SmokeSeconds) { Active = false; return; }

            float level = (float)Residue.FireLevel(plan, age);
            float fr = (float)plan.FireRadius;
            // The fire's diameter is the length scale for flame and puff sizes.
            float diameter = 2f * fr;

            // Flame height runs from 55% of the plan's height at level 0 to 100% at level 1. A
            // level of 0.25 gives 77.5%.
            float thisFlameH = (float)plan.FlameHeight * (0.55f + 0.45f * Mathf.Sqrt(level));
            {
                // "Fireball flickering like flames": the flame stand breathes at the
                // plan's puff rate.
                float pulse = 1f + 0.55f *
                    Mathf.Sin(age * (float)(2.0 * Math.PI) * (float)plan.PuffHz + phase);
                // The pulse stays between 0.45 and 1.55, so the rate never goes negative.
                float dflames = (float)plan.FlameRate * level * pulse
                    * (Sheets && tongues != null ? 0.12f : 1f);
                // The volumetric look has NO particle flames: its sheet is textures.
                flames += Volume ? 0f : dt * dflames;
                while (flames >= 1f)
                {
                    flames -= 1f;
                    double flradius, flangle;
                    float flsize;
                    Vector3 flpos, dispersal;
                    Vector3 flvel;
                    if (Sheets && tongues != null)
                    {
                        // The heart is a SHEET, not a column: low, flattish kernels over
                        // the heat source, slanting gently inward. No column is budded
                        // off them.
                        double ha = rnd.Next() * Math.PI * 2;
                        double hr = Math.Sqrt(rnd.Next()) * fr * 0.75;
                        // Taller at the middle, lower toward the edge.
                        float taper = 1f - 0.4f * (float)((hr * hr) / Math.Max(fr * fr, 1e-3));
                        float hh = thisFlameH * (0.6f + 0.45f * (float)rnd.Next()) * taper;
                        var hpos = new Vector3((float)(Math.Cos(ha) * hr), floor, (float)(Math.Sin(ha) * hr));
                        var hvel = new Vector3(-hpos.x, 0f, -hpos.z) * 0.05f + drift * 0.1f;
                        SmokeParticles.Emit(tongues, hpos, hvel, hh, 1.6f + 1.2f * (float)rnd.Next(), Sheet(0.75f + 0.25f * level), 0f);
                    }
                    else
                    {
                    flangle = rnd.Next() * Math.PI * 2;
                    flradius = Math.Sqrt(rnd.Next()) * fr * 0.85;
                    float flheight = diameter * (0.5f + 0.35f * (float)rnd.Next()) * (0.55f + 0.45f * Mathf.Sqrt(level));
                    flsize = 1.1f + 0.7f * (float)rnd.Next();
                    flpos = new Vector3((float)(Math.Cos(flangle) * flradius),
                        floor + (Sheets && tongues != null ? thisFlameH * (0.2f + 0.25f * (float)rnd.Next()) : flheight * 0.2f), (float)(Math.Sin(flangle) * flradius));
                    // Flames rise near-vertically with only a little lateral jitter. Motion
                    // is carried by a spawn velocity inward toward the heat source, NOT by
                    // a lateral bias that fans the crown into horizontal spokes.
                    dispersal = new Vector3(-flpos.x, 0, -flpos.z) * (0.35f / flsize);
                    float flrise = thisFlameH / (flsize * 0.55f) * (0.7f + 0.5f * (float)rnd.Next()) * pulse * 0.7f;
                    flvel = new Vector3((float)(rnd.Next() - 0.5) * 0.08f * flrise, flrise,
                        (float)(rnd.Next() - 0.5) * 0.08f * flrise) + dispersal + drift * 0.3f;
                    SmokeParticles.Emit(fire, flpos, flvel, flheight, flsize, Tongue((float)rnd.Next(), 0.92f), (float)(rnd.Next() * 360.0));

                    // A flickering tongue or two from superheated ground just outside the base:
                    // they climb off the air above the hot surface, never as a budding column.
                    // Tongue-hued only (never soot) — the lit air just above the ground is hot whatever
                    // the fireball's soot, and a soot-coloured colour here read as an occasional dark
                    // NEGATIVE flicker. Volumetric residue is the 3-D SHEET alone: any billboard
                    // standing in it reads as a star flicking on the surface.
                    int extra = 0;
                    // The loop condition draws a fresh number on every test. The first pass always
                    // runs because extra is 0, and the second runs only if that draw is below 0.6.
                    // So each flame gets one tongue, and a second one 60% of the time.
                    while (tongues != null && !Sheets && extra < (rnd.Next() < 0.6 ? 2 : 1))
                    {
                        extra++;
                        float tLife = 0.5f + 0.45f * (float)rnd.Next();
                        var tp = flpos + new Vector3((float)(rnd.Next() - 0.5), 0f, (float)(rnd.Next() - 0.5)) * flheight * 0.4f;
                        var tv = new Vector3((float)(rnd.Next() - 0.5) * 0.1f * flrise,
                            thisFlameH / tLife * (0.6f + 0.5f * (float)rnd.Next()) * pulse * 0.55f,
                            (float)(rnd.Next() - 0.5) * 0.1f * flrise) + dispersal * 0.5f + drift * 0.2f;
                        SmokeParticles.Emit(tongues, tp + Vector3.up * flheight * 0.1f,
                            tv, diameter * (0.28f + 0.22f * (float)rnd.Next()) * (0.6f + 0.4f * level), tLife,
                            Tongue((float)rnd.Next(), 0.65f + 0.3f * level), (float)(rnd.Next() * 360.0));
                    }
                    }
                }
            }

            // The tongues CREEP: lit ground catches itself after the flash, so the
            // flame array reaches past the footprint instead of the tongues living
            // on point 0,0 (a static pad with smoke drifting off it).
            CreepTick(age, dt, fire, tongues);

            // Combustion decays: the flare burns down but leaves ground that burns longer.
            // Smoke keeps issuing over the whole combustion window whatever the particles
            // are doing.
            float decay = age < plan.FireSeconds ? 1f
                : Mathf.Clamp01(1f - (float)((age - plan.FireSeconds) /
                    Math.Max(plan.SmokeSeconds - plan.FireSeconds, 0.1)));
            // SMOKE follows the fire only once formation has risen on its own clock: a
            // smoothstep over four seconds from the smoke start, so the first plume
            // emits as soon as it is visible and is launched dense enough to read
            // against the sky.
            float rise = Mathf.Clamp01((age - smokeStart) / 4f);
            // This smoothstep eases the rise in and out, so the start of the plume has no visible
            // kink.
            rise = rise * rise * (3f - 2f * rise);

            // The plume SURVIVES the particle flames dying. The contribution is held to
            // 0.35 of the decay — never more than the DYING state alone — and only goes
            // to zero with the window itself, so sky refill does not pop.
            float contribution = Mathf.Max(level, 0.35f * decay) * rise;
            // Grey WISPS on a thinner bank: the modern look keeps emitting densely and
            // lowers each puff's size and alpha instead, so the character is wisps,
            // not a few large rolls.
            float density = modern && contribution > 0.01f
                ? (0.45f + 0.55f * contribution) * rise : contribution;
            // Conserve is the ratio that shrinks and fades each puff so that extra density does
            // not add extra smoke. For example, with contribution 0.2 and rise 1, density is 0.56
            // and conserve is about 0.36. Size is then scaled to about 0.78 and alpha to 0.36.
            float conserve = modern ? contribution / Mathf.Max(density, 0.001f) : 1f;
            // A strip boosts the smoke rate by 1 + length / (4 × fire radius), capped at 4. With
            // radius 5 and a 40 m strip, the factor is 3.
            smoke += dt * (float)plan.SmokeRate * density
                * Mathf.Min(1f + stripLength / Mathf.Max((float)plan.FireRadius * 4f, 1f), 4f)
                * (float)SmokeStyles.Pulse(Style, age, phase);
            while (smoke >= 1f)
            {
                smoke -= 1f;
                double sa = rnd.Next() * Math.PI * 2;
                double sr = Math.Sqrt(rnd.Next()) * fr * 0.5;
                float size = diameter * (0.7f + 0.45f * (float)rnd.Next()) * sizeScale * (modern ? 0.65f + 0.35f * Mathf.Min(conserve, 1f) : 1f);
                var pos = new Vector3((float)(Math.Cos(sa) * sr), floor + thisFlameH * (0.75f + 0.3f * (float)rnd.Next()), (float)(Math.Sin(sa) * sr)) + AlongStrip();
                var vel = Vector3.up * ((float)plan.PlumeSpeed * riseScale * (0.7f + 0.5f * (float)rnd.Next()) + Updraft * (0.75f + 0.5f * (float)rnd.Next()))
                    + drift * driftScale;
                float shade = 0.9f + 0.18f * (float)rnd.Next();
                Color baseColor = rnd.Next() < secondShare ? second : tint;
                var color = new Color(Mathf.Min(1f, baseColor.r * shade), Mathf.Min(1f, baseColor.g * shade),
                    Mathf.Min(1f, baseColor.b * shade), (0.3f + 0.18f * contribution) * Mathf.Min(conserve, 1f));
                // The parcel budding continues over the whole combustion window, keeping
                // plumes generation-mixed while the source still burns.
                SmokeParticles.Emit(column, pos, vel, size, 8f + 5f * (float)rnd.Next(), color, (float)(rnd.Next() * 360.0));
            }
        }
    }
}
