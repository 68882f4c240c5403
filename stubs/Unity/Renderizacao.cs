/*
 * Stand-in for UnityEngine's rendering objects. Nothing is drawn: these hold the data a renderer
 * would use. Shader lists its properties, Material keeps a value per shader property and its
 * keywords, Mesh keeps vertices and indices with real bounds, Renderer reports world bounds from
 * its mesh, Texture2D and RenderTexture hold pixels (PNG/JPG through ImageSharp), Graphics.Blit
 * copies pixels, and Camera/Light keep their settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _porNome = new();
        private static readonly Dictionary<string, int> _ids = new();
        internal readonly List<(string nome, ShaderPropertyType tipo, object padrao)> Props = new();

        private Shader(string nome) { name = nome; }

        /// <summary>Declares a shader and its properties (the game stand-in does this at start).</summary>
        public static Shader Declarar(string nome, params (string nome, ShaderPropertyType tipo, object padrao)[] props)
        {
            lock (_porNome)
            {
                if (!_porNome.TryGetValue(nome, out var s)) _porNome[nome] = s = new Shader(nome);
                foreach (var p in props) if (!s.Props.Any(x => x.nome == p.nome)) s.Props.Add(p);
                return s;
            }
        }

        public static Shader? Find(string nome) { lock (_porNome) return _porNome.TryGetValue(nome, out var s) ? s : null; }
        public static int PropertyToID(string nome) { lock (_ids) return _ids.TryGetValue(nome, out var i) ? i : _ids[nome] = _ids.Count + 1; }
        /// <summary>
        /// An id that PropertyToID never returned makes First throw, so every Material get, set or
        /// Has call by int id throws for it. Unity accepts any int id.
        /// </summary>
        internal static string NomeDoId(int id) { lock (_ids) return _ids.First(kv => kv.Value == id).Key; }
        public int GetPropertyCount() => Props.Count;
        public string GetPropertyName(int i) => Props[i].nome;
        public int GetPropertyNameId(int i) => PropertyToID(Props[i].nome);
        public ShaderPropertyType GetPropertyType(int i) => Props[i].tipo;
        public int FindPropertyIndex(string nome) => Props.FindIndex(p => p.nome == nome);
        public bool isSupported => true;
        /// <summary>
        /// Fixed at 2000 for every shader, where Unity gives the queue the shader declares, such as
        /// 3000 for a transparent one.
        /// </summary>
        public int renderQueue => 2000;
        public static void SetGlobalFloat(string n, float v) => Globais[n] = v;
        public static void SetGlobalColor(string n, Color v) => Globais[n] = v;
        public static void SetGlobalVector(string n, Vector4 v) => Globais[n] = v;
        public static readonly Dictionary<string, object> Globais = new();
    }

    public sealed class Material : Object, ICopiavel
    {
        private Shader _shader;
        /// <summary>Values per property name: float, Color, Vector4 or Texture (null allowed).</summary>
        internal readonly Dictionary<string, object?> Valores = new();
        internal readonly Dictionary<string, (Vector2 escala, Vector2 deslocamento)> Tiling = new();
        internal readonly HashSet<string> Palavras = new();
        internal readonly Dictionary<string, string> Tags = new();
        /// <summary>The values as the game made them, for the host's "scene" command.</summary>
        internal Dictionary<string, object?>? Original;

        public Material(Shader shader) { _shader = shader ?? throw new ArgumentNullException(nameof(shader)); name = shader.name; }
        public Material(Material m) : this(m._shader)
        {
            name = m.name;
            foreach (var kv in m.Valores) Valores[kv.Key] = kv.Value;
            foreach (var kv in m.Tiling) Tiling[kv.Key] = kv.Value;
            Palavras.UnionWith(m.Palavras);
            foreach (var kv in m.Tags) Tags[kv.Key] = kv.Value;
            renderQueue = m.renderQueue;
            Original = m.Original;
        }
        Object ICopiavel.Copia() => new Material(this) { name = name + "(Clone)" };

        /// <summary>Marks the present values as the game's own (the host compares against them).</summary>
        public void MarcarOriginal() => Original = new Dictionary<string, object?>(Valores);
        public IReadOnlyDictionary<string, object?> ValoresAtuais => Valores;
        public IReadOnlyDictionary<string, object?>? ValoresOriginais => Original;

        public Shader shader
        {
            get => _shader;
            set { _shader = value; }
        }
        /// <summary>
        /// Reading gives -1 until a queue is set. In Unity, a material left at -1 reports its
        /// shader's queue instead.
        /// </summary>
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public string[] shaderKeywords { get => Palavras.ToArray(); set { Palavras.Clear(); Palavras.UnionWith(value ?? Array.Empty<string>()); } }
        public Color color { get => GetColor(_shader.FindPropertyIndex("_BaseColor") >= 0 ? "_BaseColor" : "_Color"); set => SetColor(_shader.FindPropertyIndex("_BaseColor") >= 0 ? "_BaseColor" : "_Color", value); }
        public Texture? mainTexture { get => GetTexture(_shader.FindPropertyIndex("_BaseMap") >= 0 ? "_BaseMap" : "_MainTex"); set => SetTexture(_shader.FindPropertyIndex("_BaseMap") >= 0 ? "_BaseMap" : "_MainTex", value); }

        public bool HasProperty(string n) => _shader.FindPropertyIndex(n) >= 0;
        public bool HasProperty(int id) => HasProperty(Shader.NomeDoId(id));
        /// <summary>
        /// HasColor, HasFloat, HasTexture and HasVector only check that the shader has a property
        /// of that name, whatever its type. Unity's versions also require the matching type.
        /// </summary>
        public bool HasColor(string n) => HasProperty(n);
        public bool HasFloat(string n) => HasProperty(n);
        public bool HasTexture(string n) => HasProperty(n);
        public bool HasVector(string n) => HasProperty(n);

        private object? Ler(string n)
        {
            if (Valores.TryGetValue(n, out var v)) return v;
            var i = _shader.FindPropertyIndex(n);
            return i >= 0 ? _shader.Props[i].padrao : null;
        }

        public void SetFloat(string n, float v) => Valores[n] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.NomeDoId(id), v);
        public void SetInt(string n, int v) => Valores[n] = (float)v;
        /// <summary>
        /// SetInteger stores a float just as SetInt does, while Unity's SetInteger writes a true
        /// integer property.
        /// </summary>
        public void SetInteger(string n, int v) => Valores[n] = (float)v;
        public void SetColor(string n, Color v) => Valores[n] = v;
        public void SetColor(int id, Color v) => SetColor(Shader.NomeDoId(id), v);
        public void SetVector(string n, Vector4 v) => Valores[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NomeDoId(id), v);
        public void SetTexture(string n, Texture? t) => Valores[n] = t;
        public void SetTexture(int id, Texture? t) => SetTexture(Shader.NomeDoId(id), t);
        public float GetFloat(string n) => Ler(n) switch { float f => f, Color c => c.r, Vector4 v => v.x, _ => 0f };
        public float GetFloat(int id) => GetFloat(Shader.NomeDoId(id));
        public int GetInt(string n) => (int)GetFloat(n);
        public int GetInteger(string n) => (int)GetFloat(n);
        public Color GetColor(string n) => Ler(n) switch { Color c => c, Vector4 v => v, float f => new Color(f, f, f, f), _ => new Color(0, 0, 0, 0) };
        public Color GetColor(int id) => GetColor(Shader.NomeDoId(id));
        public Vector4 GetVector(string n) => Ler(n) switch { Vector4 v => v, Color c => c, float f => new Vector4(f, f, f, f), _ => Vector4.zero };
        public Vector4 GetVector(int id) => GetVector(Shader.NomeDoId(id));
        public Texture? GetTexture(string n) => Ler(n) as Texture;
        public Texture? GetTexture(int id) => GetTexture(Shader.NomeDoId(id));
        public void SetTextureScale(string n, Vector2 s) => Tiling[n] = (s, GetTextureOffset(n));
        public void SetTextureOffset(string n, Vector2 o) => Tiling[n] = (GetTextureScale(n), o);
        public Vector2 GetTextureScale(string n) => Tiling.TryGetValue(n, out var t) ? t.escala : Vector2.one;
        public Vector2 GetTextureOffset(string n) => Tiling.TryGetValue(n, out var t) ? t.deslocamento : Vector2.zero;
        public void EnableKeyword(string k) => Palavras.Add(k);
        public void DisableKeyword(string k) => Palavras.Remove(k);
        public bool IsKeywordEnabled(string k) => Palavras.Contains(k);
        public void SetOverrideTag(string tag, string v) => Tags[tag] = v;
        /// <summary>
        /// Only tags set through SetOverrideTag or SetShaderPassEnabled are found, and
        /// procurarFallback is ignored. Unity's GetTag also reads the shader's own tags and, when
        /// asked, those of fallback shaders.
        /// </summary>
        public string GetTag(string tag, bool procurarFallback, string padrao = "") => Tags.TryGetValue(tag, out var v) ? v : padrao;
        public void SetShaderPassEnabled(string pass, bool ligado) => Tags["pass:" + pass] = ligado ? "on" : "off";
        public string[] GetTexturePropertyNames() => _shader.Props.Where(p => p.tipo == ShaderPropertyType.Texture).Select(p => p.nome).ToArray();
        public string[] GetPropertyNames(MaterialPropertyType tipo) => _shader.Props.Where(p => tipo switch
        {
            MaterialPropertyType.Float => p.tipo is ShaderPropertyType.Float or ShaderPropertyType.Range,
            MaterialPropertyType.Vector => p.tipo is ShaderPropertyType.Vector or ShaderPropertyType.Color,
            MaterialPropertyType.Texture => p.tipo == ShaderPropertyType.Texture,
            _ => p.tipo == ShaderPropertyType.Int,
        }).Select(p => p.nome).ToArray();
        /// <summary>
        /// Copies the values and keywords but not the texture scale and offset in Tiling, while
        /// Unity copies every property, tiling included.
        /// </summary>
        public void CopyPropertiesFromMaterial(Material m)
        {
            foreach (var kv in m.Valores) Valores[kv.Key] = kv.Value;
            Palavras.Clear(); Palavras.UnionWith(m.Palavras);
        }
    }

    public enum MaterialPropertyType { Float = 0, Int = 1, Vector = 2, Matrix = 3, Texture = 4, ConstantBuffer = 5, ComputeBuffer = 6 }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object?> Valores = new();
        public bool isEmpty => Valores.Count == 0;
        public void Clear() => Valores.Clear();
        public void SetFloat(string n, float v) => Valores[n] = v;
        public void SetColor(string n, Color v) => Valores[n] = v;
        public void SetVector(string n, Vector4 v) => Valores[n] = v;
        public void SetTexture(string n, Texture t) => Valores[n] = t;
        public float GetFloat(string n) => Valores.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public Color GetColor(string n) => Valores.TryGetValue(n, out var v) && v is Color c ? c : default;
        public Vector4 GetVector(string n) => Valores.TryGetValue(n, out var v) ? v switch { Vector4 x => x, Color c => c, _ => Vector4.zero } : Vector4.zero;
        public Texture? GetTexture(string n) => Valores.TryGetValue(n, out var v) ? v as Texture : null;
        public bool HasProperty(string n) => Valores.ContainsKey(n);
        public bool HasFloat(string n) => Valores.TryGetValue(n, out var v) && v is float;
        public bool HasColor(string n) => Valores.TryGetValue(n, out var v) && v is Color;
        public bool HasVector(string n) => Valores.TryGetValue(n, out var v) && v is Vector4;
        public bool HasTexture(string n) => Valores.TryGetValue(n, out var v) && v is Texture;
        internal IReadOnlyDictionary<string, object?> Todos => Valores;
        public IEnumerable<KeyValuePair<string, object?>> Listar() => Valores;
    }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount;
        public MeshTopology topology;
        public SubMeshDescriptor(int start, int count, MeshTopology t = MeshTopology.Triangles) { indexStart = start; indexCount = count; topology = t; }
    }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object, ICopiavel
    {
        private Vector3[] _v = Array.Empty<Vector3>();
        private Vector3[] _n = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private Color[] _cores = Array.Empty<Color>();
        private readonly List<int[]> _sub = new() { Array.Empty<int>() };
        public Mesh() { name = ""; }
        Object ICopiavel.Copia()
        {
            var m = new Mesh { name = name, _v = (Vector3[])_v.Clone(), _n = (Vector3[])_n.Clone(), _uv = (Vector2[])_uv.Clone(), indexFormat = indexFormat, bounds = bounds };
            m._sub.Clear(); m._sub.AddRange(_sub.Select(s => (int[])s.Clone()));
            return m;
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public int vertexCount => _v.Length;
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set { _v = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])_n.Clone(); set => _n = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get; set; } = Array.Empty<Vector4>();
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])_cores.Clone(); set => _cores = (Color[])value.Clone(); }
        public int[] triangles
        {
            get => _sub.SelectMany(s => s).ToArray();
            // Setting triangles leaves bounds as they were. In Unity, assigning triangles
            // recalculates the bounds.
            set { _sub.Clear(); _sub.Add((int[])value.Clone()); Checar(value); }
        }
        public int subMeshCount
        {
            get => _sub.Count;
            set { while (_sub.Count < value) _sub.Add(Array.Empty<int>()); while (_sub.Count > value) _sub.RemoveAt(_sub.Count - 1); }
        }

        private void Checar(int[] idx)
        {
            if (indexFormat == IndexFormat.UInt16 && _v.Length > 65535)
                throw new ArgumentException("Mesh.indexFormat is 16-bit with more than 65535 vertices");
            foreach (var i in idx) if (i < 0 || i >= _v.Length) throw new ArgumentException($"Mesh: índice {i} fora dos {_v.Length} vértices");
        }

        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(Vector3[] n) => normals = n;
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// Only channel 0 is kept and other channels are dropped, while Unity stores up to eight UV
        /// channels.
        /// </summary>
        public void SetUVs(int canal, Vector2[] uv) { if (canal == 0) _uv = (Vector2[])uv.Clone(); }
        public void SetUVs(int canal, List<Vector2> uv) => SetUVs(canal, uv.ToArray());
        public void SetColors(Color[] c) => colors = c;
        public void SetTriangles(int[] t, int sub) => SetTriangles(t, sub, true);
        public void SetTriangles(int[] t, int sub, bool calcularBounds)
        {
            Checar(t);
            subMeshCount = Math.Max(subMeshCount, sub + 1);
            _sub[sub] = (int[])t.Clone();
            if (calcularBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> t, int sub) => SetTriangles(t.ToArray(), sub);
        /// <summary>
        /// The topology is ignored: the indices go through the triangle path and GetSubMesh always
        /// reports Triangles, while Unity keeps each submesh's topology.
        /// </summary>
        public void SetIndices(int[] idx, MeshTopology topo, int sub) => SetTriangles(idx, sub);
        public int[] GetTriangles(int sub) => (int[])_sub[sub].Clone();
        public int[] GetIndices(int sub) => GetTriangles(sub);
        public uint GetIndexCount(int sub) => (uint)_sub[sub].Length;
        public SubMeshDescriptor GetSubMesh(int sub)
        {
            int inicio = 0; for (int i = 0; i < sub; i++) inicio += _sub[i].Length;
            return new SubMeshDescriptor(inicio, _sub[sub].Length);
        }
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            Vector3 mn = _v[0], mx = _v[0];
            foreach (var p in _v) { mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); }
            var b = new Bounds(); b.SetMinMax(mn, mx); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            foreach (var s in _sub)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(_v[s[i + 1]] - _v[s[i]], _v[s[i + 2]] - _v[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            _n = n.Select(x => x.normalized).ToArray();
        }
        /// <summary>
        /// RecalculateTangents and the three methods below do nothing. Unity computes tangents
        /// here, and UploadMeshData(true) makes the mesh unreadable, while isReadable stays true in
        /// this stub.
        /// </summary>
        public void RecalculateTangents() { }
        public void UploadMeshData(bool fechar) { }
        public void MarkDynamic() { }
        public void Optimize() { }
        public void Clear() { _v = Array.Empty<Vector3>(); _n = Array.Empty<Vector3>(); _uv = Array.Empty<Vector2>(); _sub.Clear(); _sub.Add(Array.Empty<int>()); bounds = default; }

        /// <summary>The unit shapes of CreatePrimitive (boxes for all but the plane and quad).</summary>
        internal static Mesh Primitiva(PrimitiveType tipo)
        {
            var m = new Mesh { name = tipo.ToString() };
            if (tipo == PrimitiveType.Plane || tipo == PrimitiveType.Quad)
            {
                float h = tipo == PrimitiveType.Plane ? 5f : 0.5f;
                m.vertices = tipo == PrimitiveType.Plane
                    ? new[] { new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(h, 0, h), new Vector3(-h, 0, h) }
                    : new[] { new Vector3(-h, -h, 0), new Vector3(h, -h, 0), new Vector3(h, h, 0), new Vector3(-h, h, 0) };
                m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
                m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            }
            else
            {
                var v = new List<Vector3>(); var t = new List<int>();
                float y = tipo is PrimitiveType.Capsule or PrimitiveType.Cylinder ? 1f : 0.5f;
                for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -y : y, (i & 4) == 0 ? -0.5f : 0.5f));
                int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
                foreach (var f in faces) t.AddRange(new[] { f[0], f[1], f[2], f[0], f[2], f[3] });
                m.vertices = v.ToArray();
                m.triangles = t.ToArray();
            }
            m.RecalculateNormals();
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        public MeshFilter() { }
        public MeshFilter(IntPtr p) : base(p) { }
        public Mesh? sharedMesh { get; set; }
        public Mesh? mesh
        {
            // The copy keeps the shared mesh's name, while Unity adds " Instance" to the name of
            // the copy.
            get { if (sharedMesh != null && !_propria) { sharedMesh = (Mesh)((ICopiavel)sharedMesh).Copia(); _propria = true; } return sharedMesh; }
            set { sharedMesh = value; _propria = true; }
        }
        private bool _propria;
    }

    public class Renderer : Component
    {
        private Material?[] _mats = Array.Empty<Material?>();
        private bool _proprios;
        internal MaterialPropertyBlock? Bloco;
        public Renderer() { }
        public Renderer(IntPtr p) : base(p) { }
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Here this only checks that the renderer is enabled and its object active. In Unity it is
        /// true when any camera, the Scene view included, drew the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new(1, 1, 0, 0);
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool staticShadowCaster { get; set; }

        public Material?[] sharedMaterials { get => (Material?[])_mats.Clone(); set => _mats = (Material?[])(value ?? Array.Empty<Material?>()).Clone(); }
        public Material? sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set { if (_mats.Length == 0) _mats = new Material?[1]; _mats[0] = value; } }
        /// <summary>Like Unity: the first read makes per-renderer copies named "(Instance)".</summary>
        public Material?[] materials
        {
            get
            {
                if (!_proprios) { _mats = _mats.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); _proprios = true; }
                return (Material?[])_mats.Clone();
            }
            set { _mats = (Material?[])value.Clone(); _proprios = true; }
        }
        public Material? material
        {
            get => materials.FirstOrDefault();
            set { if (_mats.Length == 0) _mats = new Material?[1]; _mats[0] = value; _proprios = true; }
        }

        /// <summary>World bounds: the mesh's box through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = MalhaLocal();
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var lb = mesh.bounds; var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        public Bounds localBounds => MalhaLocal()?.bounds ?? default;
        protected virtual Mesh? MalhaLocal() => GetComponent<MeshFilter>()?.sharedMesh;

        public bool HasPropertyBlock() => Bloco != null && !Bloco.isEmpty;
        public void SetPropertyBlock(MaterialPropertyBlock? b)
        {
            if (b == null) { Bloco = null; return; }
            Bloco = new MaterialPropertyBlock();
            foreach (var kv in b.Valores) Bloco.Valores[kv.Key] = kv.Value;
        }
        /// <summary>
        /// The material index is ignored, so one block is shared by every material slot. Unity
        /// keeps a separate block per index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock? b, int indice) => SetPropertyBlock(b);
        public void GetPropertyBlock(MaterialPropertyBlock b)
        {
            b.Clear();
            if (Bloco != null) foreach (var kv in Bloco.Valores) b.Valores[kv.Key] = kv.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock b, int indice) => GetPropertyBlock(b);
        public IReadOnlyDictionary<string, object?>? BlocoAtual => Bloco?.Valores;
    }

    public sealed class MeshRenderer : Renderer
    {
        public MeshRenderer() { }
        public MeshRenderer(IntPtr p) : base(p) { }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public SkinnedMeshRenderer() { }
        public SkinnedMeshRenderer(IntPtr p) : base(p) { }
        public Mesh? sharedMesh { get; set; }
        protected override Mesh? MalhaLocal() => sharedMesh;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R8 = 63, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, RGB565 = 4, R8 = 16 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        internal Color32[] Px = Array.Empty<Color32>();
        internal int L, A;
        public Texture() { }
        public Texture(IntPtr p) : base(p) { }
        public virtual int width { get => L; set { } }
        public virtual int height { get => A; set { } }
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// wrapModeU and wrapModeV read and write the one wrapMode, so setting either changes both.
        /// Unity keeps a mode per axis.
        /// </summary>
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        /// <summary>
        /// Always 1: no mip levels are made, whatever mipChain says at creation, while Unity counts
        /// the levels of a texture made with a mip chain.
        /// </summary>
        public int mipmapCount => 1;
        public bool isReadable => true;
        public IntPtr GetNativeTexturePtr() => Pointer;
        /// <summary>The pixels, bottom row first (Unity's order).</summary>
        public Color32[] Pixels => Px;

        internal void Alocar(int l, int a) { L = Math.Max(1, l); A = Math.Max(1, a); Px = new Color32[L * A]; }

        internal Color32 Amostrar(float u, float v)
        {
            if (Px.Length == 0) return default;
            float x = u * L - 0.5f, y = v * A - 0.5f;
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color P(int i, int j) => Px[Math.Clamp(j, 0, A - 1) * L + Math.Clamp(i, 0, L - 1)];
            return Color.Lerp(Color.Lerp(P(x0, y0), P(x0 + 1, y0), fx), Color.Lerp(P(x0, y0 + 1), P(x0 + 1, y0 + 1), fx), fy);
        }
    }

    public sealed class Texture2D : Texture, ICopiavel
    {
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, true) { }
        public Texture2D(int w, int h, TextureFormat f, bool mipChain) : this(w, h, f, mipChain, false) { }
        /// <summary>
        /// The format is only recorded: pixels are always held as four bytes, so GetRawTextureData
        /// and LoadRawTextureData use RGBA order even for RGB24 or compressed formats. In Unity the
        /// raw data follows the texture's format.
        /// </summary>
        public Texture2D(int w, int h, TextureFormat f, bool mipChain, bool linear) { Alocar(w, h); format = f; for (int i = 0; i < Px.Length; i++) Px[i] = new Color32(205, 205, 205, 205); }
        public Texture2D(int w, int h, TextureFormat f, int mips, bool linear) : this(w, h, f, mips > 1, linear) { }
        public Texture2D(IntPtr p) : base(p) { Alocar(1, 1); }
        Object ICopiavel.Copia() { var t = new Texture2D(L, A, format, false) { name = name }; Array.Copy(Px, t.Px, Px.Length); return t; }
        public TextureFormat format { get; private set; }
        public override int width { get => L; set { } }
        public override int height { get => A; set { } }

        private static Texture2D Cor(byte v, byte a) { var t = new Texture2D(4, 4); Array.Fill(t.Px, new Color32(v, v, v, a)); return t; }
        public static Texture2D whiteTexture { get; } = Cor(255, 255);
        public static Texture2D blackTexture { get; } = Cor(0, 255);
        public static Texture2D grayTexture { get; } = Cor(128, 255);

        public Color GetPixel(int x, int y) => Px[Math.Clamp(y, 0, A - 1) * L + Math.Clamp(x, 0, L - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < L && y < A) Px[y * L + x] = c; }
        public Color GetPixelBilinear(float u, float v) => Amostrar(u, v);
        public Color[] GetPixels() => Px.Select(p => (Color)p).ToArray();
        public Color[] GetPixels(int x, int y, int w, int h)
        {
            var r = new Color[w * h];
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) r[j * w + i] = GetPixel(x + i, y + j);
            return r;
        }
        public Color32[] GetPixels32() => (Color32[])Px.Clone();
        public void SetPixels(Color[] c) { if (c.Length != Px.Length) throw new ArgumentException("SetPixels: tamanho errado"); for (int i = 0; i < c.Length; i++) Px[i] = c[i]; }
        public void SetPixels(int x, int y, int w, int h, Color[] c)
        {
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, c[j * w + i]);
        }
        public void SetPixels32(Color32[] c) { if (c.Length != Px.Length) throw new ArgumentException("SetPixels32: tamanho errado"); Array.Copy(c, Px, c.Length); }
        public void SetPixels32(int x, int y, int w, int h, Color32[] c)
        {
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, c[j * w + i]);
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int w, int h) { Alocar(w, h); return true; }
        public bool Reinitialize(int w, int h, TextureFormat f, bool mip) { format = f; Alocar(w, h); return true; }
        public bool Resize(int w, int h) => Reinitialize(w, h);
        /// <summary>
        /// Compress does nothing and format is unchanged, while Unity converts the texture to a
        /// compressed format such as DXT1 or DXT5.
        /// </summary>
        public void Compress(bool alta) { }

        public void ReadPixels(Rect origem, int destX, int destY) => ReadPixels(origem, destX, destY, false);
        public void ReadPixels(Rect origem, int destX, int destY, bool mips)
        {
            var rt = RenderTexture.active;
            // With no active RenderTexture this throws, where Unity reads the screen instead.
            if (rt == null) throw new InvalidOperationException("ReadPixels sem RenderTexture.active (tela sem renderizador)");
            for (int j = 0; j < (int)origem.height; j++)
                for (int i = 0; i < (int)origem.width; i++)
                {
                    int sx = (int)origem.x + i, sy = (int)origem.y + j;
                    if (sx < 0 || sy < 0 || sx >= rt.L || sy >= rt.A) continue;
                    SetPixel(destX + i, destY + j, rt.Px[sy * rt.L + sx]);
                }
        }

        public byte[] GetRawTextureData() { var b = new byte[Px.Length * 4]; for (int i = 0; i < Px.Length; i++) { b[i * 4] = Px[i].r; b[i * 4 + 1] = Px[i].g; b[i * 4 + 2] = Px[i].b; b[i * 4 + 3] = Px[i].a; } return b; }
        /// <summary>
        /// Data too short for the texture fills only the leading pixels, where Unity throws for not
        /// enough data.
        /// </summary>
        public void LoadRawTextureData(byte[] b) { for (int i = 0; i < Px.Length && i * 4 + 3 < b.Length; i++) Px[i] = new Color32(b[i * 4], b[i * 4 + 1], b[i * 4 + 2], b[i * 4 + 3]); }
        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);
        public byte[] EncodeToJPG() => ImageConversion.EncodeToJPG(this);
        public bool LoadImage(byte[] dados) => ImageConversion.LoadImage(this, dados);
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D t, byte[] dados) => LoadImage(t, dados, false);
        /// <summary>
        /// markNonReadable is ignored and the texture stays readable, while Unity can drop the
        /// readable copy.
        /// </summary>
        public static bool LoadImage(Texture2D t, byte[] dados, bool markNonReadable)
        {
            try
            {
                using var img = Image.Load<Rgba32>(dados);
                t.Alocar(img.Width, img.Height);
                for (int y = 0; y < img.Height; y++)
                    for (int x = 0; x < img.Width; x++)
                    {
                        var p = img[x, img.Height - 1 - y];
                        t.Px[y * img.Width + x] = new Color32(p.R, p.G, p.B, p.A);
                    }
                return true;
            }
            catch { return false; }
        }

        private static Image<Rgba32> Imagem(Texture t)
        {
            var img = new Image<Rgba32>(t.L, t.A);
            for (int y = 0; y < t.A; y++)
                for (int x = 0; x < t.L; x++)
                {
                    var p = t.Px[y * t.L + x];
                    img[x, t.A - 1 - y] = new Rgba32(p.r, p.g, p.b, p.a);
                }
            return img;
        }

        public static byte[] EncodeToPNG(Texture2D t) { using var img = Imagem(t); using var ms = new MemoryStream(); img.SaveAsPng(ms); return ms.ToArray(); }
        public static byte[] EncodeToJPG(Texture2D t) { using var img = Imagem(t); using var ms = new MemoryStream(); img.SaveAsJpeg(ms); return ms.ToArray(); }
        /// <summary>
        /// The quality q is ignored, so every JPG uses the encoder's default quality, while Unity
        /// applies q (75 when omitted).
        /// </summary>
        public static byte[] EncodeToJPG(Texture2D t, int q) => EncodeToJPG(t);
        internal static void SalvarPng(Texture t, string arquivo) { using var img = Imagem(t); img.SaveAsPng(arquivo); }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture? active { get; set; }
        private static readonly List<RenderTexture> _livres = new();
        private bool _criada;
        public RenderTexture(int w, int h, int depth) : this(w, h, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int w, int h, int depth, RenderTextureFormat f) { Alocar(w, h); this.depth = depth; format = f; }
        public RenderTexture(int w, int h, int depth, RenderTextureFormat f, RenderTextureReadWrite rw) : this(w, h, depth, f) { }
        /// <summary>
        /// Setting width or height reallocates the pixels, so the old contents are lost. Unity
        /// refuses to resize a RenderTexture that is already created.
        /// </summary>
        public override int width { get => L; set => Alocar(value, A); }
        public override int height { get => A; set => Alocar(L, value); }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool Create() { _criada = true; return true; }
        public void Release() { _criada = false; }
        public bool IsCreated() => _criada;
        public void DiscardContents() { }
        public static RenderTexture GetTemporary(int w, int h) => GetTemporary(w, h, 0);
        public static RenderTexture GetTemporary(int w, int h, int depth) => GetTemporary(w, h, depth, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f) => GetTemporary(w, h, depth, f, RenderTextureReadWrite.Default);
        /// <summary>
        /// A free texture is reused when its width and height match, whatever its depth and format,
        /// and it keeps its old pixels. Unity also matches depth and format.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f, RenderTextureReadWrite rw)
        {
            lock (_livres)
            {
                var r = _livres.FirstOrDefault(x => x.L == w && x.A == h && !x.Destruido);
                if (r != null) { _livres.Remove(r); return r; }
            }
            return new RenderTexture(w, h, depth, f) { name = "TempBuffer" };
        }
        public static void ReleaseTemporary(RenderTexture? r) { if (r != null) lock (_livres) _livres.Add(r); }
    }

    public static class Graphics
    {
        /// <summary>Copies the source into the destination's pixels, scaled with bilinear sampling.</summary>
        public static void Blit(Texture? origem, RenderTexture? destino)
        {
            if (origem == null) return;
            var d = (Texture?)destino ?? RenderTexture.active;
            if (d == null) return;
            for (int y = 0; y < d.A; y++)
                for (int x = 0; x < d.L; x++)
                    d.Px[y * d.L + x] = origem.Amostrar((x + 0.5f) / d.L, (y + 0.5f) / d.A);
        }
        /// <summary>
        /// The material is ignored, so this is the plain bilinear copy, while Unity runs the
        /// material's shader over the source.
        /// </summary>
        public static void Blit(Texture? origem, RenderTexture? destino, Material? m) => Blit(origem, destino);
        public static void Blit(Texture? origem, RenderTexture? destino, Vector2 escala, Vector2 deslocamento)
        {
            if (origem == null || destino == null) return;
            for (int y = 0; y < destino.A; y++)
                for (int x = 0; x < destino.L; x++)
                    destino.Px[y * destino.L + x] = origem.Amostrar((x + 0.5f) / destino.L * escala.x + deslocamento.x, (y + 0.5f) / destino.A * escala.y + deslocamento.y);
        }
        public static void CopyTexture(Texture origem, Texture destino)
        {
            if (origem.L != destino.L || origem.A != destino.A) throw new ArgumentException("CopyTexture: tamanhos diferentes");
            Array.Copy(origem.Px, destino.Px, origem.Px.Length);
        }
    }

    public static class GL
    {
        public static void Clear(bool profundidade, bool cor, Color fundo)
        {
            var rt = RenderTexture.active;
            if (rt != null && cor) Array.Fill(rt.Px, (Color32)fundo);
        }
        public static bool sRGBWrite { get; set; }
    }

    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 o, Vector3 d) { origin = o; direction = d.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public sealed class Camera : Behaviour
    {
        public Camera() { }
        public Camera(IntPtr p) : base(p) { }
        public static Camera? main => allCameras.Where(c => c.tag == "MainCamera").OrderBy(c => c.GetInstanceID()).FirstOrDefault();
        public static Camera? current { get; internal set; }
        public static Camera[] allCameras => Vivos<Camera>().Where(c => c.isActiveAndEnabled && !c.gameObject.EhAsset).ToArray();
        public static int allCamerasCount => allCameras.Length;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture? targetTexture { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float[] layerCullDistances { get; set; } = new float[32];
        public int pixelWidth => targetTexture?.width ?? Screen.width;
        public int pixelHeight => targetTexture?.height ?? Screen.height;
        public float aspect { get => _aspecto ?? (float)pixelWidth / Math.Max(1, pixelHeight); set => _aspecto = value; }
        private float? _aspecto;
        private Matrix4x4? _proj;
        public Matrix4x4 projectionMatrix
        {
            get => _proj ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => _proj = value;
        }
        public void ResetProjectionMatrix() => _proj = null;
        /// <summary>Copies every setting of another camera, its transform included.</summary>
        public void CopyFrom(Camera c)
        {
            // Only the settings named here are copied. allowHDR, allowMSAA, useOcclusionCulling,
            // layerCullDistances and a set aspect stay as they were, while Unity's CopyFrom copies
            // them all.
            fieldOfView = c.fieldOfView; nearClipPlane = c.nearClipPlane; farClipPlane = c.farClipPlane; depth = c.depth;
            cameraType = c.cameraType; cullingMask = c.cullingMask; clearFlags = c.clearFlags; backgroundColor = c.backgroundColor;
            orthographic = c.orthographic; orthographicSize = c.orthographicSize; targetTexture = c.targetTexture; _proj = c._proj;
            transform.SetPositionAndRotation(c.transform.position, c.transform.rotation);
        }
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public Matrix4x4 cullingMatrix => projectionMatrix * worldToCameraMatrix;
        /// <summary>How many times this camera was drawn (the frame loop or Render()).</summary>
        public int Desenhos { get; private set; }
        internal void Desenhou() => Desenhos++;

        /// <summary>No renderer: a render fills the target with the camera's clear colour.</summary>
        public void Render()
        {
            Desenhou();
            if (targetTexture != null) Array.Fill(targetTexture.Px, (Color32)backgroundColor);
        }

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var v = cullingMatrix * new Vector4(p.x, p.y, p.z, 1);
            var w = MathF.Abs(v.w) < 1e-9f ? 1e-9f : v.w;
            var c = (worldToCameraMatrix.MultiplyPoint3x4(p));
            return new Vector3((v.x / w + 1) / 2, (v.y / w + 1) / 2, -c.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var inv = cullingMatrix.inverse;
            var perto = inv.MultiplyPoint(new Vector3(v.x * 2 - 1, v.y * 2 - 1, -1));
            var longe = inv.MultiplyPoint(new Vector3(v.x * 2 - 1, v.y * 2 - 1, 1));
            var dir = (longe - perto).normalized;
            return transform.position + dir * (v.z / Math.Max(1e-6f, Vector3.Dot(dir, transform.forward)));
        }
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z));
        public Ray ScreenPointToRay(Vector3 p) { var a = ScreenToWorldPoint(new Vector3(p.x, p.y, 1)); return new Ray(transform.position, a - transform.position); }
        public Ray ViewportPointToRay(Vector3 p) { var a = ViewportToWorldPoint(new Vector3(p.x, p.y, 1)); return new Ray(transform.position, a - transform.position); }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public sealed class Light : Behaviour
    {
        public Light() { }
        public Light(IntPtr p) : base(p) { }
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float bounceIntensity { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public Texture? cookie { get; set; }
    }

    public sealed class LightmapData
    {
        public Texture2D? lightmapColor { get; set; }
        public Texture2D? lightmapDir { get; set; }
        public Texture2D? shadowMask { get; set; }
    }
    public enum LightmapsMode { NonDirectional = 0, CombinedDirectional = 1 }
    public static class LightmapSettings
    {
        public static LightmapData[] lightmaps { get; set; } = Array.Empty<LightmapData>();
        public static LightmapsMode lightmapsMode { get; set; } = LightmapsMode.NonDirectional;
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public static class RenderSettings
    {
        public static Material? skybox { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientLight { get; set; } = new(0.2f, 0.2f, 0.2f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static Light? sun { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public static class QualitySettings
    {
        private static int _nivel = 2;
        public static int GetQualityLevel() => _nivel;
        /// <summary>
        /// Only the level number is stored, while Unity also applies that level's settings, such as
        /// shadows and vSyncCount.
        /// </summary>
        public static void SetQualityLevel(int n) => _nivel = n;
        public static int globalTextureMipmapLimit { get; set; }
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static int vSyncCount { get; set; } = 1;
        /// <summary>
        /// Always the three names Low, Medium and High, while Unity lists the levels set up in the
        /// project.
        /// </summary>
        public static string[] names => new[] { "Low", "Medium", "High" };
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static float dpi => 96f;
    }

    public static class ScreenCapture
    {
        /// <summary>No renderer: the screenshot is the main camera's clear colour at screen size.</summary>
        public static void CaptureScreenshot(string arquivo) => CaptureScreenshot(arquivo, 1);
        public static void CaptureScreenshot(string arquivo, int escala)
        {
            var t = CaptureScreenshotAsTexture(escala);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(arquivo))!);
            ImageConversion.SalvarPng(t, arquivo);
        }
        public static Texture2D CaptureScreenshotAsTexture() => CaptureScreenshotAsTexture(1);
        public static Texture2D CaptureScreenshotAsTexture(int escala)
        {
            var t = new Texture2D(Screen.width * escala, Screen.height * escala, TextureFormat.RGB24, false);
            var cam = Camera.main ?? Camera.allCameras.OrderByDescending(c => c.depth).FirstOrDefault();
            var cor = cam != null ? cam.backgroundColor : Color.black; cor.a = 1;
            Array.Fill(t.Px, (Color32)cor);
            return t;
        }
    }
}
