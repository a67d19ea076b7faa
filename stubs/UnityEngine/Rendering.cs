// Stand-in for UnityEngine rendering objects (Camera, Canvas, Renderers, Material, Shader, Mesh, Texture, Sprite, Font, Light, colliders):
// they keep the state the game sets and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float depth { get; set; }
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }
        public Color backgroundColor { get; set; } = Color.black;
        public int cullingMask { get; set; } = -1;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>
        /// Rotation and the orthographic flag are never read, so every camera maps as an unrotated
        /// orthographic one, unlike Unity. For example, with orthographicSize 5 and a height of 500
        /// pixels this gives 0.02 units per pixel, so screen x 600 on a screen 800 wide lands 4
        /// units right of the camera.
        /// </summary>
        float UnitsPerPixel => 2f * orthographicSize / Math.Max(1, pixelHeight);

        // Orthographic projection around the camera position (the stand-in has no perspective cameras).
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            var c = transform.position;
            return new Vector3(c.x + (p.x - pixelWidth / 2f) * UnitsPerPixel, c.y + (p.y - pixelHeight / 2f) * UnitsPerPixel, c.z + p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var c = transform.position;
            return new Vector3((p.x - c.x) / UnitsPerPixel + pixelWidth / 2f, (p.y - c.y) / UnitsPerPixel + pixelHeight / 2f, p.z - c.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z);
        public Vector3 ViewportToScreenPoint(Vector3 p) => new Vector3(p.x * pixelWidth, p.y * pixelHeight, p.z);
        public Vector3 ViewportToWorldPoint(Vector3 p) => ScreenToWorldPoint(ViewportToScreenPoint(p));
        public Vector3 WorldToViewportPoint(Vector3 p) => ScreenToViewportPoint(WorldToScreenPoint(p));
        /// <summary>
        /// The ray starts at the camera's own z, while Unity starts it on the camera's near clip
        /// plane.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 p) => new Ray(ScreenToWorldPoint(new Vector3(p.x, p.y, 0f)), transform.forward);
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public RenderMode renderMode { get; set; }
        public float planeDistance { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;
        public Canvas rootCanvas { get { Canvas top = this; for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) top = c; } return top; } }
        /// <summary>
        /// Empty in this stub, whereas Unity rebuilds the layout of all canvases at this point.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
    }

    // ---- renderers ----
    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1, 1, 0, 0);
        /// <summary>
        /// Unity reports true only while some camera actually sees the renderer. This stub needs
        /// just an enabled renderer on an active object.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        /// <summary>
        /// This box always has zero size at the transform's position, while Unity encloses the
        /// drawn mesh or sprite.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal MaterialPropertyBlock m_PropertyBlock;

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }
        public Material[] sharedMaterials { get { return (Material[])_materials.Clone(); } set { _materials = value != null ? (Material[])value.Clone() : new Material[0]; } }

        /// <summary>As in Unity, reading material gives this renderer its own copy of the shared material.</summary>
        public Material material
        {
            get
            {
                if (_materials.Length == 0 || _materials[0] == null) return null;
                if (!_materials[0].m_IsInstance) { _materials[0] = new Material(_materials[0]) { m_IsInstance = true, name = _materials[0].name + " (Instance)" }; }
                return _materials[0];
            }
            set { sharedMaterial = value; }
        }
        public Material[] materials
        {
            get
            {
                // Unlike the material getter and Unity, these per-renderer copies keep the shared
                // material's name without the " (Instance)" suffix.
                for (int i = 0; i < _materials.Length; i++)
                    if (_materials[i] != null && !_materials[i].m_IsInstance) _materials[i] = new Material(_materials[i]) { m_IsInstance = true };
                return (Material[])_materials.Clone();
            }
            set { sharedMaterials = value; }
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_PropertyBlock = properties; }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (m_PropertyBlock != null) dest.CopyFrom(m_PropertyBlock); }
    }

    public sealed class SpriteRenderer : Renderer
    {
        /// <summary>As in Unity, a sprite renderer draws with the built-in Sprites-Default material until another is set.</summary>
        public SpriteRenderer() { sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" }; }
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        Mesh _mesh;
        public Mesh sharedMesh { get { return _mesh; } set { _mesh = value; } }
        public Mesh mesh
        {
            // This returns the assigned mesh itself, so edits change the shared mesh. Unity copies
            // a shared mesh on the first read of mesh.
            get { if (_mesh == null) _mesh = new Mesh(); return _mesh; }
            set { _mesh = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        bool _playing;
        float _startTime;
        public float duration { get; set; } = 1f;
        public bool loop { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        /// <summary>
        /// A non-looping system counts as playing only for duration divided by playbackSpeed after
        /// Play, ignoring particle lifetimes that Unity also waits for.
        /// </summary>
        public bool isPlaying => _playing && (loop || Time.time - _startTime < duration / Math.Max(0.0001f, playbackSpeed));
        public bool isStopped => !isPlaying;
        public float time => _playing ? Time.time - _startTime : 0f;
        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            _playing = true; _startTime = Time.time;
            if (withChildren) foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) if (ps != this) ps.Play(false);
        }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren)
        {
            _playing = false;
            if (withChildren) foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) if (ps != this) ps.Stop(false);
        }
        /// <summary>
        /// Pause acts like Stop here. A later Play restarts time from 0, where Unity would resume
        /// from the paused time.
        /// </summary>
        public void Pause() { _playing = false; }
        /// <summary>
        /// Both Clear overloads are empty because this stub keeps no particles.
        /// </summary>
        public void Clear() { }
        public void Clear(bool withChildren) { }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren)
        {
            if (isPlaying) return true;
            if (withChildren) foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) if (ps != this && ps.isPlaying) return true;
            return false;
        }
    }

    // ---- assets ----
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();
        Shader(string n) { name = n; }
        /// <summary>Every shader name resolves to a placeholder shader of that name (nothing is drawn).</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (_shaders)
            {
                if (!_shaders.TryGetValue(name, out var s)) _shaders[name] = s = new Shader(name);
                return s;
            }
        }
        public static int PropertyToID(string name) => Animator.StringToHash(name);
    }

    public class Material : Object
    {
        internal bool m_IsInstance;
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            shader = source.shader;
            CopyPropertiesFromMaterial(source);
        }
        internal Material() { }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return Get("_MainTex_ST_Scale", Vector2.one); } set { _props["_MainTex_ST_Scale"] = value; } }

        T Get<T>(string key, T dflt) => _props.TryGetValue(key, out var v) && v is T t ? t : dflt;
        public void SetFloat(string name, float value) => _props[name] = value;
        /// <summary>
        /// Values set by ID go under a separate "#" key, so the name-based getters never see them.
        /// In Unity an ID and its name refer to the same property.
        /// </summary>
        public void SetFloat(int id, float value) => _props["#" + id] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetInt(string name, int value) => _props[name] = (float)value;
        public int GetInt(string name) => (int)Get(name, 0f);
        public void SetColor(string name, Color value) => _props[name] = value;
        public void SetColor(int id, Color value) => _props["#" + id] = value;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetVector(string name, Vector4 value) => _props[name] = value;
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        /// <summary>
        /// This is true only once a value has been set under exactly this key, whereas Unity checks
        /// the properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) => _props.ContainsKey(name);
        public void SetTextureOffset(string name, Vector2 value) => _props[name + "_ST_Offset"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST_Offset", Vector2.zero);
        public void SetTextureScale(string name, Vector2 value) => _props[name + "_ST_Scale"] = value;
        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat._props) _props[kv.Key] = kv.Value;
        }
        public void EnableKeyword(string keyword) => _props["keyword:" + keyword] = true;
        public void DisableKeyword(string keyword) => _props.Remove("keyword:" + keyword);

        internal override Object CloneAsset()
        {
            var m = new Material(this);
            m.name = name + "(Clone)";
            return m;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => _props[name] = value;
        public void SetFloat(string name, float value) => _props[name] = value;
        public void Clear() => _props.Clear();
        internal void CopyFrom(MaterialPropertyBlock o) { foreach (var kv in o._props) _props[kv.Key] = kv.Value; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal byte[] m_Data;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            this.width = width; this.height = height; this.format = format;
        }
        /// <summary>
        /// ReadPixels and Apply do nothing, so no pixels are captured and the encoders below return
        /// only the bytes last given to LoadImage, or an empty array.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
        public void Apply() { }
        public byte[] EncodeToJPG() => m_Data ?? new byte[0];
        public byte[] EncodeToPNG() => m_Data ?? new byte[0];
        /// <summary>
        /// Any non-null data counts as success, and only PNG data changes the size. Unity decodes
        /// PNG or JPG and returns false when it can't.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            m_Data = data;
            // PNG header holds the size: width at byte 16, height at byte 20 (big-endian)
            if (data != null && data.Length >= 24 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            }
            return data != null;
        }
    }

    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// depth is not stored in this stub.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public static RenderTexture active { get; set; }
    }

    public sealed class Sprite : Object
    {
        internal Sprite() { }
        public Texture2D texture { get; internal set; }
        public Rect rect { get; internal set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; internal set; }
        public bool packed => false;
        public float pixelsPerUnit { get; internal set; } = 100f;
        /// <summary>
        /// The box is centred on zero whatever the pivot, while Unity places it relative to the
        /// pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };

        /// <summary>A blank placeholder sprite (the stand-in has no art).</summary>
        internal static Sprite Placeholder(string name)
        {
            var tex = new Texture2D(4, 4) { name = name };
            return new Sprite { texture = tex, rect = new Rect(0, 0, 4, 4), pivot = new Vector2(2, 2), name = name };
        }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Each normal is set to Vector3.back, where Unity computes normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { var n = new Vector3[vertices.Length]; for (int i = 0; i < n.Length; i++) n[i] = Vector3.back; normals = n; }
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; triangles = new int[0]; colors = new Color[0]; }
    }

    // ---- 2D colliders (no physics: they keep shape and flags) ----
    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>
        /// Only the axis-aligned bounds are tested, not the collider's real shape. For example, a
        /// point inside a polygon's box but outside the polygon still counts as inside here. The
        /// base collider's box has zero size, so it holds only its exact position.
        /// </summary>
        public bool OverlapPoint(Vector2 point) => enabled && bounds.Contains(new Vector3(point.x, point.y, bounds.center.z));
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public Vector2 offset { get; set; }
        public override Bounds bounds
        {
            get
            {
                var c = transform.TransformPoint(offset);
                // Rotation is ignored in the size, so a rotated box keeps its unrotated extents,
                // unlike Unity's enclosing bounds.
                var s = Vector3.Scale(transform.lossyScale, size);
                return new Bounds(c, new Vector3(Math.Abs(s.x), Math.Abs(s.y), 0f));
            }
        }
    }

    public sealed class PolygonCollider2D : Collider2D
    {
        List<Vector2[]> _paths = new List<Vector2[]> { new Vector2[0] }; // not readonly: a copy (Instantiate) takes the prefab's points
        public Vector2[] points { get { return _paths[0]; } set { _paths[0] = value ?? new Vector2[0]; } }
        public int pathCount
        {
            get { return _paths.Count; }
            set { while (_paths.Count < value) _paths.Add(new Vector2[0]); while (_paths.Count > value && _paths.Count > 1) _paths.RemoveAt(_paths.Count - 1); }
        }
        public Vector2[] GetPath(int index) => (Vector2[])_paths[index].Clone();
        public void SetPath(int index, Vector2[] points)
        {
            while (_paths.Count <= index) _paths.Add(new Vector2[0]);
            _paths[index] = (Vector2[])points.Clone();
        }
        public override Bounds bounds
        {
            get
            {
                bool first = true; var b = new Bounds(transform.position, Vector3.zero);
                foreach (var path in _paths)
                    foreach (var p in path)
                    {
                        var w = transform.TransformPoint(p);
                        if (first) { b = new Bounds(w, Vector3.zero); first = false; } else b.Encapsulate(w);
                    }
                return b;
            }
        }
    }
}
