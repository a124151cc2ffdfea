/*
 * Turns one SplashFrame into shader inputs on a MaterialPropertyBlock the caller owns. Apply sizes
 * the marching box through Proxy, copies the frame's shape vectors as floats, and packs box, glow,
 * light, sun and context values into shared vectors.
 */
using UnityEngine;
using VolumetricExplosionFX.Core;

namespace VolumetricExplosionFX.Rendering {
    /// <summary>
    /// The splash's shader properties, written to a MaterialPropertyBlock.
    /// This class keeps no state of its own.
    /// </summary>
    internal static class SplashProperties {
        /* The box is a proxy for the form's maximum -- a cube to march through. */

        internal static void Proxy(SplashFrame f, out float scale, out float centre) {
            // centre is half of Top, and scale is the larger of Reach and centre, grown by 2
            // percent. For Top 10 and Reach 4, centre is 5 and scale is max(4, 5) × 1.02 = 5.1.
            centre = (float)f.Top * 0.5f;
            scale  = Mathf.Max((float)f.Reach, centre) * 1.02f;
        }

        internal static void Apply(MaterialPropertyBlock b, SplashFrame f,
                                   Vector3 light, float ambient, float sun,
                                   Vector4 glow, Vector3 glowAt, float detail,
                                   float atmosphere) {
            float scale, centre;
            // The box values must be computed before _SpBox is written below.
            Proxy(f, out scale, out centre);

            b.SetVector(CrownId,  V(f.Crown));
            b.SetVector(SheetId,  V(f.Sheet));
            b.SetVector(JetId,    V(f.Jet));
            b.SetVector(SprayId,  V(f.Spray));
            b.SetVector(HazeId,   V(f.Haze));
            b.SetVector(SurgeId,  V(f.Surge));
            b.SetVector(FoamId,   V(f.Foam));
            b.SetVector(DomeId,   V(f.Dome));
            b.SetVector(DriftId,  V(f.Drift));
            b.SetVector(WindId,   V(f.Wind));
            // x and y hold the raw Reach and Top, and z and w hold the proxy's scale and centre.
            b.SetVector(BoxId,    new Vector4((float)f.Reach, (float)f.Top, scale, centre));

            b.SetVector(GlowId,   glow);
            // w carries detail rather than a position component.
            b.SetVector(GlowAtId, new Vector4(glowAt.x, glowAt.y, glowAt.z, detail));
            // xyz is the light direction and w carries ambient.
            b.SetVector(LightId,  new Vector4(light.x, light.y, light.z, ambient));
            // RGB is a fixed warm white, and only alpha varies, carrying sun.
            b.SetColor(SunColorId, new Color(1f, 0.96f, 0.9f, sun));
            // x is a constant 2, y is atmosphere, and z repeats Wind.W, which _SpWind also holds.
            b.SetVector(ContextId, new Vector4(2f, atmosphere, (float)f.Wind.W, 0f));
        }

        static Vector4 V(Vec4 v) => new Vector4((float)v.X, (float)v.Y, (float)v.Z, (float)v.W);

        /// <summary>
        /// IDs are looked up once, so each Apply call passes ints rather than property names.
        /// </summary>
        static readonly int CrownId  = Shader.PropertyToID("_SpCrown");
        static readonly int SheetId  = Shader.PropertyToID("_SpSheet");
        static readonly int JetId    = Shader.PropertyToID("_SpJet");
        static readonly int SprayId  = Shader.PropertyToID("_SpSpray");
        static readonly int HazeId   = Shader.PropertyToID("_SpHaze");
        static readonly int SurgeId  = Shader.PropertyToID("_SpSurge");
        static readonly int FoamId   = Shader.PropertyToID("_SpFoam");
        static readonly int DomeId   = Shader.PropertyToID("_SpDome");
        static readonly int DriftId  = Shader.PropertyToID("_SpDrift");
        static readonly int WindId   = Shader.PropertyToID("_SpWind");
        static readonly int BoxId    = Shader.PropertyToID("_SpBox");
        static readonly int GlowId   = Shader.PropertyToID("_SpGlow");
        static readonly int GlowAtId = Shader.PropertyToID("_SpGlowAt");
        static readonly int LightId  = Shader.PropertyToID("_LightDirection");
        static readonly int SunColorId = Shader.PropertyToID("_SunColor");
        static readonly int ContextId  = Shader.PropertyToID("_Context");
    }
}
