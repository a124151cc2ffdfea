/*
 * Per-frame lists of lenses, glows and tints are filled by the three register methods and read by
 * PreCull. PreCull rebuilds one shared command buffer on the near camera's AfterForwardAlpha event
 * each time it runs for that camera. Each list is emptied by the first registration of a new
 * frame, and PreCull compares the stored frame numbers so that older entries are never drawn. The
 * three materials are static fields set from outside, and a null material skips its kind of draw.
 * Dispose detaches and releases the buffer, destroys the quad and drops the lists and materials.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VolumetricExplosionFX.Rendering
{
    /// <summary>
    /// Gravitational lensing as a full screen pass on the near camera.  Each registered lens
    /// copies the camera target and redraws it distorted; the tint washes and glows registered
    /// for the same frame are drawn first, so the lenses bend them as they bend the scene.
    /// Nothing is recorded when nothing was registered this frame.
    /// </summary>
    internal static class LensPass
    {
        /// <summary>
        /// Position translates the quad in world space; Shape and Ring are passed to the lens
        /// material unchanged, as _Lens and _LensRing.
        /// </summary>
        internal struct Lens
        {
            public Vector3 Position;
            public Vector4 Shape;
            public Vector4 Ring;
        }

        /// <summary>
        /// Position translates the quad; Shape, Edge and Core reach the glow material as _ExGlow,
        /// _ExEdge and _ExCore.
        /// </summary>
        internal struct Glow
        {
            public Vector3 Position;
            public Vector4 Shape;
            public Color Edge;
            public Color Core;
        }

        /// <summary>
        /// Centre and Radius are packed into one vector for _TsSphere, with xyz as the centre and w
        /// as the radius; the tint quad itself is drawn at the identity transform, not at Centre.
        /// </summary>
        internal struct Tint
        {
            public Vector3 Centre;
            public float Radius;
            public Vector4 Colour;
            public Vector4 Edge;
        }

        private static readonly List<Tint> tints = new List<Tint>();
        /// <summary>
        /// -1 matches no frame count, so no tints are drawn before the first registration.
        /// </summary>
        private static int tintFrame = -1;
        private static readonly int TsSphereId = Shader.PropertyToID("_TsSphere");
        private static readonly int TsTintId = Shader.PropertyToID("_TsTint");
        private static readonly int TsEdgeId = Shader.PropertyToID("_TsEdge");
        private static readonly List<Lens> lenses = new List<Lens>();
        private static readonly List<Glow> glows = new List<Glow>();
        private static int lensFrame = -1, glowFrame = -1;
        private static readonly int GlowShapeId = Shader.PropertyToID("_ExGlow");
        private static readonly int EdgeId = Shader.PropertyToID("_ExEdge");
        private static readonly int CoreId = Shader.PropertyToID("_ExCore");
        /// <summary>
        /// One block is shared by every draw and is cleared before each fill, so values from the
        /// previous item never carry over.
        /// </summary>
        private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private static CommandBuffer buffer;
        /// <summary>
        /// The camera the buffer is currently added to, remembered so it can be removed again when
        /// the near camera changes or on Dispose.
        /// </summary>
        private static Camera attached;
        private static Mesh quad;
        private static readonly int SrcId = Shader.PropertyToID("_VefxLensSrc");
        private static readonly int LensId = Shader.PropertyToID("_Lens");
        private static readonly int RingId = Shader.PropertyToID("_LensRing");

        internal static Material TintMaterial;

        /// <summary>
        /// The first call in a new frame discards the previous frame's tints, and later calls in
        /// that frame append. For example, two calls in frame 10 leave two tints, and one call in
        /// frame 11 then leaves one.
        /// </summary>
        internal static void RegisterTint(Tint tint)
        {
            if (Time.frameCount != tintFrame) { tints.Clear(); tintFrame = Time.frameCount; }
            tints.Add(tint);
        }

        internal static void RegisterGlow(Glow glow)
        {
            if (Time.frameCount != glowFrame) { glows.Clear(); glowFrame = Time.frameCount; }
            glows.Add(glow);
        }

        internal static Material GlowMaterial;

        internal static Material Material;

        internal static void Register(Lens lens)
        {
            if (Time.frameCount != lensFrame) { lenses.Clear(); lensFrame = Time.frameCount; }
            lenses.Add(lens);
        }

        internal static void PreCull(Camera cam)
        {
            // Only the near camera gets the pass; any other camera returns here without touching
            // the buffer.
            if (cam == null || cam != CameraRig.Near)
                return;
            // A kind is drawn only if its material is set and its list was filled this frame, so a
            // list left over from an older frame counts as empty.
            bool drawLenses = Material != null && lensFrame == Time.frameCount && lenses.Count > 0;
            bool drawGlows = GlowMaterial != null && glowFrame == Time.frameCount && glows.Count > 0;
            bool drawTints = TintMaterial != null && tintFrame == Time.frameCount && tints.Count > 0;
            if (!(drawLenses || drawGlows || drawTints))
            {
                // The buffer stays attached but records nothing, so the next frame with work needs
                // no re-add.
                if (buffer != null)
                    buffer.Clear();
                return;
            }
            if (buffer == null)
                buffer = new CommandBuffer { name = "VFXR gravitational lens" };
            // When the near camera changes, the buffer moves from the old camera to the new one.
            if (attached != cam)
            {
                if (attached != null)
                    attached.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, buffer);
                attached = cam;
                cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, buffer);
            }
            else
            {
                // Keep this buffer last on the event, re-adding it if others were added after it.
                var bound = cam.GetCommandBuffers(CameraEvent.AfterForwardAlpha);
                if (bound.Length == 0 || bound[bound.Length - 1] != buffer)
                {
                    cam.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, buffer);
                    cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, buffer);
                }
            }
            // Built once and reused by every draw: four corners from -1 to 1 in x and y at z 0, as
            // two triangles 0-1-2 and 0-2-3.
            if (quad == null)
            {
                quad = new Mesh { name = "VFXR lens quad" };
                quad.vertices = new[] {
                    new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f),
                    new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f) };
                quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                quad.bounds = new Bounds(Vector3.zero, Vector3.one * 200000f);
            }
            // Last frame's commands are dropped and the whole buffer is recorded again from this
            // frame's lists.
            buffer.Clear();
            if (drawGlows || drawTints)
            {
                // Set once for tints and glows; the lens loop binds the target and matrices again
                // itself after each blit.
                buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                buffer.SetViewProjectionMatrices(cam.worldToCameraMatrix, cam.projectionMatrix);
            }
            if (drawTints)
                for (int i = 0; i < tints.Count; i++)
                {
                    Tint t = tints[i];
                    block.Clear();
                    block.SetVector(TsSphereId, new Vector4(t.Centre.x, t.Centre.y, t.Centre.z, t.Radius));
                    block.SetVector(TsTintId, t.Colour);
                    block.SetVector(TsEdgeId, t.Edge);
                    // Each tint is drawn twice with the same block, with shader pass 0 and then
                    // pass 1.
                    buffer.DrawMesh(quad, Matrix4x4.identity, TintMaterial, 0, 0, block);
                    buffer.DrawMesh(quad, Matrix4x4.identity, TintMaterial, 0, 1, block);
                }
            // Drawn before the lenses, so the fields bend the glow as they bend the scene.
            if (drawGlows)
                for (int i = 0; i < glows.Count; i++)
                {
                    Glow g = glows[i];
                    block.Clear();
                    block.SetVector(GlowShapeId, g.Shape);
                    block.SetColor(EdgeId, g.Edge);
                    block.SetColor(CoreId, g.Core);
                    buffer.DrawMesh(quad, Matrix4x4.Translate(g.Position), GlowMaterial, 0, 0, block);
                }
            // Without lenses, the tint and glow draws make up the whole buffer and no temporary
            // texture is taken.
            if (!drawLenses)
                return;
            // A width and height of -1 size the texture to the camera's pixel size; it has no
            // depth buffer.
            buffer.GetTemporaryRT(SrcId, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
            var view = cam.worldToCameraMatrix;
            var proj = cam.projectionMatrix;
            for (int i = 0; i < lenses.Count; i++)
            {
                Lens lens = lenses[i];
                // Each lens copies the current target, including what earlier lenses drew, so
                // lenses stack: the second one bends an image the first has already bent.
                buffer.Blit(BuiltinRenderTextureType.CameraTarget, SrcId);
                // The blit leaves the copy as the render target, so the camera target is bound
                // again before the lens quad is drawn.
                buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                buffer.SetViewProjectionMatrices(view, proj);
                // Exposes the copy to the lens shader under the same _VefxLensSrc id.
                buffer.SetGlobalTexture(SrcId, SrcId);
                block.Clear();
                block.SetVector(LensId, lens.Shape);
                block.SetVector(RingId, lens.Ring);
                buffer.DrawMesh(quad, Matrix4x4.Translate(lens.Position), Material, 0, 0, block);
            }
            buffer.ReleaseTemporaryRT(SrcId);
        }

        /// <summary>
        /// Undoes PreCull's setup, and the materials must be assigned again before anything draws.
        /// The frame counters are kept, so a registration later in the same frame appends to the
        /// emptied list.
        /// </summary>
        internal static void Dispose()
        {
            if (attached != null && buffer != null)
                attached.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, buffer);
            attached = null;
            if (buffer != null) { buffer.Release(); buffer = null; }
            if (quad != null) { UnityEngine.Object.Destroy(quad); quad = null; }
            lenses.Clear();
            glows.Clear();
            tints.Clear();
            Material = null;
            GlowMaterial = null;
            TintMaterial = null;
        }
    }
}
