/*
 * Draws short branched lightning bolts from a pool of eight strokes, each a core line plus a wider
 * halo line. Both lines share one material whose texture holds the cross profile. Strike claims a
 * free stroke, builds a jagged channel with one branch in the root's local space, and gives the
 * stroke a random life. Tick must then run each frame to age, fade and flicker every live stroke
 * and to free it when its life ends. Flash reads the same fade curve to report the brightest live
 * stroke as a light, and Shift moves the root so live bolts follow a moved origin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricExplosionFX.Rendering
{
    // Branched lightning: a short-lived, pooled set of stroked lines with a
    // flicker so the bolt strobes. Each stroke has a bright core line and a
    // wider, fainter glow line drawn with a soft cross profile.
    internal sealed class Lightning : System.IDisposable
    {
        private sealed class Stroke
        {
            public LineRenderer Line;
            public LineRenderer Halo;
            public float Age;
            public float Life;
            public bool Active;
            public Color Tint;
            public float Width;
        }

        private readonly GameObject root;
        private readonly Material material;
        private readonly Texture2D profile;
        /// <summary>
        /// The pool has a fixed size of eight, so a strike that arrives while all eight are live is
        /// dropped rather than growing the pool.
        /// </summary>
        private readonly Stroke[] strokes = new Stroke[8];
        private readonly List<Vector3> points = new List<Vector3>();
        private VisualRandom random = new VisualRandom(45079u);
        /// <summary>
        /// Counts accepted strikes only; neither Tick nor Clear ever lowers it.
        /// </summary>
        internal int Count { get; private set; }

        internal Lightning(Material glow)
        {
            root = new GameObject("VolumetricExplosionFX lightning");
            root.layer = EffectLayer.Value;
            // A Gaussian falloff across the line's width.
            profile = new Texture2D(4, 32, TextureFormat.RGBA32, false);
            profile.wrapMode = TextureWrapMode.Clamp;
            profile.name = "VEFX lightning profile";
            for (int row = 0; row < 32; row++)
            {
                float across = (row + 0.5f) / 32f - 0.5f;
                // Alpha is exp(-x²/0.018), about 0.99 on the two middle rows and about 2e-6 on the
                // edge rows, so each line fades to nothing at its sides.
                float cross = Mathf.Exp(-across * across / 0.018f);
                for (int col = 0; col < 4; col++) profile.SetPixel(col, row, new Color(1f, 1f, 1f, cross));
            }
            profile.Apply(false, true);
            // This is a copy of the glow material, so assigning the profile does not alter the
            // material passed in. It must exist before Line runs, because each line takes it as
            // its shared material.
            material = new Material(glow);
            material.mainTexture = profile;
            for (int index = 0; index < strokes.Length; index++)
            {
                strokes[index] = new Stroke { Line = Line("stroke " + index), Halo = Line("glow " + index) };
            }
        }

        private LineRenderer Line(string name)
        {
            GameObject child = new GameObject(name) { layer = EffectLayer.Value };
            child.transform.SetParent(root.transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = false;
            line.enabled = false;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.numCapVertices = 2;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            return line;
        }

        /// <summary>
        /// Takes a and b in world space. Width sets the core width, which also scales the halo and
        /// the Flash range. The points are built once here and never moved.
        /// </summary>
        internal void Strike(Vector3 a, Vector3 b, float width)
        {
            Stroke stroke = null;
            for (int index = 0; index < strokes.Length && stroke == null; index++)
                if (!strokes[index].Active) stroke = strokes[index];
            // All strokes are live: the strike is dropped and Count is left unchanged.
            if (stroke == null) return;
            Count++;

            points.Clear();
            Vector3 localA = root.transform.InverseTransformPoint(a);
            Vector3 localB = root.transform.InverseTransformPoint(b);
            float span = Vector3.Distance(localA, localB);
            // Gives the segment count; with a Next() of 0.5 this is 10 + 3 = 13.
            int major = 10 + (int)(random.Next() * 6);
            for (int step = 0; step <= major; step++)
            {
                float t = step / (float)major;
                // The two endpoints stay pinned to a and b. Interior points are pushed along a
                // random direction, scaled by 9% of the span times (0.4 + Next()).
                float sway = step == 0 || step == major ? 0f : span * 0.09f * (0.4f + random.Next());
                points.Add(Vector3.Lerp(localA, localB, t) + random.Direction() * sway);
            }

            // A shorter branch off a point on the main channel. The line first
            // retraces the channel back towards the fork, so one line carries both.
            int from = major / 3 + (int)(random.Next() * (major / 3));
            Vector3 path = (localB - localA).normalized;
            Vector3 limb = path + random.Direction() * 0.9f;
            Vector3 at = points[from];
            // Retraces the main points from the end back to just after the fork, so the branch can
            // start at points[from] on the same line. With major 12 and from 6, this adds 6 points
            // to the 13.
            for (int copy = points.Count - 1; copy > from; copy--) points.Add(points[copy]);
            // Adds four branch steps, each 8% of the span along the limb plus 3% jitter. The
            // example above ends with 13 + 6 + 4 = 23 points.
            for (int step = 1; step <= 4; step++)
            {
                at += limb.normalized * (span * 0.08f) + random.Direction() * (span * 0.03f);
                points.Add(at);
            }
            Vector3[] set = points.ToArray();
            stroke.Line.positionCount = set.Length;
            stroke.Line.SetPositions(set);
            stroke.Halo.positionCount = set.Length;
            stroke.Halo.SetPositions(set);
            stroke.Width = width;
            stroke.Age = 0f;
            stroke.Life = 0.12f + 0.10f * random.Next();
            stroke.Active = true;
            stroke.Line.enabled = true;
            stroke.Halo.enabled = true;

            stroke.Tint = new Color(0.75f, 0.82f, 1f, 1f);
        }

        internal void Tick(float dt)
        {
            for (int index = 0; index < strokes.Length; index++)
            {
                Stroke stroke = strokes[index];
                if (!stroke.Active) continue;
                stroke.Age += dt;
                if (stroke.Age >= stroke.Life)
                {
                    stroke.Active = false;
                    stroke.Line.enabled = false;
                    stroke.Halo.enabled = false;
                    continue;
                }
                float life = stroke.Age / stroke.Life;
                // A fading flicker over the stroke's life.
                float onOff = 0.55f + 0.45f * Mathf.Cos(life * Mathf.PI * 5f);
                // Multiplies a linear fade by the flicker. onOff is 1 at life 0, 0.4 and 0.8 and
                // falls to 0.1 at 0.2, 0.6 and 1.0, so at life 0.4 brightness is 0.6.
                float brightness = (1f - life) * onOff;
                Color core = new Color(stroke.Tint.r, stroke.Tint.g, stroke.Tint.b, brightness);
                stroke.Line.startColor = core;
                stroke.Line.endColor = core;
                // The core's start width pulses between 73% and 100% of Width, and its end is held
                // at half.
                stroke.Line.startWidth = stroke.Width * (0.7f + 0.3f * onOff);
                stroke.Line.endWidth = stroke.Width * 0.5f;
                Color glow = new Color(stroke.Tint.r * 0.8f, stroke.Tint.g * 0.85f, stroke.Tint.b, brightness * 0.22f);
                stroke.Halo.startColor = glow;
                stroke.Halo.endColor = glow;
                stroke.Halo.startWidth = stroke.Width * 9f;
                stroke.Halo.endWidth = stroke.Width * 6f;
            }
        }

        internal bool Flash(out Vector3 at, out float strength, out float range)
        {
            at = Vector3.zero;
            strength = 0f;
            range = 0f;
            for (int index = 0; index < strokes.Length; index++)
            {
                Stroke stroke = strokes[index];
                if (!stroke.Active) continue;
                float life = stroke.Age / stroke.Life;
                // Must match the brightness formula in Tick, so the light and the drawn bolt
                // flicker together; it uses the Age set by the last Tick.
                float glow = (1f - life) * (0.55f + 0.45f * Mathf.Cos(life * Mathf.PI * 5f));
                if (glow <= strength) continue;
                strength = glow;
                // Places the light at the point a third of the way into the position array, which
                // always falls on the main channel. With 23 points this is index 7, turned back
                // into world space.
                at = root.transform.TransformPoint(stroke.Line.GetPosition(stroke.Line.positionCount / 3));
                range = stroke.Width * 28f;
            }
            return strength > 0f;
        }

        /// <summary>
        /// Moving the root opposite to offset carries every live bolt with it, because their points
        /// are stored in local space.
        /// </summary>
        internal void Shift(Vector3 offset) { if (root != null) root.transform.position -= offset; }

        internal void Clear()
        {
            for (int index = 0; index < strokes.Length; index++)
            {
                strokes[index].Active = false;
                strokes[index].Line.enabled = false;
                strokes[index].Halo.enabled = false;
            }
        }

        public void Dispose()
        {
            if (root != null) Object.Destroy(root);
            if (material != null) Object.Destroy(material);
            if (profile != null) Object.Destroy(profile);
        }
    }
}
