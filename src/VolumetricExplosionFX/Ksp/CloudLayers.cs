/*
 * Reads cloud layer heights by reflection from the Atmosphere assembly's CloudsObject instances in
 * the scene and turns them into at most four height bands for a shader. Refresh is the entry
 * point. On its first call it runs Find once to resolve the type, fields and properties, and it
 * logs the cloud materials once. After that it rescans the scene when five seconds have passed or
 * the body has changed. Merge sorts the usable layers, joins overlapping ones and squeezes the
 * rest into Max slots. Any exception while reading stops all later reads for the rest of the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace VolumetricExplosionFX.Ksp
{
    // EVE's raymarched cloud layers around the current body, read by reflection from its CloudsObject instances so that
    // explosions behind the clouds can be hidden by them. Only layers of a cloud deck's size are used; every layer is logged.
    internal static class CloudLayers
    {
        /// <summary>
        /// Equals the four components of a Vector4; Merge cuts the band count to this so the
        /// indexers in Refresh stay within range.
        /// </summary>
        internal const int Max = 4;

        /// <summary>
        /// True only when the latest scan yielded at least one merged band; while the timer skips a
        /// scan, the previous value stays.
        /// </summary>
        internal static bool Known { get; private set; }
        /// <summary>
        /// Lower bounds of the merged bands in ascending order; components past the band count are
        /// zero in both Lo and Hi, giving empty 0-0 slots.
        /// </summary>
        internal static Vector4 Lo { get; private set; }
        internal static Vector4 Hi { get; private set; } // metres above the surface

        // The used layers that start at least 500 m above the surface.
        internal static Vector4 DeckLo { get; private set; }
        internal static Vector4 DeckHi { get; private set; }

        static Type cloudsObject;
        static FieldInfo bodyField, layerField;
        static PropertyInfo inner, outer, planet;
        /// <summary>
        /// searched makes Find run only once, even when it fails; failed is set only by the catch
        /// in Refresh.
        /// </summary>
        static bool searched, failed;
        static float nextScan;
        static string scannedBody;
        /// <summary>
        /// The last report written, so the same report is not logged again every five seconds.
        /// </summary>
        static string logged;
        static bool reportedDraw;

        internal static void Refresh(CelestialBody body)
        {
            if (failed || body == null) { Known = false; return; }
            // A different body name forces an immediate rescan, even inside the five-second
            // window.
            if (Time.realtimeSinceStartup < nextScan && scannedBody == body.bodyName) return;
            nextScan = Time.realtimeSinceStartup + 5.0f; // FindObjectsOfType is not free; a probe can run every frame
            scannedBody = body.bodyName;

            try
            {
                if (!searched)
                {
                    searched = true;
                    Find();
                }

                // Find sets cloudsObject back to null whenever any member is missing, so this
                // check also covers missing radius properties.
                if (cloudsObject == null || bodyField == null || layerField == null) { Known = false; return; }
                if (!reportedDraw)
                {
                    reportedDraw = true;
                    ReportCloudDraw();
                }

                UnityEngine.Object[] objects = UnityEngine.Object.FindObjectsOfType(cloudsObject);
                List<Vector2> usable = new List<Vector2>();
                int tall = 0;
                string seen = "";
                for (int i = 0; i < objects.Length; i++)
                {
                    // Objects belonging to other bodies, or whose body field is not a string, are
                    // skipped.
                    if (bodyField.GetValue(objects[i]) as string != body.bodyName) continue;

                    object layer = layerField.GetValue(objects[i]);
                    if (layer == null) continue;

                    // The radii are measured from the planet centre, so subtracting PlanetRadius
                    // gives heights above the surface: planet 600000, inner 602000 and outer
                    // 605000 give 2000-5000 m. The float casts throw if a property has another
                    // type, which reaches the catch.
                    float planetR = (float)planet.GetValue(layer, null), lo = (float)inner.GetValue(layer, null) - planetR, hi = (float)outer.GetValue(layer, null) - planetR;
                    // A layer is used only if it has a planet, a positive thickness of at most 20 km and a top no higher than 30 km.
                    bool used = planetR > 0.0f && hi > lo && hi - lo <= 20000.0f && hi <= 30000.0f;
                    if (used) usable.Add(new Vector2(lo, hi));
                    else tall++;
                    seen += (seen.Length > 0 ? ", " : "") + lo.ToString("0") + "-" + hi.ToString("0") + " m";
                }

                // Merge works on a copy, so usable keeps its contents for the deck filter below.
                List<Vector2> merged = Merge(usable);
                Known = merged.Count > 0;

                Vector4 lo4 = Vector4.zero, hi4 = Vector4.zero;
                string shown = "";
                for (int i = 0; i < merged.Count; i++)
                {
                    lo4[i] = merged[i].x;
                    hi4[i] = merged[i].y;
                    shown += (i > 0 ? ", " : "") + merged[i].x.ToString("0") + "-" + merged[i].y.ToString("0") + " m";
                }
                Lo = lo4;
                Hi = hi4;

                // Filtering before merging keeps low layers out of the decks. For layers 200-1000
                // and 800-3000, Lo/Hi get 200-3000, but the decks get only 800-3000.
                List<Vector2> decks = Merge(usable.FindAll(l => l.x >= 500.0f));
                Vector4 deckLo = Vector4.zero, deckHi = Vector4.zero;
                for (int i = 0; i < decks.Count; i++)
                {
                    deckLo[i] = decks[i].x;
                    deckHi[i] = decks[i].y;
                }
                DeckLo = deckLo;
                DeckHi = deckHi;

                // If objects exist but none belong to this body, tall is zero and the report says
                // none found, with the scene-wide object count.
                string report = Known ? body.bodyName + " " + shown : objects.Length != 0 && tall > 0 ? body.bodyName + " none used" : body.bodyName + " none found (" + objects.Length + " EVE cloud object(s) in the scene)";
                if (tall > 0) report += " (" + tall + " very tall layer(s) not used)";
                report += "; every layer: " + (seen.Length > 0 ? seen : "none");
                if (report != logged)
                {
                    logged = report;
                    Debug.Log("[VEFX] Cloud layers (EVE): " + report + (Known ? ": explosions behind EVE's clouds in these layers are hidden by them" : ""));
                }
            }
            catch (Exception e)
            {
                // Permanent: every later Refresh returns at its first line with Known false.
                failed = true;
                Known = false;
                Debug.LogWarning("[VEFX] Cloud layers unreadable (" + e.GetType().Name + "): explosions are drawn over the clouds");
            }
        }

        /// <summary>
        /// Sorts by lower bound and extends the last band when the next one starts at or below its
        /// top. For example, 1000-3000, 2500-4000 and 5000-6000 become 1000-4000 and 5000-6000. An
        /// empty list returns empty.
        /// </summary>
        static List<Vector2> Merge(List<Vector2> layers)
        {
            layers = new List<Vector2>(layers);
            layers.Sort((x, y) => x.x.CompareTo(y.x));
            List<Vector2> merged = new List<Vector2>();
            foreach (Vector2 l in layers)
            {
                if (merged.Count > 0 && l.x <= merged[merged.Count - 1].y)
                    merged[merged.Count - 1] = new Vector2(merged[merged.Count - 1].x, Mathf.Max(merged[merged.Count - 1].y, l.y));
                else merged.Add(l);
            }

            // Joins the pair with the smallest gap; with gaps 500, 200, 1000 and 300 the second
            // pair is joined. On equal gaps the first one wins because the test is strict.
            while (merged.Count > Max) // more zones than the shader has slots: merge the closest neighbours
            {
                int at = 0;
                float best = float.MaxValue;
                for (int i = 0; i + 1 < merged.Count; i++)
                    if (merged[i + 1].x - merged[i].y < best) { best = merged[i + 1].x - merged[i].y; at = i; }
                merged[at] = new Vector2(merged[at].x, Mathf.Max(merged[at].y, merged[at + 1].y));
                merged.RemoveAt(at + 1);
            }
            return merged;
        }

        // Logs the shader and render queue of every renderer material that looks like one of EVE's clouds, for diagnosis.
        static void ReportCloudDraw()
        {
            StringBuilder materials = new StringBuilder("[VFXR] EVE cloud materials (shader, queue):");
            HashSet<string> seen = new HashSet<string>();
            foreach (Renderer renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (renderer == null) continue;
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null || material.shader == null) continue;
                    string sh = material.shader.name;
                    // Keeps shaders whose names contain "cloud" or "raymarch" in any case, or the
                    // third token with exact case.
                    if (sh.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) < 0 && sh.IndexOf("raymarch", StringComparison.OrdinalIgnoreCase) < 0 && sh.IndexOf("EVE", StringComparison.Ordinal) < 0)
                        continue;
                    string entry = sh + " " + material.renderQueue + (renderer.enabled ? "" : " (off)");
                    // The set removes repeats of the same shader, queue and enabled state across
                    // renderers.
                    if (seen.Add(entry)) materials.Append(" | " + entry);
                }
            }
            if (seen.Count == 0) materials.Append(" none on renderers (drawn by command buffers: see the render stack)");
            Debug.Log(materials.ToString());
        }

        static void Find()
        {
            foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
            {
                // Only the assembly named Atmosphere is used, and the method returns after the
                // first one found.
                if (loaded.name != "Atmosphere") continue;

                cloudsObject = loaded.assembly.GetType("Atmosphere.CloudsObject");
                Type volume = loaded.assembly.GetType("Atmosphere.CloudsRaymarchedVolume");
                if (cloudsObject == null || volume == null)
                {
                    Debug.Log("[VFXR] EVE found, but not its raymarched cloud types (CloudsObject " + (cloudsObject != null) + ", CloudsRaymarchedVolume " + (volume != null) + "): explosions are drawn over the clouds");
                    cloudsObject = null;
                    return;
                }

                // NonPublic is included so private fields are found; the radius properties below
                // are looked up as public only.
                bodyField = cloudsObject.GetField("body", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                layerField = cloudsObject.GetField("layerRaymarchedVolumeV5", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                inner = volume.GetProperty("InnerSphereRadius", BindingFlags.Instance | BindingFlags.Public);
                outer = volume.GetProperty("OuterSphereRadius", BindingFlags.Instance | BindingFlags.Public);
                planet = volume.GetProperty("PlanetRadius", BindingFlags.Instance | BindingFlags.Public);

                if (inner == null || outer == null || planet == null || bodyField == null || layerField == null)
                {
                    StringBuilder got = new StringBuilder();
                    foreach (FieldInfo f in cloudsObject.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) got.Append(f.Name + ":" + f.FieldType.Name + " ");
                    Debug.Log("[VFXR] EVE's cloud layers not readable (body " + (bodyField != null) + ", layer " + (layerField != null) + ", radii " + (inner != null && outer != null && planet != null) + "): explosions are drawn over the clouds. CloudsObject fields: " + got);
                    // Because searched is already true, Find is never retried, and Refresh treats
                    // the layers as unavailable.
                    cloudsObject = null;
                }
                return;
            }

            // Reached only when no loaded assembly is named Atmosphere.
            Debug.Log("[VFXR] EVE (Atmosphere.dll) not loaded: no cloud layers to hide explosions behind");
        }
    }
}
