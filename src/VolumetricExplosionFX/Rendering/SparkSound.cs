using System;
using UnityEngine;
using VolumetricExplosionFX.Core;

namespace VolumetricExplosionFX.Rendering
{
    /// <summary>
    /// Spark audio for one effect: a looping 3-D hiss whose volume follows the spark level, and
    /// one-shot pops played as each scheduled jet comes due.  Both clips are synthesised once.
    /// </summary>
    internal sealed class SparkSound
    {
        /// <summary>
        /// At 44100 Hz, 88200 samples are 2 s, 2205 are 50 ms and 11025 are 250 ms.
        /// </summary>
        private const int Rate = 44100;
        /// <summary>
        /// The clips are static, shared by every instance and made only once.
        /// </summary>
        private static AudioClip hiss, pop;
        private readonly AudioSource loop;
        private readonly AudioSource shots;

        /// <summary>
        /// Two sources on one object: one loops the hiss, the other plays pops, so a pop never
        /// interrupts the loop.
        /// </summary>
        internal SparkSound(Transform root)
        {
            Make();
            var go = new GameObject("VFXR spark sound");
            go.transform.SetParent(root, false);
            loop = Source(go);
            loop.clip = hiss;
            loop.loop = true;
            shots = Source(go);
            shots.volume = 1f;
        }

        private static AudioSource Source(GameObject go)
        {
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.dopplerLevel = 0f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = 12f;
            s.maxDistance = 2000f;
            s.volume = 0f;
            s.priority = 96;
            return s;
        }

        private static float ShipVolume
        {
            get
            {
                // If reading the setting throws, full volume is used.
                try { return Mathf.Clamp01(GameSettings.SHIP_VOLUME); }
                catch (Exception) { return 1f; }
            }
        }

        private SparkSpec spec;
        private int jetsHeard;
        private float pitch;
        private int stillFrames;
        private float lastAge = -1f;

        internal void Begin(FxPlan plan, uint seed)
        {
            spec = plan == null ? null : plan.Sparks;
            jetsHeard = 0;
            lastAge = -1f;
            stillFrames = 0;
            // With r.Next() = 0.5 the factor is 1.025, which becomes 0.769 for Lithium.
            var r = new SplitRandom(seed ^ 0x534E44u);
            // Lower pitch for the Lithium flame.
            pitch = (float)((plan != null && plan.Exotic == ExoticKind.Lithium ? 0.75 : 1.0) * (0.9 + 0.25 * r.Next()));
            loop.Stop();
            loop.volume = 0f;
            loop.pitch = pitch;
        }

        internal void Tick(float age)
        {
            if (spec == null || hiss == null)
                return;
            // An age that stops advancing for two frames counts as frozen.
            stillFrames = age > lastAge ? 0 : stillFrames + 1;
            lastAge = age;
            bool still = FlightDriver.Pause || stillFrames >= 2;
            float level = (float)Exotic.SparkLevel(spec, age);
            if (level <= 0.001f || still)
            {
                if (loop.isPlaying)
                    loop.Stop();
            }
            else
            {
                if (!loop.isPlaying)
                {
                    // The loop starts at a random point in its first 90%, so loops started
                    // together do not play in step.
                    loop.time = UnityEngine.Random.Range(0f, hiss.length * 0.9f);
                    loop.Play();
                }
                // Example: level 0.5 gives 0.425 before the ship setting. The volume saturates from
                // level ≈ 1.18.
                loop.volume = Mathf.Clamp01(0.85f * level) * ShipVolume;
            }
            // Jets that come due while frozen are not played.
            int due = Exotic.JetAt(spec, age);
            // At most one pop per tick. jetsHeard jumps past due, so when several jets come due
            // together only one is heard, and none replays.
            if (!still && due >= jetsHeard && pop != null)
            {
                jetsHeard = due + 1;
                shots.pitch = pitch * (0.85f + 0.3f * UnityEngine.Random.value);
                shots.PlayOneShot(pop, 0.9f * ShipVolume);
            }
        }

        internal void Stop()
        {
            spec = null;
            if (loop != null)
                loop.Stop();
        }

        private static void Make()
        {
            if (hiss != null)
                return;
            try
            {
                // Loop: 2 s of highpassed noise under a slow gust gain, with sparse decaying
                // grains; the first 50 ms is crossfaded with the tail so the loop wraps cleanly.
                var rnd = new System.Random(1234);
                int N = 88200, xf = 2205;
                var s = new float[N + xf];
                float prev = 0f, high = 0f, grain = 0f, grainGain = 0f;
                for (int i = 0; i < s.Length; i++)
                {
                    float n = (float)(rnd.NextDouble() * 2 - 1);
                    // This is a leaky one-pole high-pass: the sample-to-sample difference, damped
                    // by 0.92.
                    high = 0.92f * (high + n - prev);
                    prev = n;
                    // The gust gain stays between 0.5 and 1, built from 7 Hz and 2.3 Hz sines.
                    float gust = 0.75f + 0.25f * Mathf.Sin(i * 2 * Mathf.PI * 7f / Rate) * Mathf.Sin(i * 2 * Mathf.PI * 2.3f / Rate);
                    // On average there are 70 grain onsets per second.
                    if (rnd.NextDouble() < 70.0 / Rate)
                    {
                        grainGain = (float)(0.4 + 0.6 * rnd.NextDouble());
                        if (rnd.NextDouble() < 0.12)
                            grainGain *= 2.2f;          // occasional louder grain
                    }
                    grainGain *= 0.9975f;               // decay to silence between grains (~9 ms)
                    grain = grainGain * (float)(rnd.NextDouble() * 2 - 1);
                    s[i] = 0.32f * high * gust + 0.5f * grain;
                }
                var clip = new float[N];
                for (int i = 0; i < N; i++)
                    clip[i] = s[i];
                // clip[0] blends from s[N], which follows s[N-1], so the wrap from the clip's last
                // sample to its first is continuous.
                for (int i = 0; i < xf; i++)
                {
                    float x = (float)i / xf;
                    clip[i] = s[N + i] * (1 - x) + s[i] * x;
                }
                Normalise(clip, 0.8f);
                hiss = AudioClip.Create("VFXR spark hiss", N, 1, Rate, false);
                hiss.SetData(clip, 0);

                // One-shot: 250 ms of lowpassed noise decaying over 60 ms, plus a 4 ms click.
                int M = 11025;
                var p = new float[M];
                float lp = 0f;
                for (int i = 0; i < M; i++)
                {
                    float n = (float)(rnd.NextDouble() * 2 - 1);
                    lp += 0.25f * (n - lp);
                    // The time constants are 2646 samples (60 ms) for the body and 176.4 samples
                    // (4 ms) for the click.
                    p[i] = lp * Mathf.Exp(-i / (Rate * 0.06f)) + 0.30f * n * Mathf.Exp(-i / (Rate * 0.004f));
                }
                Normalise(p, 0.95f);
                pop = AudioClip.Create("VFXR spark pop", M, 1, Rate, false);
                pop.SetData(p, 0);
            }
            catch (Exception e)
            {
                // Both clips end null, and Tick then returns at once.
                Debug.LogWarning("[VFXR] Spark sounds could not be made (" + e.Message + "): sparks are silent");
                hiss = null;
                pop = null;
            }
        }

        private static void Normalise(float[] d, float peak)
        {
            // The 1e-6 floor avoids dividing by zero; a silent buffer stays silent.
            float m = 1e-6f;
            for (int i = 0; i < d.Length; i++)
                m = Mathf.Max(m, Mathf.Abs(d[i]));
            float g = peak / m;
            for (int i = 0; i < d.Length; i++)
                d[i] *= g;
        }
    }
}
