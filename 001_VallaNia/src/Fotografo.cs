/*
 * Polls a request folder once per second for a JSON request, then works through its angles one at
 * a time. For each angle it sets a shared static pose (Posicao, Rotacao, Fov), waits, captures the
 * screen, waits again and moves on. The pose is pushed onto cameras from two places: the
 * per-camera render callback hooked by Instalar, and LateUpdate. This keeps the game's camera
 * scripts, which stay disabled for the whole request, from moving the view back. At the start it
 * logs every camera and the renderers in the bench band, builds a high-depth copy camera and, if
 * asked, swaps the lighting for a bright daylight setup; Terminar undoes all of this and writes a
 * JSON summary beside the pictures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace VallaNia;

/// <summary>
/// Fotógrafo de teste: sob pedido (arquivo), posa a câmera do jogo em ângulos
/// diferentes, fotografa e avisa o que aconteceu. Serve para achar o
/// enquadramento certo dos painéis sem precisar ler mais objetos do jogo.
///
/// Pedido: a pasta do fotógrafo tem pedido.json com id, ângulos (olho e
/// para onde olhar, em coordenadas do estádio) e espera; o jogo fotografa cada
/// ângulo e escreve feito.json + as fotos em saida/&lt;id&gt;.
///
/// A pose é aplicada antes de cada câmera desenhar e também em LateUpdate;
/// a foto é tirada no Update depois da espera.
/// </summary>
public sealed class Fotografo : MonoBehaviour
{
    /// <summary>
    /// Fotografar sets _proximo to now plus this value, so Avancar and the next pose run only after
    /// it has elapsed.
    /// </summary>
    private const float DepoisDaFoto = 0.6f; /// tempo entre ângulos (carregar a foto em disco)

    /// <summary>
    /// Case-insensitive matching lets keys such as "Id" or "ANGULOS" bind to the lowercase
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions Opc = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// pos and olhar are read as [x, y, z]; a pos that is missing or not of length 3 falls back to
    /// the game's framing as if jogo were true, and a missing olhar aims at the origin.
    /// </summary>
    private sealed class Angulo
    {
        public string nome { get; set; }
        public float[] pos { get; set; }
        public float[] olhar { get; set; }
        /// <summary>
        /// Posicionar replaces values at or below 1 with 40.
        /// </summary>
        public float fov { get; set; } = 40f;
        public bool jogo { get; set; } /// usar o enquadramento que o jogo já tem (corrigido por CameraAcima)
    }

    /// <summary>
    /// Comecar accepts it only with a non-blank id and at least one angle; Posicionar raises espera
    /// to at least 0.5 seconds.
    /// </summary>
    private sealed class Pedido
    {
        public string id { get; set; }
        public List<Angulo> angulos { get; set; } = new();
        public float espera { get; set; } = 2.5f;
        public bool dia { get; set; } /// ligar um sol forte e apagar as outras luzes
    }

    private static string Pasta => Path.Combine(Plugin.Pasta, "fotografo");
    private static string ArquivoPedido => Path.Combine(Pasta, "pedido.json");

    /// <summary>Verdadeiro enquanto um pedido está rodando.</summary>
    internal static bool Ativo => _emPedido;

    /// <summary>
    /// Il2CppInterop wraps native objects through this pointer constructor, so an injected
    /// MonoBehaviour needs it.
    /// </summary>
    public Fotografo(IntPtr p) : base(p) { }

    private static Camera _cam;
    private static Camera _fotoCam; /// cópia da câmera do jogo, usada só nas fotos (com pose livre)
    /// <summary>
    /// _i indexes angulos; _proximo is the unscaled time when the next step may run; _fotografou
    /// switches between capturing and advancing.
    /// </summary>
    private Pedido _pedido;
    private int _i;
    private float _proximo;
    private bool _fotografou;
    private float _proximaOlhada;
    /// <summary>
    /// Text snapshot of the game camera's pose, taken before anything is changed and copied into
    /// the summary.
    /// </summary>
    private string _poseJogo;
    private (Vector3 pos, Quaternion rot, float fov) _jogo; /// a mesma pose, para os ângulos do jogo
    private static bool _emPedido;
    private readonly List<string> _fotos = new();
    private readonly List<Behaviour> _desligados = new(); /// scripts da câmera do jogo desligados no pedido
    /// <summary>
    /// One snapshot per light, taken before day mode changes it, so DesligarDia can restore
    /// enabled, intensity, rotation and color.
    /// </summary>
    private readonly List<(Light luz, bool ligada, float intensidade, Quaternion rotacao, Color cor)> _luzes = new();
    private Color _ambiente;
    private float _ambienteIntensidade;
    private bool _diaLigado;

    /// <summary>
    /// Avisa todo frame que uma câmera vai desenhar (antes de renderizar), e se
    /// há pose do fotógrafo aplica ali, na hora.
    /// </summary>
    public static void Instalar(Harmony h)
    {
        try
        {
            // The managed delegate is converted into an IL2CPP Action so it can join the native
            // event; it is never removed, so AntesDeDesenhar runs for every camera render from
            // then on.
            RenderPipelineManager.beginCameraRendering +=
                DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ScriptableRenderContext, Camera>>(
                    new Action<ScriptableRenderContext, Camera>(AntesDeDesenhar));
            Plugin.L.LogInfo("fotógrafo: pose da câmera aplicada antes de desenhar (teste automático em jogo)");
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"fotógrafo: gancho de desenho falhou ({e.Message}); a pose vai só no LateUpdate");
        }
    }

    /// <summary>
    /// A non-null Posicao means a pose is active and Rotacao and Fov are read with it; null leaves
    /// every camera to the game.
    /// </summary>
    internal static Vector3? Posicao;
    internal static Quaternion Rotacao;
    internal static float Fov = 40f;
    /// <summary>
    /// Names already logged, so each camera is logged once per process; the "late:" prefix keeps
    /// the LateUpdate entries apart from the render-callback ones.
    /// </summary>
    private static readonly HashSet<string> _vistas = new();
    private static readonly Dictionary<string, int> _desenhos = new(); /// câmeras que desenharam no pedido (diagnóstico)

    private static void AntesDeDesenhar(ScriptableRenderContext ctx, Camera cam)
    {
        if (cam == null) return;
        // Counting happens before any filtering, so the diagnostic also covers UI, reflection and
        // photo cameras.
        if (_emPedido)
        {
            string chave = $"{cam.name} ({cam.cameraType})";
            _desenhos[chave] = _desenhos.TryGetValue(chave, out int n) ? n + 1 : 1;
        }
        /// câmeras de UI e de reflexo ficam como estão
        if (Posicao == null) return;
        // The photo camera is skipped here because LateUpdate already poses it, and non-Game
        // camera types are left alone.
        if (cam.cameraType != CameraType.Game || cam == _fotoCam) return;
        string nome = cam.name ?? "";
        // Case-insensitive substring test, so names such as "MatchUICam" or "PlanarReflection" are
        // skipped.
        if (nome.IndexOf("UI", StringComparison.OrdinalIgnoreCase) >= 0 ||
            nome.IndexOf("Reflection", StringComparison.OrdinalIgnoreCase) >= 0) return;
        if (_vistas.Add(nome))
            Plugin.L.LogInfo($"fotógrafo: câmera que desenha: '{nome}' (pose aplicada)");
        Aplicar(cam);
    }

    /// <summary>
    /// Callers must have checked that Posicao has a value; otherwise .Value throws.
    /// </summary>
    private static void Aplicar(Camera cam)
    {
        cam.transform.position = Posicao.Value;
        cam.transform.rotation = Rotacao;
        cam.fieldOfView = Fov;
    }

    private void LateUpdate()
    {
        // The empty catch drops only this frame's posing; the next frame tries again.
        try
        {
            /// câmera das fotos: fica desligada no jogo normal; no pedido segue
            /// a pose livre
            if (_fotoCam != null)
            {
                bool emPose = Posicao != null;
                // The photo camera is enabled exactly while a pose is active and turned off as
                // soon as Posicao becomes null.
                if (_fotoCam.enabled != emPose) _fotoCam.enabled = emPose;
                if (emPose) Aplicar(_fotoCam);
            }
            /// a câmera principal do início do pedido: ligada e na pose
            if (Posicao != null && _cam != null)
            {
                if (!_cam.enabled) _cam.enabled = true;
                Aplicar(_cam);
            }
            /// e todas as câmeras ativas de campo recebem a pose: qualquer uma
            /// que chegue a desenhar já sai do lugar certo (a do jogo pode ser
            /// outra que não a Camera.main)
            if (Posicao != null)
                foreach (Camera cc in Camera.allCameras)
                {
                    // Same filter as AntesDeDesenhar: only Game cameras, and no names containing
                    // UI or Reflection.
                    if (cc == null || cc.cameraType != CameraType.Game || cc == _fotoCam) continue;
                    string nome = cc.name ?? "";
                    if (nome.IndexOf("UI", StringComparison.OrdinalIgnoreCase) < 0 &&
                        nome.IndexOf("Reflection", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        if (_vistas.Add("late:" + nome))
                            Plugin.L.LogInfo($"fotógrafo: câmera ativa (LateUpdate): '{nome}'");
                        Aplicar(cc);
                    }
                }
        }
        catch { }
    }

    private void Update()
    {
        try
        {
            // While idle the file is checked once per second of unscaled time, so polling keeps
            // working when timeScale is 0.
            if (_pedido == null)
            {
                if (Time.unscaledTime < _proximaOlhada) return;
                _proximaOlhada = Time.unscaledTime + 1f;
                if (File.Exists(ArquivoPedido)) Comecar();
                return;
            }
            // Posicionar clears _fotografou and Fotografar sets it, so each angle goes: pose, wait
            // espera, capture, wait DepoisDaFoto, next angle.
            if (Time.unscaledTime < _proximo) return;
            if (!_fotografou) Fotografar();
            else Avancar();
        }
        catch (Exception e)
        {
            Plugin.L.LogError($"fotógrafo: {e}");
            // Any exception ends the request; Terminar writes a summary with the message only if a
            // request was already accepted.
            Terminar(e.Message);
        }
    }

    private void Comecar()
    {
        string texto = File.ReadAllText(ArquivoPedido);
        // Deleting right after reading keeps the next poll from taking the same request again,
        // even if the JSON then fails to parse.
        File.Delete(ArquivoPedido);
        Pedido p = JsonSerializer.Deserialize<Pedido>(texto, Opc);
        if (p == null || string.IsNullOrWhiteSpace(p.id) || p.angulos.Count == 0)
        {
            Plugin.L.LogWarning("fotógrafo: pedido vazio ou sem id; ignorado");
            return;
        }
        _pedido = p;
        _i = 0;
        _fotos.Clear();
        _cam = Camera.main; /// a do jogo
        // Vec formats position and Euler angles to one decimal, and the fov gets one decimal too.
        _poseJogo = _cam == null ? null : $"pos {Vec(_cam.transform.position)} rot {Vec(_cam.transform.eulerAngles)} fov {_cam.fieldOfView:0.0}";
        if (_cam != null) _jogo = (_cam.transform.position, _cam.transform.rotation, _cam.fieldOfView);
        Directory.CreateDirectory(Saida(p.id));
        ListarCameras();
        ListarBancos();
        // The copy is made from _cam before the game's camera scripts are disabled; _desenhos is
        // cleared only afterwards, just before counting is switched on for this request.
        CriarFotoCam(_cam);
        _desenhos.Clear();
        _emPedido = true;
        DesligarCameraDoJogo(_cam);
        if (p.dia) LigarDia();
        Plugin.L.LogInfo($"fotógrafo: pedido '{p.id}', {p.angulos.Count} ângulo(s), malha {Malha.Montada ?? "nenhuma"}; câmera do jogo: {_poseJogo ?? "não achei"}");
        // The first pose is applied at once; the first capture waits for espera.
        Posicionar();
    }

    /// <summary>
    /// Example: pos [0, 20, -40] and olhar [0, 0, 0] give a direction of (0, -20, 40) normalized,
    /// so the camera faces +Z tilted down by about 26.6 degrees.
    /// </summary>
    private void Posicionar()
    {
        Angulo a = _pedido.angulos[_i];
        /// câmera do jogo: foto no enquadramento que o jogo já tem
        if (a.jogo || a.pos == null || a.pos.Length != 3)
        {
            // The pose comes from the game's camera as it was when the request began: its
            // scripts are off, so the camera itself still holds the previous angle's pose.
            // Corrigir lifts it when needed and otherwise gives it back unchanged.
            Posicao = null;
            if (_cam != null)
            {
                CameraAcima.Corrigir(_jogo.pos, _jogo.rot, out Vector3 cp, out Quaternion cr);
                Rotacao = cr;
                Fov = _jogo.fov;
                Posicao = cp;
            }
        }
        else
        {
            Vector3 olho = new(a.pos[0], a.pos[1], a.pos[2]);
            Vector3 alvo = a.olhar is { Length: 3 } ? new Vector3(a.olhar[0], a.olhar[1], a.olhar[2]) : Vector3.zero;
            Rotacao = Quaternion.LookRotation((alvo - olho).normalized, Vector3.up);
            // For example, a fov of 0 or 1 becomes 40.
            Fov = a.fov > 1f ? a.fov : 40f;
            Posicao = olho;
        }
        _fotografou = false;
        // An espera of 0 or 0.2 becomes 0.5 seconds.
        _proximo = Time.unscaledTime + Math.Max(0.5f, _pedido.espera);
    }

    private void Fotografar()
    {
        // A missing name becomes "angulo2" for index 2, and only letters, digits, '-' and '_'
        // survive, so "vista lateral/1" becomes "vistalateral1"; a repeated name writes to the
        // same file and appears twice in fotos.
        string nome = _pedido.angulos[_i].nome ?? $"angulo{_i}";
        nome = new string(nome.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        string arquivo = Path.Combine(Saida(_pedido.id), nome + ".png");
        // Unity writes the screenshot at the end of the frame, not during this call, and the
        // DepoisDaFoto wait follows it.
        ScreenCapture.CaptureScreenshot(arquivo);
        Camera cam = _cam;
        if (cam != null)
            Plugin.L.LogInfo($"fotógrafo: foto '{nome}' com a câmera em {Vec(cam.transform.position)} rot {Vec(cam.transform.eulerAngles)} fov {cam.fieldOfView:0} " +
                             $"(ligada={cam.enabled}, main={(Camera.main == null ? "nenhuma" : Camera.main == cam ? "esta" : Camera.main.name)})");
        _fotos.Add(nome);
        _fotografou = true;
        _proximo = Time.unscaledTime + DepoisDaFoto;
    }

    private void Avancar()
    {
        _i++;
        // After the last angle the request ends with no error.
        if (_i >= _pedido.angulos.Count) { Terminar(null); return; }
        Posicionar();
    }

    /// <summary>
    /// Desliga, por todo o pedido, os scripts que comandam a câmera do jogo;
    /// ao terminar, todos são religados.
    /// </summary>
    private void DesligarCameraDoJogo(Camera cam)
    {
        _desligados.Clear();
        if (cam == null)
            return;
        /// desliga o que comandava a camera do jogo (Cinemachine, câmera da partida, diretor de câmera)
        string[] comandam = { "CinemachineBrain", "MatchCamera", "CameraDirectorComponent" };
        // Matching is by exact IL2CPP type name, and only enabled behaviours are recorded, so
        // ReligarCameraDoJogo never enables one that was already off.
        foreach (Behaviour b in FindObjectsByType<Behaviour>(FindObjectsSortMode.None))
        {
            if (b == null || !b.enabled) continue;
            if (Array.IndexOf(comandam, b.GetIl2CppType().Name) < 0) continue;
            b.enabled = false;
            _desligados.Add(b);
        }
        Plugin.L.LogInfo($"fotógrafo: {_desligados.Count} script(s) de câmera do jogo desligado(s): " +
                         string.Join(", ", _desligados.Select(b => b.GetIl2CppType().Name)));
    }

    private static bool _bancosListados;

    /// <summary>
    /// Modo dia: as luzes direcionais viram um sol forte de cima, as demais
    /// luzes ligadas são apagadas e o ambiente fica mais claro.
    /// </summary>
    private void LigarDia()
    {
        _luzes.Clear();
        _ambiente = RenderSettings.ambientLight;
        _ambienteIntensidade = RenderSettings.ambientIntensity;
        int sois = 0, apagadas = 0;
        /// guarda o estado de cada luz para religar tudo no fim
        foreach (Light l in FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            if (l == null) continue;
            _luzes.Add((l, l.enabled, l.intensity, l.transform.rotation, l.color));
            // Every directional light, even a disabled one, is switched on and turned the same
            // way; other lights that were on are switched off, and those already off are left as
            // they were.
            if (l.type == LightType.Directional)
            {
                l.enabled = true;
                l.transform.rotation = Quaternion.Euler(55f, -35f, 0f);
                // Intensity is only raised to 1.4, never lowered.
                l.intensity = Math.Max(l.intensity, 1.4f);
                l.color = new Color(1f, 0.97f, 0.92f);
                sois++;
            }
            else if (l.enabled)
            {
                /// luz do jogo: desligada no modo dia
                l.enabled = false;
                apagadas++;
            }
        }
        RenderSettings.ambientLight = new Color(0.62f, 0.66f, 0.72f);
        // The ambient intensity is raised to at least 1.1 and kept if it was already higher.
        RenderSettings.ambientIntensity = Math.Max(1.1f, _ambienteIntensidade);
        _diaLigado = true;
        Plugin.L.LogInfo($"fotógrafo: modo dia: {sois} sol(es), {apagadas} luz(es) apagada(s)");
    }

    private void DesligarDia()
    {
        // Without day mode nothing was saved, so Terminar can call this every time.
        if (!_diaLigado) return;
        foreach (var (luz, ligada, intenc, rot, cor) in _luzes)
            if (luz != null) { luz.enabled = ligada; luz.intensity = intenc; luz.transform.rotation = rot; luz.color = cor; }
        _luzes.Clear();
        RenderSettings.ambientLight = _ambiente;
        RenderSettings.ambientIntensity = _ambienteIntensidade;
        _diaLigado = false;
    }

    private void ReligarCameraDoJogo()
    {
        foreach (Behaviour b in _desligados)
            if (b != null) b.enabled = true;
        _desligados.Clear();
    }

    /// <summary>Câmeras que o jogo tem na cena (para escolher qual é a do campo).</summary>
    private static void ListarCameras()
    {
        try
        {
            var linhas = new List<string>();
            // Unlike Camera.allCameras, this includes inactive objects and disabled cameras.
            foreach (Camera c in FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (c == null || c == _fotoCam) continue; /// a própria das fotos só polui a lista
                RenderTexture alvo = c.targetTexture;
                linhas.Add($"'{c.name}' tipo={c.cameraType} ligada={c.enabled}/{c.gameObject.activeInHierarchy} prof={c.depth:0.#} " +
                           $"alvo={(alvo == null ? "tela" : $"{alvo.name} {alvo.width}x{alvo.height}")} pos={Vec(c.transform.position)} " +
                           $"pai={(c.transform.parent == null ? "-" : c.transform.parent.name)} main={c == Camera.main}");
            }
            Plugin.L.LogInfo($"fotógrafo: {linhas.Count} câmera(s) na cena:\n  " + string.Join("\n  ", linhas));
        }
        catch (Exception e) { Plugin.L.LogWarning($"fotógrafo: listar câmeras: {e.Message}"); }
    }

    /// <summary>
    /// Lista (uma vez só) os renderers que estão na faixa dos bancos do
    /// patrocinador. Filtra só a região de campo (X entre 34 e 46) e fora da
    /// rota do mod, para a lista ser legível; mostra quem (na hierarquia) e se
    /// está ativo agora.
    /// </summary>
    private static void ListarBancos()
    {
        // The static flag means the list is written only on the first request in the process.
        if (_bancosListados) return;
        _bancosListados = true;
        try
        {
            var linhas = new List<string>();
            foreach (Renderer r in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r == null) continue;
                Bounds b = r.bounds;
                Vector3 c = b.center;
                float ax = Math.Abs(c.x);
                /// os bancos do logo do patrocinador: X entre 34 e 46 (um em cada
                /// lado); a Z e a altura limitam ao nível do campo
                if (ax < 34f || ax > 46f || Math.Abs(c.z) > 32f || c.y > 5f)
                    continue;
                var caminho = new List<string>();
                Transform t = r.transform;
                // Up to 8 names from the renderer up through its parents, joined as "self < parent
                // < grandparent".
                for (int i = 0; i < 8 && t != null; i++, t = t.parent) caminho.Add(t.name);
                string hierarquia = string.Join(" < ", caminho);
                /// fora da rota do mod: os painéis e a malha são outras coisas
                if (hierarquia.Contains("Adboard") || hierarquia.Contains("TaoMalha_") || hierarquia.Contains("TaoStadium")) continue;
                linhas.Add($"{r.GetIl2CppType().Name} ativo={(r.enabled && r.gameObject.activeInHierarchy ? 1 : 0)} " +
                           $"min={Vec(b.min)} max={Vec(b.max)} :: {hierarquia}");
                // The log stops at 120 lines.
                if (linhas.Count >= 120) break;
            }
            Plugin.L.LogInfo($"fotógrafo: {linhas.Count} renderer(s) na faixa dos bancos:\n  " + string.Join("\n  ", linhas));
        }
        catch (Exception e) { Plugin.L.LogWarning($"fotógrafo: listar bancos: {e.Message}"); }
    }

    /// <summary>
    /// Cria (uma vez) a câmera das fotos: cópia da do jogo, desligada, no topo
    /// do empilhamento de câmeras. Se der errado, fica só a câmera do jogo.
    /// </summary>
    private static void CriarFotoCam(Camera modelo)
    {
        try
        {
            // Created once, DontDestroyOnLoad keeps it across scene loads; later requests reuse it
            // but copy settings again from the current main camera.
            if (_fotoCam == null)
            {
                var go = new GameObject("TaoFotoCam");
                DontDestroyOnLoad(go);
                _fotoCam = go.AddComponent<Camera>();
            }
            // Camera.allCameras lists only enabled cameras, so depths of -1, 0 and 2 give the
            // photo camera 7, and with no other camera it gets 5.
            float topo = 0f;
            foreach (Camera c in Camera.allCameras)
                if (c != null && c != _fotoCam) topo = Math.Max(topo, c.depth);
            // CopyFrom overwrites every setting, so depth, clip planes and enabled must be set
            // after it.
            if (modelo != null) _fotoCam.CopyFrom(modelo);
            _fotoCam.depth = topo + 5f;
            _fotoCam.nearClipPlane = 0.3f;
            _fotoCam.farClipPlane = Math.Max(_fotoCam.farClipPlane, 2000f);
            _fotoCam.enabled = false;
            RenderTexture alvo = _fotoCam.targetTexture;
            Plugin.L.LogInfo($"fotógrafo: câmera das fotos pronta (cópia de '{(modelo == null ? "nenhuma" : modelo.name)}', " +
                             $"prof {_fotoCam.depth:0.#}, alvo {(alvo == null ? "tela" : alvo.name)})");
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"fotógrafo: câmera das fotos falhou ({e.Message}); fica só a câmera do jogo");
            // With _fotoCam null, LateUpdate skips the photo camera and shots rely on the posed
            // game cameras alone.
            _fotoCam = null;
        }
    }

    /// <summary>
    /// Clearing Posicao and _emPedido first stops all posing and counting before scripts and lights
    /// are restored.
    /// </summary>
    private void Terminar(string erro)
    {
        Posicao = null;
        _emPedido = false;
        if (_fotoCam != null) _fotoCam.enabled = false;
        if (_desenhos.Count > 0)
            Plugin.L.LogInfo("fotógrafo: câmeras que desenharam no pedido: " +
                             string.Join(", ", _desenhos.Select(kv => $"{kv.Key} x{kv.Value}")));
        ReligarCameraDoJogo();
        DesligarDia();
        // When an error hits with no accepted request, cleanup still runs but no summary is
        // written.
        if (_pedido == null) return;
        var resumo = new Dictionary<string, object>
        {
            ["id"] = _pedido.id,
            ["malha"] = Malha.Montada,
            ["camera_jogo"] = _poseJogo,
            ["fotos"] = _fotos.ToArray(),
            ["erro"] = erro,
            ["quando"] = DateTime.Now.ToString("s")
        };
        // The summary is written after scripts and lights have been restored and lists the file
        // names captured before any error.
        try
        {
            File.WriteAllText(Path.Combine(Saida(_pedido.id), "feito.json"), JsonSerializer.Serialize(resumo));
            Plugin.L.LogInfo($"fotógrafo: pedido '{_pedido.id}' {(erro == null ? "pronto" : "falhou: " + erro)}, {_fotos.Count} foto(s)");
        }
        // A null request sends Update back to polling for the next file, also when the summary
        // could not be written.
        finally { _pedido = null; }
    }

    private static string Saida(string id) => Path.Combine(Pasta, "saida", id);
    /// <summary>
    /// Example: (1.26, 2, 40) becomes "[1.3, 2.0, 40.0]".
    /// </summary>
    private static string Vec(Vector3 v) => $"[{v.x:0.0}, {v.y:0.0}, {v.z:0.0}]";
}
