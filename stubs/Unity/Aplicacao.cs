/*
 * Stand-in for UnityEngine's application-level services: Application (versions, log callbacks,
 * unloading), SystemInfo (this machine's memory and CPU), Resources, Debug, AsyncOperation and
 * AssetBundle. A stand-in bundle is a JSON file describing prefabs (a hierarchy of named
 * objects with transforms, box meshes and colours) and textures (PNG files beside it), since
 * Unity's own bundle format needs the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1 }
    public enum SystemLanguage { English = 10, Portuguese = 28, Turkish = 37, Unknown = 43 }

    public static class Application
    {
        public static string unityVersion => "6000.0.40f1";
        public static string version { get; set; } = "27.0.0";
        public static string productName => "Football Manager";
        public static bool isPlaying => true;
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static string dataPath => Path.Combine(BepInEx.Paths.GameRootPath, "fm_Data");
        public static string persistentDataPath => Path.Combine(BepInEx.Paths.GameRootPath, "persistent");
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        private static readonly List<LogCallback> _logs = new();
        public static void RegisterLogCallbackThreaded(LogCallback cb) { lock (_logs) _logs.Add(cb); }
        public static event LogCallback? logMessageReceivedThreaded { add { if (value != null) RegisterLogCallbackThreaded(value); } remove { lock (_logs) _logs.Remove(value!); } }
        /// <summary>
        /// In this stub, logMessageReceived shares the threaded list, so its callbacks run on
        /// whichever thread logged; in Unity they run only on the main thread.
        /// </summary>
        public static event LogCallback? logMessageReceived { add { if (value != null) RegisterLogCallbackThreaded(value); } remove { lock (_logs) _logs.Remove(value!); } }
        /// <summary>Every message Debug.Log* writes goes to the registered callbacks.</summary>
        internal static void Logar(string msg, string pilha, LogType tipo)
        {
            LogCallback[] cbs; lock (_logs) cbs = _logs.ToArray();
            foreach (var cb in cbs) cb(msg, pilha, tipo);
        }

        private static Il2CppSystem.Action? _unloading;
        public static Il2CppSystem.Action? unloading { get => _unloading; set => _unloading = value; }
        /// <summary>The game is closing: raises unloading (the host calls it at quit).</summary>
        public static void Sair() => _unloading?.Invoke();
        /// <summary>
        /// This stub only logs the URL and opens nothing, unlike Unity, which opens it in the
        /// browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"OpenURL {url}");
        /// <summary>
        /// This stub raises unloading and leaves the process running, unlike Unity, which ends the
        /// player.
        /// </summary>
        public static void Quit() => Sair();
    }

    public static class Debug
    {
        public static void Log(object m) => Application.Logar(m?.ToString() ?? "null", Environment.StackTrace, LogType.Log);
        public static void LogWarning(object m) => Application.Logar(m?.ToString() ?? "null", Environment.StackTrace, LogType.Warning);
        public static void LogError(object m) => Application.Logar(m?.ToString() ?? "null", Environment.StackTrace, LogType.Error);
        public static void LogException(Exception e) => Application.Logar(e.Message, e.StackTrace ?? "", LogType.Exception);
    }

    public enum GraphicsDeviceType { Direct3D11 = 2, Direct3D12 = 18, Vulkan = 21, Null = 4 }

    /// <summary>What the machine has: memory and CPU from this machine; the graphics card is none.</summary>
    public static class SystemInfo
    {
        public static int systemMemorySize
        {
            get
            {
                if (MemoriaForcada.HasValue) return MemoriaForcada.Value;
                try
                {
                    var linha = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
                    return (int)(long.Parse(linha.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024);
                }
                catch { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); }
            }
        }
        /// <summary>The host's "ram" setting (a machine with less memory than this one).</summary>
        public static int? MemoriaForcada { get; set; }
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// This stub always gives 0, unlike Unity, which reports the CPU's clock in MHz.
        /// </summary>
        public static int processorFrequency => 0;
        /// <summary>
        /// Where the environment variable is unset, this stub gives the process architecture name;
        /// Unity gives the CPU model name.
        /// </summary>
        public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        /// <summary>
        /// The graphics values below are fixed in this stub, unlike Unity, which reports the actual
        /// graphics card.
        /// </summary>
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "none";
        public static string graphicsDeviceVersion => "Null";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => 50;
        public static int maxTextureSize => 16384;
        public static bool supportsInstancing => true;
        public static bool supportsComputeShaders => true;
        public static bool supports32bitsIndexBuffer => true;
        public static NPOTSupport npotSupport => NPOTSupport.Full;
        /// <summary>
        /// This stub gives the machine name, unlike Unity, which gives a hashed hardware
        /// identifier.
        /// </summary>
        public static string deviceUniqueIdentifier => Environment.MachineName;
    }
    public enum NPOTSupport { None = 0, Restricted = 1, Full = 2 }

    public static class Resources
    {
        /// <summary>Every live object of the type, scene objects and loaded assets alike.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Vivos<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Il2CppSystem.Type t) => Object.Vivos<Object>().Where(t.Gerenciado.IsInstanceOfType).ToArray();
        /// <summary>
        /// This stub unloads nothing and returns an operation that is already done; Unity frees
        /// assets nothing references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation(true);
        /// <summary>
        /// This stub matches any live object by the last path segment and ignores the folders;
        /// Unity loads only from Resources folders by the full path.
        /// </summary>
        public static T? Load<T>(string caminho) where T : Object => Object.Vivos<T>().FirstOrDefault(o => o.name == Path.GetFileName(caminho));
    }

    public class AsyncOperation : YieldInstruction
    {
        internal AsyncOperation(bool pronto) { isDone = pronto; }
        public bool isDone { get; internal set; }
        /// <summary>
        /// Progress is only ever 0 or 1 in this stub, and every operation is created already done;
        /// Unity reports gradual progress.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
    }

    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundleCreateRequest(AssetBundle? b) : base(true) { assetBundle = b; }
        public AssetBundle? assetBundle { get; }
    }

    public sealed class AssetBundleRequest : AsyncOperation
    {
        internal AssetBundleRequest(Object? a, Object[] todos) : base(true) { asset = a; allAssets = new Il2CppReferenceArray<Object>(todos); }
        public Object? asset { get; }
        public Il2CppReferenceArray<Object> allAssets { get; }
    }

    /// <summary>
    /// A bundle file (stand-in format, JSON): { "prefabs": { "assets/x.prefab": node }, "textures":
    /// { "name": "file.png" } } where node = { "name", "position": [x,y,z], "euler": [x,y,z],
    /// "scale": [x,y,z], "mesh": "box"|"plane", "size": [x,y,z], "color": "#RRGGBB",
    /// "children": [node…] }. Texture files sit beside the bundle.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> _assets = new(StringComparer.OrdinalIgnoreCase);
        private static readonly List<AssetBundle> _abertos = new();
        public string Arquivo { get; private set; } = "";

        /// <summary>
        /// This stub loads synchronously and hands back a request that is already done, unlike
        /// Unity, which loads in the background.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string arquivo) => new(LoadFromFile(arquivo));
        public static AssetBundle? LoadFromFile(string arquivo)
        {
            try
            {
                lock (_abertos) if (_abertos.Any(b => b.Arquivo == arquivo && !b.Destruido)) { Debug.LogError($"The AssetBundle '{arquivo}' can't be loaded because another AssetBundle with the same files is already loaded."); return null; }
                using var doc = JsonDocument.Parse(File.ReadAllText(arquivo));
                var b = new AssetBundle { name = Path.GetFileName(arquivo), Arquivo = arquivo };
                var pasta = Path.GetDirectoryName(arquivo)!;
                if (doc.RootElement.TryGetProperty("prefabs", out var ps))
                    foreach (var p in ps.EnumerateObject())
                    {
                        var go = No(p.Value, null);
                        foreach (var t in go.transform.Descendentes(true)) t.gameObject.EhAsset = true;
                        b._assets[p.Name.ToLowerInvariant()] = go;
                    }
                if (doc.RootElement.TryGetProperty("textures", out var ts))
                    foreach (var t in ts.EnumerateObject())
                    {
                        var tex = new Texture2D(2, 2) { name = t.Name };
                        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(Path.Combine(pasta, t.Value.GetString()!)))) throw new InvalidDataException($"textura {t.Name}");
                        b._assets["assets/" + t.Name.ToLowerInvariant() + ".png"] = tex;
                    }
                lock (_abertos) _abertos.Add(b);
                return b;
            }
            catch (Exception e) { Debug.LogError($"Unable to open archive file: {arquivo} ({e.Message})"); return null; }
        }

        private static Vector3 V(JsonElement e, string nome, Vector3 padrao) =>
            e.TryGetProperty(nome, out var a) ? new Vector3(a[0].GetSingle(), a[1].GetSingle(), a[2].GetSingle()) : padrao;

        private static GameObject No(JsonElement e, Transform? pai)
        {
            var go = new GameObject(e.TryGetProperty("name", out var n) ? n.GetString()! : "GameObject", false);
            if (pai != null) go.transform.SetParent(pai, false);
            go.transform.localPosition = V(e, "position", Vector3.zero);
            go.transform.localRotation = Quaternion.Euler(V(e, "euler", Vector3.zero));
            go.transform.localScale = V(e, "scale", Vector3.one);
            if (e.TryGetProperty("mesh", out var m))
            {
                var malha = Mesh.Primitiva(m.GetString() == "plane" ? PrimitiveType.Plane : PrimitiveType.Cube);
                var tam = V(e, "size", Vector3.one);
                malha.vertices = malha.vertices.Select(v => Vector3.Scale(v, tam)).ToArray();
                go.AddComponentSemChecar(typeof(MeshFilter)).GetComponent<MeshFilter>()!.sharedMesh = malha;
                var mat = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Declarar("Universal Render Pipeline/Lit")) { name = go.name };
                if (e.TryGetProperty("color", out var c) && ColorUtility.TryParseHtmlString(c.GetString(), out var cor)) mat.SetColor("_BaseColor", cor);
                ((MeshRenderer)go.AddComponentSemChecar(typeof(MeshRenderer))).sharedMaterial = mat;
            }
            if (e.TryGetProperty("children", out var fs)) foreach (var f in fs.EnumerateArray()) No(f, go.transform);
            return go;
        }

        public string[] GetAllAssetNames() => _assets.Keys.ToArray();
        public bool Contains(string nome) => _assets.ContainsKey(nome);
        public AssetBundleRequest LoadAssetAsync<T>(string nome) where T : Object => new(LoadAsset<T>(nome), Array.Empty<Object>());
        /// <summary>
        /// This stub matches only the full key (case-insensitively), unlike Unity, which also
        /// accepts the asset's short name.
        /// </summary>
        public T? LoadAsset<T>(string nome) where T : Object => _assets.TryGetValue(nome, out var o) ? o as T : null;
        public AssetBundleRequest LoadAllAssetsAsync<T>() where T : Object => new(null, _assets.Values.OfType<T>().ToArray<Object>());
        public T[] LoadAllAssets<T>() where T : Object => _assets.Values.OfType<T>().ToArray();
        public void Unload(bool tudo)
        {
            if (tudo) foreach (var a in _assets.Values) Motor.DestruirAgora(a);
            _assets.Clear();
            lock (_abertos) _abertos.Remove(this);
            Motor.DestruirAgora(this);
        }
        public static AssetBundle[] GetAllLoadedAssetBundles() { lock (_abertos) return _abertos.ToArray(); }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
