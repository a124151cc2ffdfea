/*
 * Gives each of up to four cameras a pair of command buffers. The first runs before forward
 * transparent rendering and draws the queued volume meshes into a reduced-size colour target and a
 * front map. The second runs after it, draws any overlay renderers into full-size temporary
 * targets, and blits the volumes over the camera target with the composite material. Each frame,
 * for each camera, Begin must come first to pick the slot, clear both buffers and size the
 * targets; Add then queues volume draws, and End records them. The fields current, after, count
 * and camera carry state from Begin to End, and End resets them. Targets that fail to create raise
 * Failures, and Available turns false after three failures.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VolumetricExplosionFX.Rendering
{
    // Renders the volumes into a reduced-resolution colour target for each
    // camera and composites the result back over the camera target.
    internal sealed class LowResVolumes : System.IDisposable
    {
        private const CameraEvent MarchEvent = CameraEvent.BeforeForwardAlpha;
        private const CameraEvent CompositeEvent = CameraEvent.AfterForwardAlpha;
        private static readonly int SpreadId = Shader.PropertyToID("_VefxCompositeSpread");
        private static readonly int FrontId = Shader.PropertyToID("_VefxLowResFront");
        private static readonly int OverlayId = Shader.PropertyToID("_VefxOverlay");
        private static readonly int OverlayOnId = Shader.PropertyToID("_VefxOverlayOn");
        private static readonly int OverlayZId = Shader.PropertyToID("_VefxOverlayZ");
        private static readonly int CloudDistId = Shader.PropertyToID("_VefxCloudDist");
        private static readonly int FrontFallbackId = Shader.PropertyToID("_VefxFrontFallback");
        private static readonly int DeckLoId = Shader.PropertyToID("_VefxDeckLo");
        private static readonly int DeckHiId = Shader.PropertyToID("_VefxDeckHi");
        private static readonly int CloudOccId = Shader.PropertyToID("_VefxCloudOcc");
        private static readonly int CloudLoId = Shader.PropertyToID("_VefxCloudLo");
        private static readonly int CloudHiId = Shader.PropertyToID("_VefxCloudHi");
        private static readonly int EyeUpId = Shader.PropertyToID("_VefxEyeUp");
        private static readonly int PlanetRadiusId = Shader.PropertyToID("_VefxPlanetRadius");
        private static readonly int FrustumId = Shader.PropertyToID("_VefxFrustum");
        private static readonly int OverlayCentreId = Shader.PropertyToID("_VefxOverlayCentre");
        /// <summary>
        /// End pushes these globals into the march buffer only while CloudOcclusion was set at
        /// Begin.
        /// </summary>
        internal bool CloudDistance;
        internal Vector4 DeckLo, DeckHi;
        internal bool CloudOcclusion;
        internal Vector4 CloudLo, CloudHi;
        internal Vector4 EyeUp;
        internal float PlanetRadius;

        // World-space vectors to the four corners of the view, one per row.
        private Matrix4x4 frustum;
        /// <summary>
        /// Holds the frustum corners at distance 1 in camera space, as filled by
        /// CalculateFrustumCorners.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];

        // Which cameras carry a volume pass. Each camera keeps its own pair of
        // command buffers and targets, torn down in Detach.
        private readonly Camera[] cameras = new Camera[4];
        private readonly CommandBuffer[] marches = new CommandBuffer[4];
        private readonly CommandBuffer[] composites = new CommandBuffer[4];
        private readonly RenderTexture[] images = new RenderTexture[4];
        private readonly RenderTexture[] frontImages = new RenderTexture[4];
        /// <summary>
        /// Begin clamps this to 1..4, and End reads it to choose the composite spread.
        /// </summary>
        private int divisor = 2;
        private readonly RenderTargetIdentifier[] mrt = new RenderTargetIdentifier[2];

        // Renderers redrawn into an overlay target for the composite; null,
        // disabled or inactive entries are skipped.
        internal IList<Renderer> Overlays;
        private readonly MaterialPropertyBlock overlayBlock = new MaterialPropertyBlock();
        private readonly List<Material> overlayMaterials = new List<Material>();
        internal Mesh OverlayBox;
        /// <summary>
        /// Caps the volume draws queued between Begin and End; Add drops any past 64.
        /// </summary>
        private const int Capacity = 64;
        private readonly Mesh[] meshes = new Mesh[Capacity];
        private readonly Matrix4x4[] matrices = new Matrix4x4[Capacity];
        private readonly Material[] materials = new Material[Capacity];
        private readonly MaterialPropertyBlock[] blocks = new MaterialPropertyBlock[Capacity];
        private readonly float[] depths = new float[Capacity];
        private readonly bool[] fronts = new bool[Capacity];
        /// <summary>
        /// End fills this with indices into the arrays above, sorted far to near.
        /// </summary>
        private readonly int[] order = new int[Capacity];
        internal int Failures;     // render targets that failed to create
        private readonly Material composite;
        /// <summary>
        /// These are the buffers of the camera picked in Begin; a null here makes Add and End
        /// record nothing.
        /// </summary>
        private CommandBuffer current;
        private CommandBuffer after;
        private RenderTexture image;
        private RenderTexture frontImage;
        private int count;
        private Vector3 eye;
        private Vector3 eyeForward;
        private Camera camera;
        private bool occluding;
        private GameObject frontDepth;
        private Mesh frontDepthMesh;
        private Renderer frontDepthRenderer;
        // When set, a full-screen triangle drawn with this material follows the
        // camera in place of the composite's front blit.
        internal Material FrontDepthMaterial;

        private void ShowFrontDepth(Camera cam, bool on)
        {
            if (FrontDepthMaterial == null) return;
            // The object is built lazily on the first request to show it; a hide request before
            // then does nothing.
            if (frontDepth == null)
            {
                if (!on) return;
                frontDepth = new GameObject("VEFX front depth");
                frontDepth.layer = EffectLayer.Value;
                frontDepthMesh = new Mesh();
                frontDepthMesh.name = "VEFX front depth";
                // One triangle spanning -1..3 in x and y covers the whole -1..1 square, so a
                // shader that outputs these positions directly fills the screen.
                frontDepthMesh.vertices = new Vector3[]
                {
                    new Vector3(-1f, -1f, 0f), new Vector3(3f, -1f, 0f),
                    new Vector3(-1f, 3f, 0f),
                };
                frontDepthMesh.triangles = new int[] { 0, 1, 2 };
                // The bounds are very large so frustum culling does not drop the triangle.
                frontDepthMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2.0e7f);
                frontDepth.AddComponent<MeshFilter>().sharedMesh = frontDepthMesh;
                frontDepthRenderer = frontDepth.AddComponent<MeshRenderer>();
                frontDepthRenderer.sharedMaterial = FrontDepthMaterial;
                frontDepthRenderer.shadowCastingMode = ShadowCastingMode.Off;
                frontDepthRenderer.receiveShadows = false;
                // Sits one below Unity's Transparent queue (3000), so the triangle draws after
                // opaque geometry and before transparent objects.
                FrontDepthMaterial.renderQueue = 2999;
            }
            frontDepthRenderer.enabled = on;
            if (on && cam != null) frontDepth.transform.position = cam.transform.position;
        }

        internal void HideFrontDepth() { ShowFrontDepth(null, false); }

        internal LowResVolumes(Material compositeMaterial) { composite = compositeMaterial; }

        /// <summary>
        /// Returns false when there is no composite material or once three target creations have
        /// failed; this class never resets Failures.
        /// </summary>
        internal bool Available { get { return composite != null && Failures < 3; } }

        /// <summary>
        /// Every early return leaves current null, so later Add and End calls record nothing for
        /// this camera this frame.
        /// </summary>
        internal void Begin(Camera cam, int resolutionDivisor)
        {
            current = null;
            after = null;
            count = 0;
            divisor = Mathf.Clamp(resolutionDivisor, 1, 4);
            camera = cam;
            if (composite == null || cam == null) return;
            eye = cam.transform.position;
            eyeForward = cam.transform.forward;

            // The camera already carrying this pair, else the first free slot.
            int slot = -1;
            int free = -1;
            for (int index = 0; index < cameras.Length; index++)
            {
                if (cameras[index] == cam) { slot = index; break; }
                // A slot counts as free if it has no camera or no buffer, for example after Detach
                // or once its camera has been destroyed.
                if (free < 0 && (cameras[index] == null || marches[index] == null)) free = index;
            }
            if (slot < 0)
            {
                if (free < 0) return;
                slot = free;
                // Clears whatever the reused slot still holds before the new camera takes it.
                Detach(slot);
                cameras[slot] = cam;
                marches[slot] = new CommandBuffer { name = "VEFX reduced-resolution volumes" };
                composites[slot] = new CommandBuffer { name = "VEFX volumes composite" };
                cam.AddCommandBuffer(MarchEvent, marches[slot]);
                cam.AddCommandBuffer(CompositeEvent, composites[slot]);
            }
            current = marches[slot];
            after = composites[slot];
            current.Clear();
            after.Clear();

            // Ceiling division keeps the last row covered: a height of 1081 with divisor 2 gives
            // (1081 + 1) / 2 = 541.
            int width = Mathf.Max(1, (cam.pixelWidth + divisor - 1) / divisor);
            int height = Mathf.Max(1, (cam.pixelHeight + divisor - 1) / divisor);
            image = Sized(ref images[slot], width, height, FilterMode.Bilinear);
            frontImage = Sized(ref frontImages[slot], width, height, FilterMode.Point);
            // On creation failure the slot's targets are freed so the next Begin retries, and
            // current is cleared so this frame draws nothing.
            if (!image.IsCreated() || !frontImage.IsCreated())
            {
                Failures++;
                Free(images[slot]); images[slot] = null;
                Free(frontImages[slot]); frontImages[slot] = null;
                image = null; frontImage = null; current = null; after = null;
                return;
            }
            occluding = CloudOcclusion;
            if (occluding)
            {
                cam.CalculateFrustumCorners(new Rect(0f, 0f, 1f, 1f), 1f,
                    Camera.MonoOrStereoscopicEye.Mono, corners);
                for (int row = 0; row < 4; row++)
                {
                    // TransformVector applies rotation and scale only, so each row is a direction
                    // from the eye, not a point.
                    Vector3 world = cam.transform.TransformVector(corners[row]);
                    frustum.SetRow(row, new Vector4(world.x, world.y, world.z, 0f));
                }
            }
        }

        // Release a render target: Destroy in play mode, DestroyImmediate otherwise.
        private static void Free(RenderTexture rt)
        {
            rt.Release();
            if (Application.isPlaying) Object.Destroy(rt); else Object.DestroyImmediate(rt);
        }

        /// <summary>
        /// Keeps rt when its size matches and it is still created; otherwise frees it and makes a
        /// new half-float target. Callers must still check IsCreated, because Create can fail.
        /// </summary>
        private static RenderTexture Sized(ref RenderTexture rt, int w, int h, FilterMode filter)
        {
            if (rt != null && (rt.width != w || rt.height != h || !rt.IsCreated()))
            { Free(rt); rt = null; }
            if (rt == null)
            {
                rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGBHalf);
                rt.filterMode = filter;
                rt.wrapMode = TextureWrapMode.Clamp;
                rt.name = "VEFX volumes";
                rt.Create();
            }
            return rt;
        }

        /// <summary>
        /// Ignored outside a successful Begin, on a null mesh or material, or once 64 draws are
        /// queued.
        /// </summary>
        internal void Add(Mesh mesh, Matrix4x4 matrix, Material material, MaterialPropertyBlock properties)
        {
            if (current == null || mesh == null || material == null || count >= Capacity) return;
            meshes[count] = mesh;
            matrices[count] = matrix;
            materials[count] = material;
            blocks[count] = properties;
            // Stores the squared distance from the eye to the matrix's translation. It is used for
            // ordering and, for front volumes, for the fallback distance.
            depths[count] = (new Vector3(matrix.m03, matrix.m13, matrix.m23) - eye).sqrMagnitude;
            // Volumes whose material has VEFX_SIM enabled count as front volumes and also write
            // the front map.
            fronts[count] = material.IsKeywordEnabled("VEFX_SIM");
            count++;
        }

        internal void End()
        {
            if (current != null)
            {
                current.SetGlobalFloat(CloudOccId, occluding ? 1f : 0f);
                if (occluding)
                {
                    current.SetGlobalFloat(CloudDistId, CloudDistance ? 1f : 0f);
                    current.SetGlobalVector(CloudLoId, CloudLo);
                    current.SetGlobalVector(CloudHiId, CloudHi);
                    current.SetGlobalVector(DeckLoId, DeckLo);
                    current.SetGlobalVector(DeckHiId, DeckHi);
                    current.SetGlobalVector(EyeUpId, EyeUp);
                    current.SetGlobalVector(PlanetRadiusId, new Vector4(PlanetRadius, 0f, 0f, 0f));
                    current.SetGlobalMatrix(FrustumId, frustum);
                    // Finds the distance to the nearest front volume: a squared distance of 2500
                    // gives 50, and 0 is used when none is queued.
                    float nearestFront = float.MaxValue;
                    for (int index = 0; index < count; index++)
                        if (fronts[index] && depths[index] < nearestFront) nearestFront = depths[index];
                    current.SetGlobalFloat(FrontFallbackId,
                        nearestFront < float.MaxValue ? Mathf.Sqrt(nearestFront) : 0f);
                }
            }
            if (current != null && after != null && count > 0)
            {
                // Draw far to near. Front volumes also write the front map through
                // the MRT; the rest draw into the colour target alone.
                for (int step = 0; step < count; step++)
                {
                    int held = step;
                    // Insertion sort on descending squared distance: depths 4, 9 and 1 for items
                    // 0, 1 and 2 give the order 1, 0, 2.
                    while (held > 0 && depths[order[held - 1]] < depths[step])
                    { order[held] = order[held - 1]; held--; }
                    order[held] = step;
                }
                bool anyFront = false;
                for (int index = 0; index < count; index++) anyFront |= fronts[index];
                bool frontOcc = anyFront && occluding;
                mrt[0] = image;
                mrt[1] = frontImage;
                // The front map is only cleared when some front volume will write into it.
                if (anyFront)
                {
                    current.SetRenderTarget(frontImage);
                    current.ClearRenderTarget(false, true, Color.clear);
                }
                current.SetRenderTarget(image);
                current.ClearRenderTarget(false, true, Color.clear);
                bool usingMrt = false;
                for (int step = 0; step < count; step++)
                {
                    int index = order[step];
                    // Targets are switched only when the kind of volume changes, so a run of one
                    // kind shares a single target setup.
                    if (fronts[index] != usingMrt)
                    {
                        usingMrt = fronts[index];
                        if (usingMrt) current.SetRenderTarget(mrt, image);
                        else current.SetRenderTarget(image);
                    }
                    current.DrawMesh(meshes[index], matrices[index], materials[index], 0, 0, blocks[index]);
                }
                if (anyFront)
                {
                    current.SetGlobalTexture(FrontId, frontImage);
                    // Without the front depth triangle, the march buffer itself blits the volumes
                    // over the camera target with composite pass 1.
                    if (FrontDepthMaterial == null)
                        current.Blit(image, BuiltinRenderTextureType.CameraTarget, composite, 1);
                }
                ShowFrontDepth(camera, anyFront);
                // Overrides the occlusion flag for the composite so occlusion applies there only
                // when front volumes are present.
                after.SetGlobalFloat(CloudOccId, frontOcc ? 1f : 0f);

                // Overlay renderers are redrawn into a colour target and a depth
                // target that the composite reads, created on the first visible one.
                bool overlaying = false;
                if (anyFront && Overlays != null)
                {
                    for (int index = 0; index < Overlays.Count; index++)
                    {
                        Renderer renderer = Overlays[index];
                        if (renderer == null || !renderer.enabled
                            || !renderer.gameObject.activeInHierarchy) continue;
                        if (!overlaying)
                        {
                            overlaying = true;
                            // A size of -1 means the camera's full pixel size, unlike the reduced
                            // volume targets.
                            after.GetTemporaryRT(OverlayId, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
                            after.GetTemporaryRT(OverlayZId, -1, -1, 0, FilterMode.Point, RenderTextureFormat.RFloat);
                            after.SetRenderTarget(OverlayZId);
                            // Cleared to a large depth so untouched pixels read as
                            // holding no overlay.
                            after.ClearRenderTarget(false, true, new Color(1.0e7f, 0f, 0f, 0f));
                            after.SetRenderTarget(OverlayId);
                            after.ClearRenderTarget(false, true, Color.clear);
                        }
                        // Draws each submesh with its own material using shader pass 0, skipping
                        // null materials.
                        renderer.GetSharedMaterials(overlayMaterials);
                        int passes = overlayMaterials.Count;
                        after.SetRenderTarget(OverlayId);
                        for (int slot = 0; slot < passes; slot++)
                            if (overlayMaterials[slot] != null)
                                after.DrawRenderer(renderer, overlayMaterials[slot], slot, 0);
                        after.SetRenderTarget(OverlayZId);
                        // Depth of every submesh, at least one.
                        for (int slot = 0; slot < Mathf.Max(passes, 1); slot++)
                            after.DrawRenderer(renderer, composite, slot, 2);

                        // A box around the renderer's bounds, carrying the view
                        // depth of its centre.
                        if (OverlayBox != null)
                        {
                            // The box is centred on the bounds and scaled by their extents, which
                            // are half their size.
                            Bounds bounds = renderer.bounds;
                            // The view depth is measured along the camera's forward and is at
                            // least 0.01; a centre 20 units ahead and 5 to the side gives 20.
                            overlayBlock.SetFloat(OverlayCentreId,
                                Mathf.Max(Vector3.Dot(bounds.center - eye, eyeForward), 0.01f));
                            after.DrawMesh(OverlayBox,
                                Matrix4x4.TRS(bounds.center, Quaternion.identity, bounds.extents),
                                composite, 0, 3, overlayBlock);
                        }
                    }
                }
                after.SetGlobalFloat(OverlayOnId, overlaying ? 1f : 0f);
                if (overlaying)
                {
                    after.SetGlobalTexture(OverlayId, OverlayId);
                    after.SetGlobalTexture(OverlayZId, OverlayZId);
                }
                // A full-resolution target takes a wider composite spread than a
                // reduced one.
                after.SetGlobalFloat(SpreadId, divisor == 1 ? 1.25f : 0.6f);
                // Composite pass 0 runs whenever any volume was queued, with or without front
                // volumes or overlays.
                after.Blit(image, BuiltinRenderTextureType.CameraTarget, composite, 0);
                if (overlaying)
                {
                    after.ReleaseTemporaryRT(OverlayId);
                    after.ReleaseTemporaryRT(OverlayZId);
                }
            }
            else
            {
                // Nothing was recorded this frame, so the front depth triangle is hidden.
                ShowFrontDepth(null, false);
            }
            // Drops references to the queued meshes, materials and blocks so they are not held
            // until the next frame; the next Add overwrites the matrices and depths.
            for (int slot = 0; slot < count; slot++) { meshes[slot] = null; materials[slot] = null; blocks[slot] = null; }
            overlayMaterials.Clear();
            current = null;
            after = null;
            count = 0;
            camera = null;
        }

        /// <summary>
        /// Removes the slot's buffers from its camera before releasing them, then frees its
        /// targets; an empty slot passes through unchanged.
        /// </summary>
        private void Detach(int slot)
        {
            if (marches[slot] != null)
            {
                if (cameras[slot] != null) cameras[slot].RemoveCommandBuffer(MarchEvent, marches[slot]);
                marches[slot].Release();
                marches[slot] = null;
            }
            if (composites[slot] != null)
            {
                if (cameras[slot] != null) cameras[slot].RemoveCommandBuffer(CompositeEvent, composites[slot]);
                composites[slot].Release();
                composites[slot] = null;
            }
            if (images[slot] != null) { Free(images[slot]); images[slot] = null; }
            if (frontImages[slot] != null) { Free(frontImages[slot]); frontImages[slot] = null; }
            cameras[slot] = null;
        }

        public void Dispose()
        {
            for (int index = 0; index < cameras.Length; index++) Detach(index);
            current = null;
            after = null;
            if (frontDepth != null)
            {
                if (Application.isPlaying) Object.Destroy(frontDepth);
                else Object.DestroyImmediate(frontDepth);
                frontDepth = null;
            }
            if (frontDepthMesh != null)
            {
                if (Application.isPlaying) Object.Destroy(frontDepthMesh);
                else Object.DestroyImmediate(frontDepthMesh);
                frontDepthMesh = null;
            }
        }
    }
}
