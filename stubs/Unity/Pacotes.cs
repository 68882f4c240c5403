/*
 * Stand-in for the Unity modules and packages the plug-ins name beside the core: the render
 * pipeline (camera events, URP asset and camera data), scene management, UnityEvents,
 * Addressables with its async handles, and Unity.Mathematics' float4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
    public enum LightProbeSystem { LegacyLightProbes = 0, ProbeVolumes = 1 }
    public enum GPUResidentDrawerMode { Disabled = 0, InstancedDrawing = 1 }

    public struct ScriptableRenderContext { }

    /// <summary>Camera events the frame loop raises around each camera's draw.</summary>
    public static class RenderPipelineManager
    {
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera>? beginCameraRendering { get; set; }
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera>? endCameraRendering { get; set; }
        internal static void Inicio(ScriptableRenderContext c, Camera cam) => beginCameraRendering?.Invoke(c, cam);
        internal static void Fim(ScriptableRenderContext c, Camera cam) => endCameraRendering?.Invoke(c, cam);
    }

    public static class GraphicsSettings
    {
        /// <summary>
        /// Both properties return the same asset here, the one held in
        /// UniversalRenderPipeline.asset. In Unity, currentRenderPipeline also takes a quality
        /// level's override, while defaultRenderPipeline is only the Graphics settings asset.
        /// </summary>
        public static Object? currentRenderPipeline => Universal.UniversalRenderPipeline.asset;
        public static Object? defaultRenderPipeline => Universal.UniversalRenderPipeline.asset;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum ShadowResolution { _256 = 256, _512 = 512, _1024 = 1024, _2048 = 2048, _4096 = 4096, _8192 = 8192 }
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum AntialiasingQuality { Low = 0, Medium = 1, High = 2 }

    /// <summary>The pipeline asset; field names are the IL2CPP ones the plug-ins read.</summary>
    public sealed class UniversalRenderPipelineAsset : ScriptableObject
    {
        public LightProbeSystem m_LightProbeSystem { get; set; } = LightProbeSystem.LegacyLightProbes;
        public GPUResidentDrawerMode m_GPUResidentDrawerMode { get; set; } = GPUResidentDrawerMode.Disabled;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public bool supportsAdditionalLightShadows { get; set; } = true;
        public int additionalLightsShadowResolutionTierHigh { get; set; } = 1024;
        public float shadowDistance { get; set; } = 150f;
        public float renderScale { get; set; } = 1f;
    }

    public static class UniversalRenderPipeline
    {
        /// <summary>
        /// This property can be set here, and GraphicsSettings then reports whatever is assigned.
        /// In URP this property is read-only and follows the active pipeline.
        /// </summary>
        public static UniversalRenderPipelineAsset? asset { get; set; }
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public UniversalAdditionalCameraData() { }
        public UniversalAdditionalCameraData(IntPtr p) : base(p) { }
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; }
        public bool renderShadows { get; set; } = true;
        public bool requiresDepthTexture { get; set; }
        public bool requiresColorTexture { get; set; }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr p) : base(p) { }
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}

namespace UnityEngine.Events
{
    public sealed class UnityAction : Il2CppSystem.Delegate
    {
        public UnityAction(Delegate d) : base(d) { }
        public void Invoke() => Alvo?.DynamicInvoke();
        public static implicit operator UnityAction(Action a) => new(a);
        public static UnityAction? operator +(UnityAction? a, UnityAction? b) => Juntar(a, b, d => new UnityAction(d!));
        public static UnityAction? operator -(UnityAction? a, UnityAction? b) => Tirar(a, b, d => new UnityAction(d!));
    }

    public sealed class UnityAction<T0> : Il2CppSystem.Delegate
    {
        public UnityAction(Delegate d) : base(d) { }
        public void Invoke(T0 a) => Alvo?.DynamicInvoke(a);
        public static implicit operator UnityAction<T0>(Action<T0> a) => new(a);
        public static UnityAction<T0>? operator +(UnityAction<T0>? a, UnityAction<T0>? b) => Juntar(a, b, d => new UnityAction<T0>(d!));
        public static UnityAction<T0>? operator -(UnityAction<T0>? a, UnityAction<T0>? b) => Tirar(a, b, d => new UnityAction<T0>(d!));
    }

    public sealed class UnityAction<T0, T1> : Il2CppSystem.Delegate
    {
        public UnityAction(Delegate d) : base(d) { }
        public void Invoke(T0 a, T1 b) => Alvo?.DynamicInvoke(a, b);
        public static implicit operator UnityAction<T0, T1>(Action<T0, T1> a) => new(a);
        public static UnityAction<T0, T1>? operator +(UnityAction<T0, T1>? a, UnityAction<T0, T1>? b) => Juntar(a, b, d => new UnityAction<T0, T1>(d!));
        public static UnityAction<T0, T1>? operator -(UnityAction<T0, T1>? a, UnityAction<T0, T1>? b) => Tirar(a, b, d => new UnityAction<T0, T1>(d!));
    }
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public readonly struct SceneHandle : IEquatable<SceneHandle>
    {
        private readonly int _v;
        private SceneHandle(int v) { _v = v; }
        public static explicit operator SceneHandle(int v) => new(v);
        public static explicit operator int(SceneHandle h) => h._v;
        public static bool operator ==(SceneHandle a, SceneHandle b) => a._v == b._v;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a._v != b._v;
        public bool Equals(SceneHandle o) => _v == o._v;
        public override bool Equals(object? o) => o is SceneHandle h && h._v == _v;
        public override int GetHashCode() => _v;
        public override string ToString() => _v.ToString();
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int Id;
        internal Scene(int id) { Id = id; }
        public SceneHandle handle => (SceneHandle)Id;
        public string name => SceneManager.Nome(Id);
        public bool isLoaded => SceneManager.Carregada(Id);
        public bool IsValid() => Id != 0;
        /// <summary>
        /// buildIndex is the scene's running id: 1 for the main scene, -1 for DontDestroyOnLoad,
        /// then 2, 3 and on in load order. In Unity it is the scene's place in the build settings,
        /// or -1 when the scene is not in the build.
        /// </summary>
        public int buildIndex => Id;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var id = Id;
            // Roots are sorted by instance id here, whereas Unity returns them in hierarchy order.
            return Object.Vivos<GameObject>().Where(g => g.transform.parent == null && !g.EhAsset && g.Cena.Id == id && id != 0).OrderBy(g => g.GetInstanceID()).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.Id == b.Id;
        public static bool operator !=(Scene a, Scene b) => a.Id != b.Id;
        public bool Equals(Scene o) => o.Id == Id;
        public override bool Equals(object? o) => o is Scene s && s.Id == Id;
        public override int GetHashCode() => Id;
    }

    /// <summary>Scenes the host loads and unloads; objects belong to the scene active when made.</summary>
    public static class SceneManager
    {
        private static readonly Dictionary<int, string> _cenas = new() { [1] = "Main", [-1] = "DontDestroyOnLoad" };
        private static int _proxima = 2;
        internal static Scene Ativa = new(1);
        internal static Scene DontDestroy => new(-1);
        public static UnityAction<Scene, LoadSceneMode>? sceneLoaded { get; set; }
        public static UnityAction<Scene>? sceneUnloaded { get; set; }
        public static UnityAction<Scene, Scene>? activeSceneChanged { get; set; }
        internal static string Nome(int id) => _cenas.TryGetValue(id, out var n) ? n : "";
        internal static bool Carregada(int id) => _cenas.ContainsKey(id);
        public static int sceneCount => _cenas.Count(kv => kv.Key > 0);
        public static Scene GetActiveScene() => Ativa;
        public static bool SetActiveScene(Scene s) { if (!Carregada(s.Id)) return false; var antes = Ativa; Ativa = s; activeSceneChanged?.Invoke(antes, s); return true; }
        public static Scene GetSceneAt(int i) => new(_cenas.Keys.Where(k => k > 0).OrderBy(k => k).ElementAt(i));
        public static Scene GetSceneByName(string nome) => new(_cenas.FirstOrDefault(kv => kv.Value == nome).Key);

        /// <summary>A new scene, made active; the builder runs inside it, then sceneLoaded is raised.</summary>
        public static Scene Carregar(string nome, Action<Scene>? montar = null)
        {
            var s = new Scene(_proxima++);
            _cenas[s.Id] = nome;
            var antes = Ativa;
            Ativa = s;
            Motor.NovaCena();
            montar?.Invoke(s);
            sceneLoaded?.Invoke(s, LoadSceneMode.Additive);
            activeSceneChanged?.Invoke(antes, s);
            return s;
        }

        /// <summary>Destroys the scene's objects, raises sceneUnloaded and goes back to the main scene.</summary>
        public static void Descarregar(Scene s)
        {
            if (!Carregada(s.Id) || s.Id <= 1) return;
            foreach (var g in s.GetRootGameObjects()) Motor.DestruirAgora(g);
            _cenas.Remove(s.Id);
            if (Ativa.Id == s.Id) Ativa = new Scene(1);
            sceneUnloaded?.Invoke(s);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    public struct AsyncOperationHandle<T>
    {
        internal T? Valor;
        internal Exception? Erro;
        /// <summary>
        /// Every handle is finished at once: IsDone and IsValid are fixed true, even on a default
        /// handle, and Status is only ever Succeeded or Failed, never None. In Addressables a
        /// default or released handle is not valid, and Status stays None while loading.
        /// </summary>
        public bool IsDone => true;
        public T? Result => Valor;
        public AsyncOperationStatus Status => Erro == null && Valor != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public Exception? OperationException => Erro;
        public T? WaitForCompletion() => Valor;
        public bool IsValid() => true;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    /// <summary>Assets served by key: the game stand-in registers its addressable assets here.</summary>
    public static class Addressables
    {
        private static readonly Dictionary<string, Object> _porChave = new();
        public static void Registrar(string chave, Object o) { lock (_porChave) _porChave[chave] = o; }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(Il2CppSystem.Object chave) where T : Object
        {
            var k = chave?.ToString() ?? "";
            lock (_porChave)
                return _porChave.TryGetValue(k, out var o) && o is T t && !o.Destruido
                    ? new AsyncOperationHandle<T> { Valor = t }
                    : new AsyncOperationHandle<T> { Erro = new InvalidOperationException($"InvalidKeyException: No Location found for Key={k}") };
        }
        /// <summary>
        /// Release does nothing here, so the handle keeps its result. Addressables lowers the
        /// asset's reference count and invalidates the handle.
        /// </summary>
        public static void Release<T>(AsyncOperationHandle<T> h) { }
    }
}

namespace Unity.Mathematics
{
    public struct float4 : IEquatable<float4>
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public bool Equals(float4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object? o) => o is float4 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }

    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }
}
