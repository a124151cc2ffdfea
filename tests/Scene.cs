/*
 * Builds the flight setup every test starts from. Reset destroys all objects, clears loaded
 * vessels, listed assemblies and global effect state, and then rebuilds the planet, its sun and
 * the flight camera. Mod names passed to Load only count after a Reset, since Reset clears the
 * list. The helpers add bodies, parts on their own vessels, frames of a set length and materials
 * named after their shaders.
 */
using System.Linq;
using UnityEngine;
using VFXReconfigured;
using VolumetricExplosionFX.Core;
using VolumetricExplosionFX.Rendering;

namespace VolumetricFXReconfigured.Tests
{
    /// <summary>A fresh flight scene on the stand-ins: a planet with air and a sea, its sun, the flight camera.</summary>
    internal static class Scene
    {
        /// <summary>
        /// Reassigned by every Reset, so any reference kept from before a reset points at a
        /// destroyed object.
        /// </summary>
        internal static CelestialBody Planet;
        internal static Camera Camera;

        internal static void Reset()
        {
            // Destroys every object, so no renderer, particle system or audio source from an
            // earlier test remains to be counted.
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>()) Object.Destroy(go);
            FlightGlobals.VesselsLoaded.Clear();
            AssemblyLoader.loadedAssemblies.Clear();
            // The cloud and scattering readers look for their mods once a run, so both stay listed.
            Load("Atmosphere");
            Load("scatterer");
            // Clears the statics the code under test reads, so that no scattering config, pause,
            // current config, effect request or lens buffer carries over from an earlier test.
            Scatterer.Scatterer.Instance = null;
            FlightDriver.Pause = false;
            Reconfig.Current = null;
            EffectsApi.Clear();
            LensPass.Dispose();
            // The centre sits 600 km below the origin with a 600 km radius, putting sea level at y
            // = 0 and the camera 20 m above it.
            Planet = Body("Kerbin", new Vector3(0f, -600000f, 0f), 600000);
            Planet.atmosphere = true;
            Planet.atmosphereDepth = 70000;
            Planet.ocean = true;
            Planetarium.fetch = new Planetarium { Sun = Body("Sun", new Vector3(0f, 1.3e10f, 0f), 2.6e8) };
            FlightGlobals.currentMainBody = Planet;
            HighLogic.LoadedSceneIsFlight = true;
            Camera = new GameObject("Camera 00").AddComponent<Camera>();
            Camera.transform.position = new Vector3(0f, 20f, -150f);
            FlightCamera.fetch = new FlightCamera { mainCamera = Camera };
        }

        /// <summary>
        /// Every entry wraps the same assembly and differs only by name, which is what lets a test
        /// list a mod as installed.
        /// </summary>
        internal static void Load(string name) =>
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Atmosphere.CloudsObject).Assembly, name));

        internal static CelestialBody Body(string name, Vector3 at, double radius)
        {
            CelestialBody b = new GameObject(name).AddComponent<CelestialBody>();
            b.bodyName = name;
            b.Radius = radius;
            b.transform.position = at;
            return b;
        }

        internal static void Frames(int n, float dt = 0.05f)
        {
            // Each call runs one player-loop frame; with the default step, 20 frames make 1 s.
            for (int i = 0; i < n; i++) PlayerLoop.RunFrame(dt);
        }

        /// <summary>A part on a vessel of its own, holding resources of (name, amount, tonnes per unit).</summary>
        internal static Part Part(Vessel.Situations situation, Vector3 at, params (string name, double amount, float density)[] resources)
        {
            // Sea-level air density and a 40 m/s descent, with the situation chosen by the caller.
            Vessel v = new Vessel { situation = situation, atmDensity = 1.225, srf_velocity = new Vector3d(0, -40, 0) };
            Part p = new GameObject("part").AddComponent<Part>();
            p.transform.position = at;
            p.vessel = v;
            foreach (var r in resources)
                p.Resources.Add(new PartResource { resourceName = r.name, amount = r.amount, maxAmount = r.amount, info = new PartResourceDefinition { density = r.density } });
            v.parts.Add(p);
            // Listing the vessel as loaded is what makes the part visible to code that scans
            // loaded vessels, and clearing that list hides it again.
            FlightGlobals.VesselsLoaded.Add(v);
            return p;
        }

        /// <summary>Live particles in the systems of this name.</summary>
        internal static int Particles(string name) =>
            Object.FindObjectsOfType<ParticleSystem>().Where(p => p.gameObject.name == name).Sum(p => p.particleCount);

        /// <summary>
        /// The material's shader name is what the tests later use to identify draws.
        /// </summary>
        internal static Material Material(string shader) => new Material(Shader.Find(shader));
    }
}
