// Stand-in for UnityEngine's rendering types: shaders, materials, renderers, meshes,
// textures kept as CPU pixels, sprites, lights, lines, gradients and particle colours.
// Nothing is drawn; values are kept, and Blit/ReadPixels really copy pixels.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        private Shader(string name)
        {
            this.name = name;
        }

        // Same name, same id, for the whole run.
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                id = Ids.Count + 1;
                Ids[name] = id;
            }
            return id;
        }

        // The callers ask only for built-in shaders, which are always found.
        public static Shader Find(string name) => new Shader(name);
    }

    // Properties live in two small dictionaries; a property exists once declared or set.
    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        // Every shader declares these three.
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
            _colors["_Color"] = Color.white;
            _colors["_EmissionColor"] = Color.black;
            _textures["_MainTex"] = null;
        }

        // An independent copy of the source.
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
            _textures = new Dictionary<string, Texture>(source._textures);
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        /// <summary>
        /// Unity answers this from the shader alone, so setting a name the shader lacks does not
        /// make it true there. Here it does, and the three names the constructor adds are true for
        /// every shader.
        /// </summary>
        public bool HasProperty(string name) => _colors.ContainsKey(name) || _textures.ContainsKey(name);

        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default;

        public void SetColor(string name, Color value) => _colors[name] = value;

        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) ? t : null;

        public void SetTexture(string name, Texture value) => _textures[name] = value;
    }

    // Per-renderer colour overrides.
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => _colors[nameID] = value;

        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color c) ? c : default;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _colors.Clear();
            foreach (KeyValuePair<int, Color> pair in other._colors)
            {
                _colors[pair.Key] = pair.Value;
            }
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;

        // A copy of the slots: edits count only once assigned back.
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        // The first slot; the callers give renderers a single one.
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        // Only ever set here, so the renderer's own copy that reading makes in Unity is not needed.
        public Material material
        {
            set => sharedMaterial = value;
        }

        // The values are copied in; null removes every override.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                _block = null;
                return;
            }
            var block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
            _block = block;
        }

        // Asked only of a renderer that has a block.
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(_block);

        public bool HasPropertyBlock() => _block != null;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat
    }

    public enum FilterMode
    {
        Bilinear
    }

    // Pixels are kept row by row from the bottom-left, as Color32.
    public class Texture : Object
    {
        internal Color32[] pixels;

        internal Texture()
        {
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        internal void Allocate(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The textureFormat and mipChain arguments are ignored. Pixels are always stored as
            // Color32 and no mip levels are made, unlike Unity, which builds the texture in the
            // given format and with a mip chain when asked.
            Allocate(width, height);
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        /// <summary>
        /// Any array length is accepted, and width and height stay as they were. Unity rejects an
        /// array whose length is not width times height.
        /// </summary>
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        // Copies a block of RenderTexture.active to (destX, destY); the callers stay inside both.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x;
                    int sy = (int)source.y + y;
                    pixels[(destY + y) * width + destX + x] = from.pixels[sy * from.width + sx];
                }
            }
        }

        // Nothing to upload, and scripts never read back a texture made unreadable.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7
    }

    public enum RenderTextureReadWrite
    {
        Default,
        sRGB
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height)
        {
            Allocate(width, height);
        }

        // The target that ReadPixels reads from.
        public static RenderTexture active { get; set; }

        // A fresh cleared texture each time; the format only decides nothing here.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // The depthBuffer, format and readWrite arguments are ignored, and a new cleared
            // texture is always built. Unity may instead hand back a pooled texture that was
            // released earlier and still holds old contents.
            return new RenderTexture(width, height);
        }

        /// <summary>
        /// The texture is destroyed outright, whereas Unity keeps a released temporary in its pool
        /// so a later GetTemporary can reuse it.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        // Copies the source's pixels; the callers blit into a texture of the source's size.
        public static void Blit(Texture source, RenderTexture dest) => dest.pixels = (Color32[])source.pixels.Clone();
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        // In pixels from the rect's bottom-left corner.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // pivot is given normalised (0..1) over the rect.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null)
            {
                return null;
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit
            };
        }
    }

    public enum LightType
    {
        Point
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public enum GradientMode
    {
        Blend
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    // White and opaque from end to end until keys are set. Serializable so Instantiate copies it.
    [Serializable]
    public class Gradient
    {
        [SerializeField]
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };

        [SerializeField]
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        [SerializeField]
        private GradientMode _mode;

        public GradientMode mode
        {
            get => _mode;
            set => _mode = value;
        }

        // Getters and setters copy the arrays.
        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])_colorKeys.Clone();
            set => _colorKeys = (GradientColorKey[])value.Clone();
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])_alphaKeys.Clone();
            set => _alphaKeys = (GradientAlphaKey[])value.Clone();
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        internal Gradient Copy()
        {
            var g = new Gradient { mode = _mode };
            g.SetKeys(_colorKeys, _alphaKeys);
            return g;
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        private Gradient _gradient = new Gradient();

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        // Set before the positions, which start at zero.
        public int positionCount
        {
            set => _positions = new Vector3[value];
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        // The colour gradient; startColor and endColor are its first and last keys.
        public Gradient colorGradient
        {
            get => _gradient.Copy();
            set => _gradient = value != null ? value.Copy() : new Gradient();
        }

        public Color startColor
        {
            set => SetKeyColor(true, value);
        }

        public Color endColor
        {
            set => SetKeyColor(false, value);
        }

        private void SetKeyColor(bool start, Color value)
        {
            GradientColorKey[] colors = _gradient.colorKeys;
            GradientAlphaKey[] alphas = _gradient.alphaKeys;
            int ci = start ? 0 : colors.Length - 1;
            int ai = start ? 0 : alphas.Length - 1;
            colors[ci].color = new Color(value.r, value.g, value.b, 1f);
            alphas[ai].alpha = value.a;
            var g = new Gradient { mode = _gradient.mode };
            g.SetKeys(colors, alphas);
            _gradient = g;
        }
    }

    public class TrailRenderer : Renderer
    {
        private Gradient _gradient = new Gradient();

        public Gradient colorGradient
        {
            get => _gradient.Copy();
            set => _gradient = value != null ? value.Copy() : new Gradient();
        }
    }

    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor
    }

    public class ParticleSystem : Component
    {
        // The modules' state lives here; the module structs only point at it.
        private MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        private bool _colorOverLifetimeEnabled;
        private MinMaxGradient _colorOverLifetime = new MinMaxGradient(Color.white);
        private bool _colorBySpeedEnabled;
        private MinMaxGradient _colorBySpeed = new MinMaxGradient(Color.white);
        private bool _trailsEnabled;
        private MinMaxGradient _trailsColorOverLifetime = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public TrailModule trails => new TrailModule(this);

        // A colour source. color is the same value as colorMax, gradient as gradientMax.
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
                : this()
            {
                mode = ParticleSystemGradientMode.Color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
                : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient)
                : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max)
                : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public Color color
            {
                get => colorMax;
                set => colorMax = value;
            }

            public Gradient gradient
            {
                get => gradientMax;
                set => gradientMax = value;
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            public MinMaxGradient startColor
            {
                get => _system._startColor;
                set => _system._startColor = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._colorOverLifetimeEnabled;
                set => _system._colorOverLifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => _system._colorOverLifetime;
                set => _system._colorOverLifetime = value;
            }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem _system;

            internal ColorBySpeedModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._colorBySpeedEnabled;
                set => _system._colorBySpeedEnabled = value;
            }

            public MinMaxGradient color
            {
                get => _system._colorBySpeed;
                set => _system._colorBySpeed = value;
            }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem _system;

            internal TrailModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._trailsEnabled;
                set => _system._trailsEnabled = value;
            }

            public MinMaxGradient colorOverLifetime
            {
                get => _system._trailsColorOverLifetime;
                set => _system._trailsColorOverLifetime = value;
            }
        }
    }
}
