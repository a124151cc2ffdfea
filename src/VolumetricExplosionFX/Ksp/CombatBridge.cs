using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using VolumetricExplosionFX.Core;

namespace VolumetricExplosionFX.Ksp
{
    // Turns BDArmory detonations into fireballs. Once per frame the bridge walks BDArmory's pooled
    // explosion, nuke, bullet-hit and emitter instances, reads warhead type and blast power off each
    // new detonation and queues it for the engine. When asked, it hides BDArmory's own visuals on that
    // instance and gives them back once the instance expires. BDArmory stays the damage model; it is
    // not edited.
    internal sealed class CombatBridge : IDisposable
    {
        internal bool Available { get; private set; }
        internal int Detected { get; private set; }
        internal int Replaced { get; private set; }
        internal string Status { get; private set; }

        // Detonations we replace visually, with their warhead, found during the callback.
        internal struct Detonation
        {
            public Vector3 Position;
            public Vector3 Velocity;
            public WarheadInfo Info;
            public string Weapon;     // weapon name, when BDArmory reports one
            public int Handle;
            public bool Hit;          // bullet impact rather than a blast
            public float Caliber;     // mm, for bullet hits
        }

        readonly List<Source> sources = new List<Source>();
        readonly Dictionary<int, float> seen = new Dictionary<int, float>();
        readonly List<Hidden> hidden = new List<Hidden>();
        readonly List<Renderer> scratch = new List<Renderer>();
        readonly Queue<Detonation> found = new Queue<Detonation>();

        readonly FieldInfo poolList;     // ObjectPool.pool
        int errors;
        int lastFrame = -1;
        int nextHandle;
        bool subscribed;
        internal bool Hide;
        bool paused;

        // Bullet-hit bookkeeping.
        Type hitType;
        FieldInfo caliberField;
        readonly List<FieldInfo> hitPools = new List<FieldInfo>();
        readonly Dictionary<int, int> hitSeen = new Dictionary<int, int>();      // instance -> scan frame
        readonly Dictionary<int, Component> hitComponents = new Dictionary<int, Component>();
        int lastHitScan = -1;

        // FXEmitter bookkeeping: a tally per pool, and the explosion emitters to hide.
        Type emitterType;
        FieldInfo emitterPools;
        MethodInfo emitterStart;
        readonly Dictionary<int, float> emitterSeen = new Dictionary<int, float>();
        readonly Dictionary<int, Component> emitterComponents = new Dictionary<int, Component>();
        readonly Dictionary<string, int> emitterCounts = new Dictionary<string, int>();

        // Warhead modules on parts.
        Type explosiveType;
        Type nukeModuleType;
        FieldInfo tntField;
        FieldInfo radiusField;
        FieldInfo typeField;
        FieldInfo nameField;
        FieldInfo yieldField;
        FieldInfo thermalField;

        internal CombatBridge()
        {
            Status = "BDArmory not installed";
            try
            {
                Assembly bda = null;
                foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                {
                    // BDArmory is found by its loaded assembly name. If it is absent, Available
                    // stays false and Status keeps the message set above.
                    if (a.name == "BDArmory") { bda = a.assembly; break; }
                }
                if (bda == null) return;   // BDArmory not installed

                Type pool = bda.GetType("BDArmory.Utils.ObjectPool");
                poolList = pool == null ? null : pool.GetField("pool", BindingFlags.Public | BindingFlags.Instance);

                // Missile warheads and bombs use ExplosionFx; nuclear blasts use NukeFX.
                Source ordnance = Read(bda, "BDArmory.FX.ExplosionFx", "explosionFXPools", "Power", "Range", "SourceWeaponName", false);
                Source nukes = Read(bda, "BDArmory.FX.NukeFX", "nukePool", "yield", "thermalRadius", "ReportingName", true);
                if (ordnance != null) sources.Add(ordnance);
                if (nukes != null) sources.Add(nukes);

                // Bullet hits, from the impact and penetration pools.
                hitType = bda.GetType("BDArmory.FX.BulletHitFX");
                if (hitType != null)
                {
                    foreach (string name in new[] { "bulletHitFXPool", "penetrationFXPool" })
                    {
                        FieldInfo f = hitType.GetField(name, BindingFlags.Public | BindingFlags.Static);
                        if (f != null) hitPools.Add(f);
                    }
                    caliberField = hitType.GetField("caliber", BindingFlags.Public | BindingFlags.Instance);
                }

                // Warhead modules on parts. BDArmory's nuke yield is in kilotons.
                explosiveType = bda.GetType("BDArmory.Weapons.BDExplosivePart");
                nukeModuleType = bda.GetType("BDArmory.Weapons.BDModuleNuke");
                if (explosiveType != null)
                {
                    tntField = explosiveType.GetField("tntMass", BindingFlags.Public | BindingFlags.Instance);
                    radiusField = explosiveType.GetField("blastRadius", BindingFlags.Public | BindingFlags.Instance);
                    typeField = explosiveType.GetField("warheadType", BindingFlags.Public | BindingFlags.Instance);
                    nameField = explosiveType.GetField("warheadReportingName", BindingFlags.Public | BindingFlags.Instance);
                }
                if (nukeModuleType != null)
                {
                    yieldField = nukeModuleType.GetField("yield", BindingFlags.Public | BindingFlags.Instance);
                    thermalField = nukeModuleType.GetField("thermalRadius", BindingFlags.Public | BindingFlags.Instance);
                }

                // FXEmitter pools, tallied per pool; explosion emitters are hidden as well.
                Type em = bda.GetType("BDArmory.FX.FXEmitter");
                if (em != null)
                {
                    emitterType = em;
                    emitterPools = em.GetField("FXPools", BindingFlags.Public | BindingFlags.Static);
                    emitterStart = Getter(em, "StartTime");
                }

                // Detonation scanning needs the pool list field and at least one source. Bullet
                // hits, emitters and part warheads are optional extras.
                if (poolList == null || sources.Count == 0)
                {
                    Status = "BDArmory found, explosion API not recognised";
                    return;
                }
                Available = true;
                Status = "BDArmory " + (ordnance != null ? "explosions" : "") +
                    (ordnance != null && nukes != null ? " and " : "") +
                    (nukes != null ? "nuclear blasts" : "");
                // Only subscribed when available, and the flag lets Dispose unsubscribe exactly
                // once.
                Camera.onPreCull += PreCull;
                subscribed = true;
            }
            catch (Exception e)
            {
                Available = false;
                Status = "BDArmory bridge off: " + e.GetType().Name;
            }
        }

        static Source Read(Assembly bda, string type, string pools, string power, string range, string weapon, bool nuclear)
        {
            Source s = new Source { Type = bda.GetType(type), Nuclear = nuclear };
            if (s.Type == null) return null;
            s.Pools = s.Type.GetField(pools, BindingFlags.Public | BindingFlags.Static);
            s.Warhead = s.Type.GetField("warheadType", BindingFlags.Public | BindingFlags.Instance);
            s.Start = Getter(s.Type, "StartTime");
            s.Position = Getter(s.Type, "Position");
            s.Power = Getter(s.Type, power);
            s.Range = Getter(s.Type, range);
            s.Origin = Getter(s.Type, "ExplosionSource");
            s.Weapon = Getter(s.Type, weapon);
            s.Velocity = Getter(s.Type, "Velocity");
            s.Light = Getter(s.Type, "LightFx");
            // These five are required. Warhead, origin, weapon name, velocity and light are
            // optional and read only when present.
            if (s.Pools == null || s.Start == null || s.Position == null || s.Power == null || s.Range == null) return null;
            return s;
        }

        static MethodInfo Getter(Type t, string name)
        {
            PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            return p == null ? null : p.GetGetMethod();
        }

        // Master switches. The bridge queues nothing while not drawing, and gives every renderer back
        // when the hide is switched off, so leaving the hide on cannot strand an explosion off.
        internal void SetActive(bool drawing, bool hide)
        {
            paused = !drawing;
            bool hiding = drawing && hide;
            // Restore only on the change from hiding to not hiding. Nothing is hidden otherwise,
            // so there is nothing to give back.
            if (Hide && !hiding) RestoreAll();
            Hide = hiding;
            // Queued from before the pause is stale. Drop it now rather than filling a renderer later
            // with decisions taken while the bridge was told to stand down.
            if (paused) found.Clear();
        }

        // Queued positions follow a shift of the world origin.
        internal void Shift(Vector3 offset)
        {
            // Count is taken first so each entry is rotated exactly once and the queue keeps its
            // order.
            int n = found.Count;
            for (int i = 0; i < n; i++)
            {
                Detonation d = found.Dequeue();
                // Subtracted, so each position stays on the same point in the world after the
                // origin moves by offset.
                d.Position -= offset;
                found.Enqueue(d);
            }
        }

        internal bool Next(out Detonation d)
        {
            if (found.Count > 0) { d = found.Dequeue(); return true; }
            d = default(Detonation);
            return false;
        }

        // Runs once per frame, on the first camera to cull.
        void PreCull(Camera cam)
        {
            // onPreCull fires once for every camera. The frame check keeps scanning and restoring
            // to the first camera of each frame.
            if (Time.frameCount == lastFrame) return;
            lastFrame = Time.frameCount;
            if (!Available) return;
            try
            {
                // Give back visuals whose instance has expired.
                Restore();
                for (int i = 0; i < sources.Count; i++) Scan(sources[i]);
                ScanHits();
                // Unpaused only, like Detected: "nothing seen" must mean nothing detonated.
                if (!paused) WatchEmitters();
                // Only failures in consecutive frames add up, because one good frame resets the
                // count.
                errors = 0;
            }
            catch (Exception e)
            {
                // A bad frame is not a bad bridge; ten failures in a row switch it off.
                if (++errors < 10) return;
                Available = false;
                // From now on PreCull returns early and Restore never runs again, so every hidden
                // renderer is given back here.
                RestoreAll();
                Status = "BDArmory bridge stopped after errors: " + e.GetType().Name;
                Debug.LogWarning("[VEFX] " + Status);
            }
        }

        // Active pool entries only; a changed start time marks a new detonation.
        void Scan(Source s)
        {
            // A missing or unreadable pool dictionary skips this source for the frame without
            // raising an error.
            IDictionary pools = s.Pools.GetValue(null) as IDictionary;
            if (pools == null) return;
            foreach (DictionaryEntry e in pools)
            {
                IList instances = e.Value == null ? null : poolList.GetValue(e.Value) as IList;
                if (instances == null) continue;
                for (int i = 0; i < instances.Count; i++)
                {
                    GameObject go = instances[i] as GameObject;
                    if (go == null || !go.activeInHierarchy) continue;
                    int id = go.GetInstanceID();
                    Component comp;
                    if (!s.Components.TryGetValue(id, out comp))
                    {
                        comp = go.GetComponent(s.Type);    // per pooled instance, not per detonation; cached
                        // A missing component is cached as null too, so an instance without it is
                        // skipped without another lookup every frame.
                        s.Components[id] = comp;
                    }
                    if (comp == null) continue;
                    float start = Convert.ToSingle(s.Start.Invoke(comp, null));
                    float old;
                    if (seen.TryGetValue(id, out old) && old == start) continue;
                    // Recorded before the pause check for the same reason. Each instance reports
                    // only when its start time changes, so a reused pooled object counts once per
                    // detonation.
                    seen[id] = start;
                    if (paused) continue;          // pre-existing instances on the first frame back
                    Detected++;                     // counted while unpaused only

                    string warhead = s.Warhead != null ? Convert.ToString(s.Warhead.GetValue(comp)) : "";
                    string source = s.Origin != null ? Convert.ToString(s.Origin.Invoke(comp, null)) : "";
                    // Nuclear sources are always classed as nukes, whatever warhead field they
                    // report.
                    if (s.Nuclear) warhead = "Nuke";
                    // SourceWeaponName on explosions, reporting name on nukes.
                    string weapon = s.Weapon != null ? s.Weapon.Invoke(comp, null) as string : null;

                    double raw = Convert.ToDouble(s.Power.Invoke(comp, null));
                    double range = Convert.ToDouble(s.Range.Invoke(comp, null));
                    // BDArmory gives nuke yield in kilotons and the engine takes kg of TNT, at 1
                    // kt = 1e6 kg. For example, 0.5 kt becomes 5e5 kg.
                    double tnt = s.Nuclear ? raw * 1.0e6 : raw;     // kilotons to kg
                    WarheadInfo info = new WarheadInfo { Kind = Warhead.Classify(warhead, source, weapon, tnt), TntKg = tnt, RangeM = range };

                    if (Warhead.Replaces(info))
                    {
                        Replaced++;
                        // Handle 0 means nothing was hidden, and GiveBack ignores 0. Real handles
                        // start at 1 because nextHandle is pre-incremented.
                        int handle = Hide ? HideVisuals(go, comp, s) : 0;
                        found.Enqueue(new Detonation {
                            Position = (Vector3)s.Position.Invoke(comp, null),
                            Velocity = s.Velocity != null ? (Vector3)s.Velocity.Invoke(comp, null) : Vector3.zero,
                            Info = info, Weapon = weapon, Handle = handle });
                    }
                }
            }
        }

        // ----- bullet hits -----

        // Per-round impacts, for the spark FX. A round pool holds hundreds of slots, so only
        // instances not seen in the last scan do any work.
        internal int BulletHits { get; private set; }

        void ScanHits()
        {
            // Read before it is overwritten, because the freshness test compares against the
            // previous scan.
            int prev = lastHitScan;
            lastHitScan = Time.frameCount;
            for (int p = 0; p < hitPools.Count; p++)
            {
                object holder = hitPools[p].GetValue(null);
                IList instances = holder == null ? null : poolList.GetValue(holder) as IList;
                if (instances == null) continue;
                for (int i = 0; i < instances.Count; i++)
                {
                    GameObject go = instances[i] as GameObject;
                    if (go == null || !go.activeInHierarchy) continue;
                    int id = go.GetInstanceID();
                    int last;
                    // An instance counts as a new hit only when it was not active at the previous
                    // scan. One that stays active across scans is marked each time and reported
                    // once. One that went inactive and came back has an older frame stored and is
                    // reported again.
                    bool fresh = !hitSeen.TryGetValue(id, out last) || last != prev;
                    // Marked before the pause check, so hits that were already showing during a
                    // pause are not reported as new on the first frame back.
                    hitSeen[id] = lastHitScan;
                    if (!fresh || paused) continue;
                    Component comp;
                    if (!hitComponents.TryGetValue(id, out comp))
                    {
                        comp = go.GetComponent(hitType);
                        hitComponents[id] = comp;
                    }
                    // 20 mm when the caliber cannot be read.
                    float cal = comp != null && caliberField != null ? Convert.ToSingle(caliberField.GetValue(comp)) : 20f;
                    BulletHits++;
                    // No source is passed, so only renderers are hidden; a bullet hit's light is
                    // never touched.
                    int h = Hide ? HideVisuals(go, null, null) : 0;
                    found.Enqueue(new Detonation {
                        Position = go.transform.position,
                        Hit = true,
                        Caliber = cal,
                        Handle = h,
                        Info = new WarheadInfo { Kind = WarheadKind.Kinetic, TntKg = 0, RangeM = 0 }
                    });
                }
            }
        }

        // ----- FXEmitter tally -----

        internal string Emitters
        {
            get
            {
                if (emitterCounts.Count == 0) return "none";
                List<string> rows = new List<string>();
                foreach (KeyValuePair<string, int> kv in emitterCounts) rows.Add(kv.Key + " x" + kv.Value);
                return string.Join(", ", rows.ToArray());
            }
        }

        void WatchEmitters()
        {
            IDictionary pools = emitterPools != null ? emitterPools.GetValue(null) as IDictionary : null;
            if (pools == null || emitterStart == null) return;
            foreach (DictionaryEntry e in pools)
            {
                IList instances = e.Value == null ? null : poolList.GetValue(e.Value) as IList;
                if (instances == null) continue;
                for (int i = 0; i < instances.Count; i++)
                {
                    GameObject go = instances[i] as GameObject;
                    if (go == null || !go.activeInHierarchy) continue;
                    int id = go.GetInstanceID();
                    Component comp;
                    if (!emitterComponents.TryGetValue(id, out comp))
                    {
                        comp = go.GetComponent(emitterType);
                        emitterComponents[id] = comp;
                    }
                    if (comp == null) continue;
                    float start = Convert.ToSingle(emitterStart.Invoke(comp, null));
                    float old;
                    if (emitterSeen.TryGetValue(id, out old) && old == start) continue;
                    emitterSeen[id] = start;
                    string key = Convert.ToString(e.Key);
                    int c;
                    // A missing key leaves c at 0, so the first sighting is stored as 1.
                    emitterCounts.TryGetValue(key, out c);
                    emitterCounts[key] = c + 1;
                    // Only emitters from pools whose key contains "/explosion/" are hidden. Their
                    // handle is dropped, so they come back only when the instance expires or on
                    // RestoreAll.
                    if (Hide && key.IndexOf("/explosion/", StringComparison.OrdinalIgnoreCase) >= 0)
                        HideVisuals(go, null, null);
                }
            }
        }

        // ----- reading warheads off any part -----

        // The warhead on a part, read off BDArmory's nuke or explosive module, or off the table of
        // known nukes when neither is found.
        internal bool WarheadOf(Part part, out WarheadInfo info, out string weapon)
        {
            info = default(WarheadInfo);
            weapon = null;
            if (!Available || part == null || part.Modules == null) { Diagnose(part, Available ? "bridge on" : "bridge off"); return false; }
            try
            {
                for (int i = 0; i < part.Modules.Count; i++)
                {
                    PartModule m = part.Modules[i];
                    if (m == null) continue;
                    Type t = m.GetType();
                    // Starts from the part title, or the part name, and is reset for each module.
                    // An explosive module's reporting name is prefixed to it.
                    weapon = part.partInfo != null ? part.partInfo.title : part.name;

                    if (nukeModuleType != null && nukeModuleType.IsAssignableFrom(t) && yieldField != null)
                    {
                        double kt = Convert.ToDouble(yieldField.GetValue(m));
                        double thermal = thermalField != null ? Convert.ToDouble(thermalField.GetValue(m)) : 900.0;
                        // Yield is floored at 0.001 kt, so a zero or negative yield still gives
                        // 1e3 kg. The thermal radius falls back to 900 m when the field cannot be
                        // read.
                        info = new WarheadInfo { Kind = WarheadKind.Nuke, TntKg = Math.Max(kt, 0.001) * 1.0e6, RangeM = thermal };
                        return true;
                    }
                    if (explosiveType != null && explosiveType.IsAssignableFrom(t) && tntField != null)
                    {
                        double tnt = Convert.ToDouble(tntField.GetValue(m));
                        double radius = radiusField != null ? Convert.ToDouble(radiusField.GetValue(m)) : 0.0;
                        // With no usable blast radius, it is derived from the cube root of the
                        // charge. For example, 8 kg gives 15 * 2 = 30 m. The 0.01 kg floor keeps a
                        // zero charge at about 3.2 m.
                        if (radius <= 0.0) radius = 15.0 * Math.Pow(Math.Max(tnt, 0.01), 1.0 / 3.0);
                        string warheadType = typeField != null ? Convert.ToString(typeField.GetValue(m)) : "";
                        string name = nameField != null ? nameField.GetValue(m) as string : null;
                        if (!string.IsNullOrEmpty(name)) weapon = name + " " + weapon;
                        info = new WarheadInfo { Kind = Warhead.Classify(warheadType, "Missile", weapon, tnt), TntKg = tnt, RangeM = radius };
                        // Info is filled in either way, but only a charge above 0.01 kg counts as
                        // a warhead.
                        return tnt > 0.01;
                    }
                }
                if (KnownNuke(part, ref info)) return true;
                Diagnose(part, "no warhead module recognised");
            }
            catch (Exception e) { Diagnose(part, "read failed: " + e.GetType().Name + " " + e.Message); }
            return false;
        }

        // Nukes known by part name: yield in kilotons, radius in metres.
        static readonly Dictionary<string, double[]> KnownNukes = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "tsarBomba", new[] { 50000.0, 11500.0 } },   // 50 Mt, 11.5 km
        };

        static bool KnownNuke(Part part, ref WarheadInfo info)
        {
            double[] v;
            string name = part.partInfo != null ? part.partInfo.name : part.name;
            if (name == null || !KnownNukes.TryGetValue(name, out v)) return false;
            // Kilotons to kg as for live nukes: 50000 kt gives 5e10 kg.
            info = new WarheadInfo { Kind = WarheadKind.Nuke, TntKg = v[0] * 1.0e6, RangeM = v[1] };
            return true;
        }

        // Reads the warhead state BDArmory already holds: a detonated warhead with a failed fuse is a
        // dud, otherwise the arming state decides. Null means unknown, and the engine falls back to
        // detection.
        internal bool? WillDetonate(Part part)
        {
            if (!Available || part == null || part.Modules == null) return null;
            try
            {
                PartModule launcher = null;
                for (int i = 0; i < part.Modules.Count; i++)
                {
                    PartModule m = part.Modules[i];
                    // Matched by type name, so the launcher is found without resolving a BDArmory
                    // type.
                    if (m != null && m.GetType().Name == "MissileLauncher") { launcher = m; break; }
                }
                for (int i = 0; i < part.Modules.Count; i++)
                {
                    PartModule m = part.Modules[i];
                    if (m == null) continue;
                    Type t = m.GetType();
                    bool explosive = explosiveType != null && explosiveType.IsAssignableFrom(t);
                    bool nuke = nukeModuleType != null && nukeModuleType.IsAssignableFrom(t);
                    if (!explosive && !nuke) continue;

                    bool? done = ReadBool(t.GetField("hasDetonated", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance), m);
                    // A warhead that has detonated counts as going off unless fuseFailed reads
                    // true. If fuseFailed cannot be read, the answer is still true.
                    if (done == true) return ReadBool(t.GetField("fuseFailed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance), m) != true;
                    // Explosive parts report their own arming state.
                    if (explosive)
                    {
                        bool? armed = ReadBool(t.GetField("Armed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance), m);
                        // An explosive module decides on its own: its Armed flag, or unknown.
                        // Later modules are not consulted.
                        if (armed.HasValue) return armed.Value;
                        return null;
                    }
                    bool? contact = ReadBool(t.GetField("contactArmed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance), m);
                    if (contact == true) return true;
                    if (launcher != null)
                    {
                        PropertyInfo prop = launcher.GetType().GetProperty("IsArmed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        // The casts throw if the member is not a bool. The catch below then logs
                        // and returns unknown.
                        if (prop != null) return (bool)prop.GetValue(launcher, null);
                        FieldInfo fired = launcher.GetType().GetField("HasFired", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        PropertyInfo firedProp = fired == null ? launcher.GetType().GetProperty("HasFired", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) : null;
                        if (fired != null) return (bool)fired.GetValue(launcher);
                        if (firedProp != null) return (bool)firedProp.GetValue(launcher, null);
                    }
                    // If hasDetonated could be read but nothing showed the warhead armed, the
                    // answer is false. If nothing could be read at all, it is unknown.
                    return done.HasValue ? false : (bool?)null;
                }
            }
            catch (Exception e) { Diagnose(part, "arming read failed: " + e.GetType().Name + " " + e.Message); }
            return null;
        }

        static bool? ReadBool(FieldInfo f, object o)
        {
            // Null when the field is missing or is not a plain bool, so a renamed or retyped field
            // reads as unknown rather than throwing.
            return f == null || f.FieldType != typeof(bool) ? (bool?)null : (bool)f.GetValue(o);
        }

        // When a combat part is destroyed and nothing replacement-worthy comes out, say which modules it
        // had, so tables for unfamiliar warhead mechanisms can be added. At most 20 reports.
        int diagnosed;
        void Diagnose(Part part, string why)
        {
            // The cap is counted only for combat parts, because the increment comes after the
            // combat check.
            if (part == null || part.Modules == null || diagnosed >= 20) return;
            StringBuilder names = new StringBuilder();
            bool combat = false;
            for (int i = 0; i < part.Modules.Count; i++)
            {
                PartModule m = part.Modules[i];
                if (m == null) continue;
                string n = m.GetType().FullName ?? m.GetType().Name;
                // Any module in a BDArmory namespace makes the part a combat part.
                if (n.StartsWith("BDArmory", StringComparison.Ordinal)) combat = true;
                names.Append(i > 0 ? ", " : "").Append(n);
            }
            if (!combat) return;   // only combat parts are reported
            diagnosed++;
            Debug.Log("[VEFX] Combat part " + part.name + " destroyed without a warhead (" + why + "): " + names +
                " | nuke module " + (nukeModuleType != null ? nukeModuleType.FullName : "not found") +
                ", yield field " + (yieldField != null ? "ok" : "missing"));
        }

        // ----- hiding visuals -----

        sealed class Hidden
        {
            public GameObject Owner;
            public int Handle;
            public List<Renderer> Renderers = new List<Renderer>();
            public Light Light;
        }

        sealed class Source
        {
            public Type Type;
            public FieldInfo Pools;
            public FieldInfo Warhead;
            public MethodInfo Start;
            public MethodInfo Position;
            public MethodInfo Power;
            public MethodInfo Range;
            public MethodInfo Origin;
            public MethodInfo Weapon;
            public MethodInfo Velocity;
            public MethodInfo Light;
            public bool Nuclear;
            public readonly Dictionary<int, Component> Components = new Dictionary<int, Component>();
        }

        // BDArmory prefabs are pooled and reused, so switching renderers off without remembering which
        // would leave the prefab blank forever. Track them and switch them back on once the instance
        // expires; all of them are given back when the bridge stops.

        int HideVisuals(GameObject go, Component fx, Source s)
        {
            Hidden h = new Hidden { Owner = go, Handle = ++nextHandle };
            // The list overload clears scratch before filling it. Inactive children are included
            // so none are left out.
            go.GetComponentsInChildren<Renderer>(true, scratch);
            for (int i = 0; i < scratch.Count; i++)
            {
                // Renderers that were already off are neither recorded nor re-enabled later.
                // Giving back never turns on something the prefab had switched off.
                if (scratch[i] == null || !scratch[i].enabled) continue;
                scratch[i].enabled = false;
                h.Renderers.Add(scratch[i]);
            }
            Light light = s != null && s.Light != null ? s.Light.Invoke(fx, null) as Light : null;
            // The light is handled the same way: recorded only if it was on.
            if (light != null && light.enabled) { light.enabled = false; h.Light = light; }
            hidden.Add(h);
            return h.Handle;
        }

        internal void GiveBack(int handle)
        {
            if (handle == 0) return;
            for (int i = 0; i < hidden.Count; i++)
            {
                // Handles are unique, so the first match is the only one.
                if (hidden[i].Handle != handle) continue;
                Give(hidden[i]);
                hidden.RemoveAt(i);
                return;
            }
        }

        // Gives back visuals whose owner is gone or inactive, i.e. the pooled instance has expired.
        void Restore()
        {
            // Backwards, so RemoveAt does not skip the next entry.
            for (int i = hidden.Count - 1; i >= 0; i--)
            {
                Hidden h = hidden[i];
                // Unity's null check also catches a destroyed owner.
                if (h.Owner == null || !h.Owner.activeInHierarchy)
                {
                    Give(h);
                    hidden.RemoveAt(i);
                }
            }
        }

        static void Give(Hidden h)
        {
            for (int i = 0; i < h.Renderers.Count; i++)
                if (h.Renderers[i] != null) h.Renderers[i].enabled = true;
            if (h.Light != null) h.Light.enabled = true;
        }

        internal void RestoreAll()
        {
            for (int i = 0; i < hidden.Count; i++) Give(hidden[i]);
            hidden.Clear();
        }

        // Unsubscribes and gives every hidden renderer back.
        public void Dispose()
        {
            if (subscribed) { Camera.onPreCull -= PreCull; subscribed = false; }
            RestoreAll();
            // Queued detonations may carry handles that were just given back. They are dropped as
            // well.
            found.Clear();
        }
    }
}
