// Stand-in for the Unity engine: renderers, cameras, materials and shaders, with no drawing (no Unity code).
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    // The namespace is imported by the game; nothing in it is used.
    internal static class NamespacePlaceholder { }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
    }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public int sortingOrder { get; set; }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.values.Clear();
            foreach (var kv in block.values) dest.values[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock src)
        {
            block.values.Clear();
            if (src != null) foreach (var kv in src.values) block.values[kv.Key] = kv.Value;
        }

        // World-space box of the local box, through the transform.
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds();
                var t = transform;
                var mn = local.min; var mx = local.max;
                var b = new Bounds(t.TransformPoint(mn), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
                return b;
            }
        }
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        internal override Bounds LocalBounds()
        {
            if (sprite == null) return base.LocalBounds();
            var b = sprite.bounds;
            var c = b.center;
            if (flipX) c.x = -c.x;
            b.center = c;
            return b;
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => System.Array.Resize(ref points, System.Math.Max(0, value)); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        /// <summary>
        /// The body is empty because this stub keeps no trail points, whereas Unity's Clear removes
        /// all points of the trail.
        /// </summary>
        public void Clear() { }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? mesh.bounds : base.LocalBounds();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                verts = (Vector3[])(value ?? new Vector3[0]).Clone();
                if (verts.Length == 0) { bounds = default; return; }
                var b = new Bounds(verts[0], Vector3.zero);
                foreach (var v in verts) b.Encapsulate(v);
                bounds = b;
            }
        }
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
    }

    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // Settings live on the system; the module structs are views onto it, as in Unity.
        internal bool loop = true, playOnAwake = true;
        internal float duration = 5f;
        internal MinMaxCurve startLifetime = 5f, startSize = 1f, startSpeed = 5f, rateOverTime = 10f, noiseStrength = 1f;
        internal MinMaxCurve velX, velY, velZ;
        internal MinMaxGradient startColor = Color.white, lifetimeColor = Color.white;
        internal ParticleSystemSimulationSpace simulationSpace, velocitySpace;
        internal int maxParticles = 1000;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal Vector3 shapeScale = Vector3.one;
        internal bool velocityEnabled, colorEnabled, noiseEnabled;
        internal float noiseFrequency = 0.5f;
        /// <summary>
        /// Only Play and Stop change this flag, and playOnAwake is only stored, whereas Unity
        /// starts a system that has playOnAwake set when it awakes; no particles are simulated
        /// either way.
        /// </summary>
        internal bool playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);

        public void Play() => playing = true;
        /// <summary>
        /// Both arguments are ignored, whereas in Unity withChildren also stops child systems and
        /// StopEmittingAndClear removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => playing = false;

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.velX; set => s.velX = value; }
            public MinMaxCurve y { get => s.velY; set => s.velY = value; }
            public MinMaxCurve z { get => s.velZ; set => s.velZ = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.lifetimeColor; set => s.lifetimeColor = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
        }
    }

    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public float aspect => PixelWidth / (float)PixelHeight;
        int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        // There is no renderer: a render clears the target to the background colour.
        public void Render() { if (targetTexture != null) targetTexture.Fill(backgroundColor); }

        /// <summary>
        /// This is always an orthographic mapping from orthographicSize, even when orthographic is
        /// false, where Unity projects in perspective; ViewportToWorldPoint below mirrors it.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var local = transform.InverseTransformPoint(p);
            float h = orthographicSize, w = h * aspect;
            return new Vector3(local.x / (2f * w) + 0.5f, local.y / (2f * h) + 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            return new Vector3(v.x * PixelWidth, v.y * PixelHeight, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float h = orthographicSize, w = h * aspect;
            return transform.TransformPoint(new Vector3((v.x - 0.5f) * 2f * w, (v.y - 0.5f) * 2f * h, v.z));
        }

        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(new Vector3(s.x / PixelWidth, s.y / PixelHeight, s.z));
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
        static Dictionary<string, Shader> byName;

        public static Shader Find(string name)
        {
            if (byName == null)
            {
                byName = new Dictionary<string, Shader>();
                foreach (var s in Resources.LoadAll<Shader>("")) if (!byName.ContainsKey(s.name)) byName[s.name] = s;
            }
            return byName.TryGetValue(name, out var found) && found ? found : null;
        }

        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static void SetGlobalColor(string name, Color value) => globals[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;
        internal static void ResetGlobals() => globals.Clear();
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; mainTexture = source.mainTexture; name = source.name;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
        }
        internal Shader shader;
        public Texture mainTexture { get; set; }
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
    }
}
