// Stand-in for the engine's cameras, renderers, materials, meshes, textures, lights, sound and
// command buffers: each keeps what is set on it (a command buffer records its commands by name),
// and nothing is drawn or played.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public enum FilterMode { Point, Bilinear }
	public enum TextureWrapMode { Repeat, Clamp }
	public enum TextureFormat { RGBA32 }
	public enum RenderTextureFormat { DefaultHDR, ARGBHalf, RFloat }
	public enum LineAlignment { View }
	public enum LineTextureMode { Stretch }
	public enum AudioRolloffMode { Logarithmic }
	[Flags] public enum DepthTextureMode { Depth = 1 }

	public sealed class Camera : Behaviour
	{
		public delegate void CameraCallback(Camera cam);
		public enum MonoOrStereoscopicEye { Mono }

		public static CameraCallback onPreCull;
		public static CameraCallback onPostRender;
		readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
		Matrix4x4? view;

		public float fieldOfView { get; set; } = 60f;
		public float aspect { get; set; } = 16f / 9f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public int pixelWidth { get; set; } = 1920;
		public int pixelHeight { get; set; } = 1080;
		public bool orthographic { get; set; }
		public RenderTexture targetTexture { get; set; }
		public DepthTextureMode depthTextureMode { get; set; }

		public static Camera[] allCameras
		{
			get { return Array.FindAll(FindObjectsOfType<Camera>(), c => c.enabled); }
		}

		/// <summary>
		/// Returns the first enabled camera whatever its tag, where Unity's returns the first
		/// enabled one tagged MainCamera.
		/// </summary>
		public static Camera main { get { Camera[] all = allCameras; return all.Length > 0 ? all[0] : null; } }

		// The view looks down -z in camera space, as the engine's does.
		public Matrix4x4 worldToCameraMatrix
		{
			get
			{
				if (view.HasValue) return view.Value;
				Quaternion back = Quaternion.Inverse(transform.rotation);
				return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.Rotate(back) * Matrix4x4.Translate(-transform.position);
			}
			set { view = value; }
		}

		public void ResetWorldToCameraMatrix() { view = null; }

		/// <summary>
		/// Always perspective and ignores orthographic, which in Unity switches to an orthographic
		/// projection; nor can it be set, as Unity's can.
		/// </summary>
		public Matrix4x4 projectionMatrix { get { return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); } }

		/// <summary>
		/// viewport and eye are ignored, so the corners always span the full view, where Unity
		/// shrinks them to the viewport rect.
		/// </summary>
		public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
		{
			float h = z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), w = h * aspect;
			outCorners[0] = new Vector3(-w, -h, z);
			outCorners[1] = new Vector3(-w, h, z);
			outCorners[2] = new Vector3(w, h, z);
			outCorners[3] = new Vector3(w, -h, z);
		}

		List<CommandBuffer> At(CameraEvent evt)
		{
			List<CommandBuffer> list;
			if (!buffers.TryGetValue(evt, out list)) buffers[evt] = list = new List<CommandBuffer>();
			return list;
		}

		public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { At(evt).Add(buffer); }
		public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { At(evt).Remove(buffer); }
		public CommandBuffer[] GetCommandBuffers(CameraEvent evt) { return At(evt).ToArray(); }
	}

	public sealed class Shader : Object
	{
		static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

		// Every shader is taken as present: the stand-in draws none of them.
		public static Shader Find(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			Shader s;
			if (!shaders.TryGetValue(name, out s) || s == null) shaders[name] = s = new Shader { name = name };
			return s;
		}

		public static int PropertyToID(string name)
		{
			int id;
			if (!ids.TryGetValue(name, out id)) ids[name] = id = ids.Count + 1;
			return id;
		}
	}

	public sealed class Material : Object
	{
		public Material(Shader shader) { this.shader = shader; name = shader.name; renderQueue = 2000; }
		public Material(Material source) : this(source.shader) { mainTexture = source.mainTexture; renderQueue = source.renderQueue; }
		public Shader shader { get; private set; }
		public Texture mainTexture { get; set; }
		public int renderQueue { get; set; }
		// No shader keyword is ever enabled on the stand-in's materials.
		public bool IsKeywordEnabled(string keyword) { return false; }
	}

	public sealed class MaterialPropertyBlock
	{
		readonly Dictionary<int, object> values = new Dictionary<int, object>();
		public void Clear() { values.Clear(); }
		public void SetColor(int nameID, Color value) { values[nameID] = value; }
		public void SetFloat(int nameID, float value) { values[nameID] = value; }
		public void SetVector(int nameID, Vector4 value) { values[nameID] = value; }
	}

	public sealed class Mesh : Object
	{
		public Vector3[] vertices { get; set; }
		public int[] triangles { get; set; }
		public Bounds bounds { get; set; }
	}

	public class Texture : Object
	{
		public virtual int width { get; protected set; }
		public virtual int height { get; protected set; }
		public FilterMode filterMode { get; set; }
		public TextureWrapMode wrapMode { get; set; }
	}

	public sealed class Texture2D : Texture
	{
		readonly Color[] pixels;
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
		{
			this.width = width;
			this.height = height;
			pixels = new Color[width * height];
		}
		public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
		/// <summary>
		/// Does nothing; Unity uploads the pixels to the GPU here.
		/// </summary>
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
	}

	public sealed class RenderTexture : Texture
	{
		bool created;
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
		public bool Create() { created = true; return true; }
		public bool IsCreated() { return created && !destroyed; }
		public void Release() { created = false; }
	}

	public static class RenderSettings
	{
		public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
	}

	public class Renderer : Component
	{
		MaterialPropertyBlock block;
		public bool enabled { get; set; } = true;
		public Material[] sharedMaterials { get; set; } = new Material[0];
		public Material sharedMaterial
		{
			get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
			set { sharedMaterials = new[] { value }; }
		}
		public ShadowCastingMode shadowCastingMode { get; set; }
		public bool receiveShadows { get; set; }
		public LightProbeUsage lightProbeUsage { get; set; }
		public ReflectionProbeUsage reflectionProbeUsage { get; set; }
		/// <summary>
		/// Built from the transform's position and lossy scale, not from the mesh or particles as
		/// Unity's world bounds are.
		/// </summary>
		public Bounds bounds { get { return new Bounds(transform.position, transform.lossyScale); } }
		public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(sharedMaterials); }
		public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties; }
	}

	public sealed class MeshRenderer : Renderer { }
	public sealed class TrailRenderer : Renderer { }

	public sealed class Collider : Component { }

	public sealed class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }
	}

	public sealed class LineRenderer : Renderer
	{
		Vector3[] points = new Vector3[0];
		public bool useWorldSpace { get; set; }
		public int numCapVertices { get; set; }
		public LineTextureMode textureMode { get; set; }
		public LineAlignment alignment { get; set; }
		public Color startColor { get; set; }
		public Color endColor { get; set; }
		public float startWidth { get; set; }
		public float endWidth { get; set; }
		public int positionCount { get { return points.Length; } set { Array.Resize(ref points, value); } }
		public void SetPositions(Vector3[] positions) { Array.Copy(positions, points, Math.Min(positions.Length, points.Length)); }
		public Vector3 GetPosition(int index) { return points[index]; }
	}

	public sealed class Light : Behaviour
	{
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
		public float range { get; set; } = 10f;
	}

	public sealed class AudioClip : Object
	{
		float[] samples;
		int frequency;
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
		{
			return new AudioClip { name = name, samples = new float[lengthSamples * channels], frequency = frequency };
		}
		public float length { get { return samples.Length / (float)frequency; } }
		public bool SetData(float[] data, int offsetSamples)
		{
			Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
			return true;
		}
	}

	public sealed class AudioSource : Behaviour
	{
		public AudioClip clip { get; set; }
		public bool loop { get; set; }
		public bool playOnAwake { get; set; }
		public float spatialBlend { get; set; }
		public float dopplerLevel { get; set; }
		public AudioRolloffMode rolloffMode { get; set; }
		public float minDistance { get; set; }
		public float maxDistance { get; set; }
		public float volume { get; set; }
		public float pitch { get; set; }
		public int priority { get; set; }
		public float time { get; set; }
		public bool isPlaying { get; private set; }
		// How many one-shots have been started, so a reader can count them.
		public int oneShots { get; private set; }
		/// <summary>
		/// isPlaying stays true until Stop, where Unity clears it when a non-looping clip ends.
		/// </summary>
		public void Play() { isPlaying = clip != null; }
		public void Stop() { isPlaying = false; }
		public void PlayOneShot(AudioClip clip, float volumeScale) { oneShots++; }
	}
}

namespace UnityEngine.Rendering
{
	public enum CameraEvent { BeforeForwardAlpha, AfterForwardAlpha }
	public enum BuiltinRenderTextureType { CameraTarget }
	public enum ShadowCastingMode { Off, On }
	public enum LightProbeUsage { Off, BlendProbes }
	public enum ReflectionProbeUsage { Off, BlendProbes }

	public struct RenderTargetIdentifier
	{
		readonly object target;
		RenderTargetIdentifier(object target) { this.target = target; }
		public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type); }
		public static implicit operator RenderTargetIdentifier(Texture tex) { return new RenderTargetIdentifier(tex); }
		public static implicit operator RenderTargetIdentifier(int nameID) { return new RenderTargetIdentifier(nameID); }
		public override string ToString() { return target is Texture ? ((Texture)target).name : Convert.ToString(target); }
	}

	public sealed class CommandBuffer
	{
		public sealed class Command
		{
			public string Name;
			public object[] Args;
		}

		public string name { get; set; }
		public readonly List<Command> Commands = new List<Command>();

		void Record(string command, params object[] args) { Commands.Add(new Command { Name = command, Args = args }); }

		public void Clear() { Commands.Clear(); }
		public void Release() { Commands.Clear(); }
		public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { Record("Blit", source, dest); }
		public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) { Record("Blit", source, dest, mat, pass); }
		public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { Record("ClearRenderTarget", clearDepth, clearColor, backgroundColor); }
		public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { Record("DrawMesh", mesh, matrix, material, submeshIndex, shaderPass, properties); }
		public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { Record("DrawRenderer", renderer, material, submeshIndex, shaderPass); }
		public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) { Record("GetTemporaryRT", nameID, width, height); }
		public void ReleaseTemporaryRT(int nameID) { Record("ReleaseTemporaryRT", nameID); }
		public void SetGlobalFloat(int nameID, float value) { Record("SetGlobalFloat", nameID, value); }
		public void SetGlobalMatrix(int nameID, Matrix4x4 value) { Record("SetGlobalMatrix", nameID, value); }
		public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { Record("SetGlobalTexture", nameID, value); }
		public void SetGlobalVector(int nameID, Vector4 value) { Record("SetGlobalVector", nameID, value); }
		public void SetRenderTarget(RenderTargetIdentifier rt) { Record("SetRenderTarget", rt); }
		public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) { Record("SetRenderTarget", colors, depth); }
		public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { Record("SetViewProjectionMatrices", view, proj); }
	}
}
