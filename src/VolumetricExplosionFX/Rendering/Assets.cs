using System;
using UnityEngine;

namespace VolumetricExplosionFX.Rendering
{
    /// <summary>
    /// The particle materials, drawn here rather than shipped: a soft glow disc and a noisy
    /// smoke puff, on the engine's particle shaders.
    /// </summary>
    internal sealed class ProceduralAssets : IDisposable
    {
        private const int Size = 64;
        private readonly Texture2D disc, puff;
        internal readonly Material Glow, Cloud;

        internal ProceduralAssets()
        {
            // The disc's alpha falls as exp(-6r²): 1 at the centre, about 0.002 at the edge.
            disc = Draw("VEFX glow disc", (r, x, y) => Mathf.Exp(-6f * r * r));
            // The puff is the disc broken up by two octaves of noise, so no two puffs read alike.
            puff = Draw("VEFX smoke puff", (r, x, y) => Mathf.Clamp01(1f - r * r)
                * (0.55f + 0.3f * Mathf.PerlinNoise(x * 6f, y * 6f) + 0.15f * Mathf.PerlinNoise(x * 13f, y * 13f)));
            Glow = Make(Shader.Find("Legacy Shaders/Particles/Additive"), disc);
            Cloud = Make(Shader.Find("Legacy Shaders/Particles/Alpha Blended"), puff);
        }

        /// <summary>A white square whose alpha is the shape at each pixel's radius from the centre.</summary>
        private static Texture2D Draw(string name, Func<float, float, float, float> alpha)
        {
            Texture2D t = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            t.name = name;
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float u = (x + 0.5f) / Size, v = (y + 0.5f) / Size;
                    float r = Mathf.Min(1f, 2f * Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)));
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, alpha(r, u, v)));
                }
            t.Apply(false, true);
            return t;
        }

        private static Material Make(Shader shader, Texture2D texture)
        {
            if (shader == null) return null;
            Material m = new Material(shader);
            m.mainTexture = texture;
            m.renderQueue = 3000;
            return m;
        }

        public void Dispose()
        {
            if (Glow != null) UnityEngine.Object.Destroy(Glow);
            if (Cloud != null) UnityEngine.Object.Destroy(Cloud);
            UnityEngine.Object.Destroy(disc);
            UnityEngine.Object.Destroy(puff);
        }
    }

    /// <summary>
    /// The materials of the mod's own shaders and the unit cube the splash is marched in. A
    /// shader that cannot be found leaves its material null, and every user copes with that.
    /// </summary>
    internal sealed class VolumeAssets : IDisposable
    {
        internal readonly Material ExoticGlowMaterial = Make("VEFX/ExoticGlow");
        internal readonly Material CompositeMaterial = Make("VEFX/Composite");
        internal readonly Material FrontDepthMaterial = Make("VEFX/FrontDepth");
        internal readonly Material LensMaterial = Make("VEFX/Lens");
        internal readonly Material LensGlowMaterial = Make("VEFX/LensGlow");
        internal readonly Material TintMaterial = Make("VEFX/Tint");
        internal readonly Material SplashMaterial = Make("VEFX/Splash");
        /// <summary>A cube of side 1 about the origin, so a scale of s makes a cube of side s.</summary>
        internal readonly Mesh Cube = new Mesh
        {
            name = "VEFX volume cube",
            vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f),
                new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f),
            },
            triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 },
            bounds = new Bounds(Vector3.zero, Vector3.one),
        };

        private static Material Make(string shader)
        {
            Shader s = Shader.Find(shader);
            return s != null ? new Material(s) : null;
        }

        public void Dispose()
        {
            foreach (Material m in new[] { ExoticGlowMaterial, CompositeMaterial, FrontDepthMaterial, LensMaterial, LensGlowMaterial, TintMaterial, SplashMaterial })
                if (m != null) UnityEngine.Object.Destroy(m);
            UnityEngine.Object.Destroy(Cube);
        }
    }
}
