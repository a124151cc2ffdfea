/*
 * Keeps a list of renderers from loaded vessels and from scene-wide line and trail renderers,
 * refreshed a little at a time. Each Update drops cached entries for vessels no longer loaded,
 * rescans at most one vessel, re-enumerates lines every 3 s, and then rebuilds Renderers from
 * these caches. Scan keeps a part's renderers that are not particle renderers, not on the effect
 * layer, and whose shared material has a queue above 2500 or a shader whose name starts with
 * Waterfall. Clear empties the vessel caches, the result and the shader cache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VFXReconfigured;

namespace VolumetricExplosionFX.Rendering
{
    /// <summary>
    /// Collects the plume renderers of loaded vessels: part renderers with a translucent render
    /// queue or a Waterfall shader, plus every line and trail renderer outside the effect layer.
    /// </summary>
    internal sealed class PlumeOverlays
    {
        /// <summary>
        /// Rebuilt on every Update; Renderers returns this same list, so callers see it change in
        /// place.
        /// </summary>
        private readonly List<Renderer> found = new List<Renderer>();
        private readonly List<Renderer> lines = new List<Renderer>();
        /// <summary>
        /// -10 puts the first Update more than 3 s past this, so lines are enumerated at once.
        /// </summary>
        private float linesAt = -10f;
        private readonly Dictionary<Guid, List<Renderer>> byVessel = new Dictionary<Guid, List<Renderer>>();
        /// <summary>
        /// Unscaled time of each vessel's last scan.
        /// </summary>
        private readonly Dictionary<Guid, float> scannedAt = new Dictionary<Guid, float>();
        private readonly List<Renderer> scratch = new List<Renderer>();
        /// <summary>
        /// Ids are collected first and removed after the loop, because byVessel cannot change while
        /// its keys are being enumerated.
        /// </summary>
        private readonly List<Guid> gone = new List<Guid>();
        private const float Rescan = 4f;
        /// <summary>
        /// Round-robin index, taken modulo the current vessel count so it stays in range when
        /// vessels come and go.
        /// </summary>
        private int next;

        // Whether a material's shader belongs to the Waterfall family, cached per material.
        private readonly Dictionary<int, bool> waterfall = new Dictionary<int, bool>();

        private bool Waterfall(Material m)
        {
            int id = m.GetInstanceID();
            bool v;
            if (waterfall.TryGetValue(id, out v))
                return v;
            // Past 4096 entries the whole cache is dropped rather than trimmed, which bounds its
            // size.
            if (waterfall.Count > 4096)
                waterfall.Clear();
            // Case-insensitive prefix match on the shader name.
            v = m.shader.name.StartsWith("Waterfall", StringComparison.OrdinalIgnoreCase);
            waterfall[id] = v;
            return v;
        }

        internal IList<Renderer> Renderers { get { return found; } }

        internal void Update()
        {
            var vessels = FlightGlobals.VesselsLoaded;
            if (vessels == null)
                return;
            // Forget vessels that have gone (staging, docking, unloading).
            gone.Clear();
            foreach (Guid id in byVessel.Keys)
            {
                bool live = false;
                for (int i = 0; i < vessels.Count; i++)
                    if (vessels[i] != null && vessels[i].id == id) { live = true; break; }
                if (!live)
                    gone.Add(id);
            }
            for (int i = 0; i < gone.Count; i++)
            {
                byVessel.Remove(gone[i]);
                scannedAt.Remove(gone[i]);
            }
            // One vessel per frame, each rescanned at most every few seconds.
            if (vessels.Count > 0)
            {
                // Example: with 3 vessels and next at 2, vessel 0 is picked. Each vessel is
                // therefore visited every 3 frames, but it is rescanned only when its last scan is
                // more than Rescan seconds old.
                next = (next + 1) % vessels.Count;
                Vessel v = vessels[next];
                if (v != null)
                {
                    float last;
                    // A vessel that has never been scanned has no entry and is scanned at once.
                    if (!scannedAt.TryGetValue(v.id, out last) || Time.unscaledTime - last > Rescan)
                    {
                        Scan(v);
                        scannedAt[v.id] = Time.unscaledTime;
                    }
                }
            }
            // Line and trail renderers are enumerated scene wide every few seconds.
            if (Time.unscaledTime - linesAt > 3f)
            {
                linesAt = Time.unscaledTime;
                lines.Clear();
                var all = UnityEngine.Object.FindObjectsOfType<LineRenderer>();
                for (int i = 0; i < all.Length; i++)
                    if (all[i].gameObject.layer != EffectLayer.Value)
                        lines.Add(all[i]);
                var lineTrails = UnityEngine.Object.FindObjectsOfType<TrailRenderer>();
                for (int i = 0; i < lineTrails.Length; i++)
                    if (lineTrails[i].gameObject.layer != EffectLayer.Value)
                        lines.Add(lineTrails[i]);
            }
            // Vessel renderers come first, then the lines not already present; destroyed renderers
            // compare equal to null and are skipped.
            found.Clear();
            foreach (var list in byVessel.Values)
                for (int i = 0; i < list.Count; i++)
                    if (list[i] != null)
                        found.Add(list[i]);
            for (int i = 0; i < lines.Count; i++)
                if (lines[i] != null && !found.Contains(lines[i]))
                    found.Add(lines[i]);
        }

        private void Scan(Vessel v)
        {
            List<Renderer> list;
            if (!byVessel.TryGetValue(v.id, out list))
            {
                list = new List<Renderer>();
                byVessel[v.id] = list;
            }
            // The vessel's list is reused and refilled, so renderers that no longer qualify drop
            // out on the next scan.
            list.Clear();
            for (int i = 0; i < v.parts.Count; i++)
            {
                Part part = v.parts[i];
                if (part == null)
                    continue;
                scratch.Clear();
                // true includes renderers on inactive children.
                part.GetComponentsInChildren<Renderer>(true, scratch);
                for (int r = 0; r < scratch.Count; r++)
                {
                    Renderer rend = scratch[r];
                    if (rend == null || rend is ParticleSystemRenderer)
                        continue;
                    if (rend.gameObject.layer == EffectLayer.Value)
                        continue;
                    // Only the renderer's first shared material is tested.
                    Material m = rend.sharedMaterial;
                    if (m == null || m.shader == null)
                        continue;
                    // A translucent render queue, or a Waterfall shader whatever its queue.
                    if (m.renderQueue > 2500 || Waterfall(m))
                        list.Add(rend);
                }
            }
        }

        /// <summary>
        /// The line cache and its timer are kept, so the next Update rebuilds found from the lines
        /// alone until vessels are scanned again.
        /// </summary>
        internal void Clear()
        {
            found.Clear();
            byVessel.Clear();
            scannedAt.Clear();
            waterfall.Clear();
        }
    }
}
