using System;
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricExplosionFX.Rendering
{
    // A blast shakes the camera once its pressure wave arrives: each jolt waits until the wave, travelling
    // at the speed set by the medium, has covered the distance to the camera, then fades over its own
    // duration. The summed rotation is applied to each shaken camera's view matrix before culling and
    // reset after that camera has rendered.
    internal sealed class CameraShake : IDisposable
    {
        private struct Jolt
        {
            public double At, Amplitude, Duration, Born, Score, Air, Dome, Speed;
            public bool Nuclear, Started;
            public Vector3 Local;
            public Transform Frame;
            public float Phase;
        }

        private readonly List<Jolt> jolts = new List<Jolt>();
        private readonly List<Camera> shaken = new List<Camera>();
        private Quaternion current = Quaternion.identity;
        private int frame = -1;
        private bool active;

        internal bool Enabled;
        internal int Count { get; private set; }

        internal CameraShake()
        {
            Camera.onPreCull += Before;
            Camera.onPostRender += After;
        }

        internal void Add(Vector3 at, double score, double air, double dome, bool nuclear = false)
        {
            if (!Enabled || Core.Shake.Amplitude(score, 0, air, dome, nuclear) <= 0) return;
            Transform f = FlightGlobals.currentMainBody != null ? FlightGlobals.currentMainBody.transform : null;
            // At most 12 jolts are kept; the oldest is discarded first.
            if (jolts.Count >= 12) jolts.RemoveAt(0);
            // Phase comes from the blast position, wrapped below 6.28 and negative for negative
            // coordinates; (10, 0, 20) gives 3.7 + 2.2 = 5.9.
            jolts.Add(new Jolt
            {
                Born = Time.time,
                Score = score,
                Air = air,
                Dome = dome,
                Nuclear = nuclear,
                Speed = Core.Shake.Speed(air),
                Duration = Core.Shake.Duration(score, nuclear, dome),
                Local = f != null ? f.InverseTransformPoint(at) : at,
                Frame = f,
                Phase = (float)(at.x * 0.37 + at.z * 0.11) % 6.28f,
            });
            // Counts every jolt ever added and is never decremented.
            Count++;
        }

        // A jolt starts when the wave front reaches the main camera; its amplitude is fixed by the distance
        // at that moment. Jolts whose wave has weakened to nothing before arriving are dropped.
        private Quaternion Compute()
        {
            float x = 0, y = 0, z = 0;
            double now = Time.time;
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            // Iterating backwards lets RemoveAt(i) run without skipping the next jolt.
            for (int i = jolts.Count - 1; i >= 0; i--)
            {
                Jolt j = jolts[i];
                if (!j.Started)
                {
                    if (cam == null) continue;
                    // The blast point is kept in the main body's local frame, so its world
                    // position follows that body's transform as it moves.
                    Vector3 loc = j.Frame != null ? j.Frame.TransformPoint(j.Local) : j.Local;
                    double d = Vector3.Distance(cam.transform.position, loc);
                    // The wave front's radius is the elapsed time times the wave speed; the jolt
                    // waits until that radius reaches the camera.
                    if ((now - j.Born) * j.Speed < d)
                    {
                        // Dropped while still travelling once the amplitude at the front's current
                        // radius is zero or less.
                        if (Core.Shake.Amplitude(j.Score, (now - j.Born) * j.Speed, j.Air, j.Dome, j.Nuclear) <= 0) jolts.RemoveAt(i);
                        continue;
                    }
                    j.Started = true;
                    j.At = now;
                    j.Amplitude = Core.Shake.Amplitude(j.Score, d, j.Air, j.Dome, j.Nuclear);
                    if (j.Amplitude <= 0) { jolts.RemoveAt(i); continue; }
                    // Jolt is a struct, so the updated copy must be written back or Started, At
                    // and Amplitude are lost and the jolt restarts next frame.
                    jolts[i] = j;
                }
                double age = now - j.At;
                if (age > j.Duration) { jolts.RemoveAt(i); continue; }
                float a = (float)(j.Amplitude * Core.Shake.Envelope(age, j.Duration));
                if (a <= 0) continue;
                float t = (float)age, ph = j.Phase;
                // Euler angles are in degrees; the 0.6 and 0.4 weights cap each pitch and yaw term
                // at a, and roll at 0.3a.
                x += a * (0.6f * Mathf.Sin(t * 71.3f + ph) + 0.4f * Mathf.Sin(t * 113.7f + 2.1f * ph));
                y += a * (0.6f * Mathf.Sin(t * 83.9f + 1.3f * ph) + 0.4f * Mathf.Sin(t * 131.1f + 0.7f * ph));
                z += a * 0.3f * Mathf.Sin(t * 97.1f + 3.1f * ph);
            }
            return Quaternion.Euler(x, y, z);
        }

        // Flight cameras shake, and of all other cameras only the scaled-space and galaxy backdrops;
        // orthographic cameras and cameras rendering into a texture never do.
        private bool Shakes(Camera c)
        {
            if (c == null || c.orthographic || c.targetTexture != null) return false;
            if (CameraRig.IsFlight(c)) return true;
            int id = c.GetInstanceID();
            bool v;
            if (!backdrop.TryGetValue(id, out v))
            {
                string n = c.name;
                v = n == "Camera ScaledSpace" || n == "GalaxyCamera";
                backdrop[id] = v;
            }
            return v;
        }

        private readonly Dictionary<int, bool> backdrop = new Dictionary<int, bool>();

        private void Before(Camera c)
        {
            if (!Enabled || jolts.Count == 0 || Time.timeScale <= 0 || !Shakes(c)) return;
            // Computed once per frame, so every shaken camera gets the same rotation.
            if (Time.frameCount != frame)
            {
                frame = Time.frameCount;
                current = jolts.Count > 0 ? Compute() : Quaternion.identity;
                active = Quaternion.Angle(current, Quaternion.identity) > 0.001f;
            }
            if (!active) return;
            c.worldToCameraMatrix = Matrix4x4.Rotate(current) * c.worldToCameraMatrix;
            shaken.Add(c);
        }

        private void After(Camera c)
        {
            // Only cameras shaken in Before are reset.
            int i = shaken.IndexOf(c);
            if (i < 0) return;
            shaken.RemoveAt(i);
            c.ResetWorldToCameraMatrix();
        }

        internal void Clear() { jolts.Clear(); }

        public void Dispose()
        {
            Camera.onPreCull -= Before;
            Camera.onPostRender -= After;
            for (int i = 0; i < shaken.Count; i++)
                if (shaken[i] != null) shaken[i].ResetWorldToCameraMatrix();
            shaken.Clear();
            jolts.Clear();
        }
    }
}
