/*
 * Polls the stadium from Unity's Update on unscaled time and drives the rest of the plug-in from
 * this one loop. Each tick advances the crowd filler and notices new setups through the
 * Ganchos.Setups counter. It then finds or reuses the live Stadium; when the stadium disappears,
 * it unloads painter, 3D model, mesh, crowd and dump state. For a live stadium the recipe picks
 * the route: a 3D model is tried at once, a custom mesh waits for the six-second build and then
 * drives board adjustment for up to 120 s, and otherwise materials are painted inside a time
 * window.
 */
using BepInEx.Core.Logging;
using FM.Graphics.StadiumBuilder;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace VallaNia;

/// <summary>
/// Relógio que acompanha o estádio depois do setup: nota quando o estádio
/// nasce e espera os seis segundos de obra antes de despejar e pintar.
///
/// O contador de milissegundos aqui é só para achar gargalo de mod.
/// </summary>
public sealed class Vigia : MonoBehaviour
{
    /// <summary>
    /// Static and restarted on every throttled tick; the finally block reads it to log slow ticks.
    /// </summary>
    private static readonly System.Diagnostics.Stopwatch Cron = new();
    private const float JanelaConferir = 30f;
    private const float JanelaProcura = 300f;
    // As placas são procuradas de 2 em 2 s nos 30 primeiros segundos da
    // malha; depois de 10 em 10 s até completar 120 s.
    private const float PlacasRapido = 30f;
    private const float PlacasFim = 120f;
    // A pintura fica ativa até 60 s depois do estádio pronto (e 60 s depois
    // de cada troca de receitas).
    private const float PintarJanela = 60f;

    /// <summary>
    /// Time of the next throttled check; setting it to zero forces a check on the next frame.
    /// </summary>
    private float _proxima;
    /// <summary>
    /// Instance ID of the watched stadium. Zero means none, which also makes the unload branch run
    /// only once per vanished stadium.
    /// </summary>
    private int _instancia;
    private float _prontoEm;
    /// <summary>
    /// Recipe signature used for the last painting; a different value from Receitas undoes the
    /// painting and reopens the window.
    /// </summary>
    private string? _assinatura;
    private bool _avisado;
    private bool _avisoPeca;
    private float _nascimento;
    private float _proximoPulso;
    private bool _dumpAvisado;
    private bool _semMalhaAvisado;
    private float _proximoEncher;
    /// <summary>
    /// _estadio and _builder are static, so every Vigia instance shares them; both are cleared when
    /// the stadium changes or vanishes.
    /// </summary>
    private static Stadium? _estadio;
    private static StadiumBuilder? _builder;
    private int _setups;
    private float _malhaEm;
    private float _proximaPlaca;
    private bool _placasDesisti;
    private float _pintarAte;
    private int _lentos;

    // Momento do último Setup visto nos ganchos.
    private float _setupEm = -1000f;

    // Medições novas reiniciam a procura de placas.
    private int _medicoes = -1;

    /// <summary>
    /// Il2CppInterop creates the managed wrapper of an injected MonoBehaviour through this pointer
    /// constructor.
    /// </summary>
    public Vigia(nint p) : base(p)
    {
    }

    /// <summary>
    /// Caches the first StadiumBuilder found. The scene is searched again only after _builder is
    /// cleared by a new or vanished stadium.
    /// </summary>
    private static StadiumBuilder? Builder()
    {
        if (_builder == null)
        {
            var todos = UnityEngine.Object.FindObjectsByType<StadiumBuilder>(FindObjectsSortMode.None);
            _builder = todos != null && todos.Length > 0 ? todos[0] : null;
        }
        return _builder;
    }

    private void Update()
    {
        float t = Time.unscaledTime;
        // The crowd step runs every 0.5 s, because it sits before the throttle's early return.
        if (t >= _proximoEncher) { _proximoEncher = t + 0.5f; TorcidaEncher.Passo(Torcida.Controlador); }
        // A changed counter marks a new setup. Its time opens the 30 s window in which the stadium
        // reference is looked up again.
        if (Ganchos.Setups != _setups)
        {
            _setups = Ganchos.Setups;
            _setupEm = t;
            _proxima = 0f; // confere já com a nova prova
        }
        if (t < _proxima) return;
        bool viva = _estadio != null && _estadio.gameObject.activeInHierarchy;
        float tempoPedindoSetup = t - _setupEm;
        // De 2 em 2 s; sem estádio vivo e sem Setup há mais de 5 min, de
        // 10 em 10 s.
        _proxima = t + (!viva && tempoPedindoSetup > JanelaProcura ? 10f : 2f);
        Cron.Restart();
        try
        {
            // A referência do estádio só é procurada de novo se ele não está
            // vivo ou até 30 s depois de um Setup (o jogo pode reconstruir o
            // estádio); no resto do tempo a referência guardada é usada.
            var estadio = _estadio;
            if (!viva || tempoPedindoSetup < JanelaConferir)
            {
                var todos = UnityEngine.Object.FindObjectsByType<Stadium>(FindObjectsSortMode.None);
                estadio = todos != null && todos.Length > 0 ? todos[0] : null;
                _estadio = estadio;
            }
            if (estadio == null)
            {
                // Unloading runs only when a stadium was being watched, so later ticks without a
                // stadium don't unload again.
                if (_instancia != 0)
                {
                    Diag.Passo("Vigia: o estádio sumiu da cena (fim da partida); descarregando");
                    Pintor.Esquecer();
                    Modelo3D.Descarregar();
                    Malha.Descarregar();
                    Torcida.Esquecer();
                    Dump.Esquecer();
                    EntornoDiag.Esquecer();
                }
                _instancia = 0;
                _estadio = null;
                _builder = null;
                return;
            }
            int codigo = estadio.GetInstanceID();
            // A new instance ID resets all per-stadium state. Painting is then allowed from 6 s to
            // 66 s after the stadium appeared.
            if (codigo != _instancia)
            {
                Pintor.Esquecer();
                _instancia = codigo;
                _builder = null;
                _prontoEm = t + 6f;
                _assinatura = null;
                _avisado = false;
                _avisoPeca = false;
                _nascimento = t;
                _proximoPulso = 0f;
                _dumpAvisado = false;
                _pintarAte = t + 6f + PintarJanela;
                _lentos = 0;
                Plugin.L.LogInfo($"estádio montado (id {Ganchos.IdDe(estadio)}); pinto em 6 s");
                Diag.Passo($"Vigia: estádio novo id={Ganchos.IdDe(estadio)} instância={codigo}");
            }
            if (t >= _proximoPulso)
            {
                // The pulse is logged every 5 s during the stadium's first 60 s and every 30 s
                // after that. fps comes from the last frame's unscaled delta, clamped to avoid
                // division by zero.
                _proximoPulso = t + (t - _nascimento < PintarJanela ? 5f : 30f);
                Diag.Passo($"pulso: estádio {Ganchos.IdDe(estadio)} vivo há {t - _nascimento:0}s, fps~{1f / UnityEngine.Mathf.Max(0.0001f, UnityEngine.Time.unscaledDeltaTime):0}, " +
                    $"malha={(Malha.Ativo ? "montada" : "não")} modelo3d={(Modelo3D.Ativo ? "sim" : "não")}");
            }
            if (Diag.Ligado && t >= _prontoEm)
            {
                // Os 6 s da obra já passaram: o estádio tem arquibancada de
                // verdade e as propriedades dos materiais são as finais.
                if (!_dumpAvisado) { _dumpAvisado = true; Diag.Passo("Vigia: 6 s passaram; chamando Dump.QuandoPronto"); }
                Dump.QuandoPronto(estadio);
            }
            EntornoDiag.Vigiar(Ganchos.IdDe(estadio));
            Receitas.RecarregarSeMudou();

            var receita = Receitas.Montada(Ganchos.IdDe(estadio));
            // With a model in the recipe, the load is retried on each check until Modelo3D.Ativo
            // holds, without waiting for the six seconds. The return keeps mesh, boards and
            // painting from running.
            if (!string.IsNullOrWhiteSpace(receita?.Modelo3d))
            {
                if (!Modelo3D.Ativo)
                {
                    var b = Builder();
                    if (b == null) { Plugin.L.LogError($"modelo 3D '{receita.Modelo3d}': StadiumBuilder não está na cena"); return; }
                    Modelo3D.Tentar(b);
                }
                return; // o GLB é a arquibancada inteira
            }

            if (t < _prontoEm) return; // a arquibancada do jogo vem dos 6 s de obra
            if (Modelo3D.Ativo) return;

            if (!string.IsNullOrWhiteSpace(receita?.Malha))
            {
                Malha.Garantir(estadio, receita);
                if (Malha.Ativo && PlacasAjuste.Ligado)
                {
                    // A new measurement count restarts the board-search clock. At desdeMalha 10 s
                    // the next search is 2 s later; at 50 s it is 10 s later; at 120 s searching
                    // stops with a single log line.
                    if (PlacasAjuste.Medicoes != _medicoes)
                    {
                        _medicoes = PlacasAjuste.Medicoes;
                        _malhaEm = t;
                        _proximaPlaca = 0f;
                        _placasDesisti = false;
                    }
                    float desdeMalha = t - _malhaEm;
                    if (desdeMalha >= PlacasFim && !_placasDesisti)
                    {
                        _placasDesisti = true;
                        Plugin.L.LogInfo("placas: parei de procurar placas e bancos depois de 120 s");
                    }
                    if (!_placasDesisti && t >= _proximaPlaca)
                    {
                        _proximaPlaca = t + (desdeMalha < PlacasRapido ? 2f : 10f);
                        var b = Builder();
                        if (b != null) PlacasAjuste.Passo(b, b.PitchSize);
                    }
                }
                return; // com malha própria, sem pintura
            }

            if (!_semMalhaAvisado) { _semMalhaAvisado = true; Diag.Passo("Vigia: receita sem malha (pedido=" + (receita == null ? "nenhum" : receita.Chave) + ")"); }
            var assinatura = Receitas.Assinatura;
            // A changed signature undoes the earlier painting and extends the window to at least
            // 60 s from now. It never shortens a longer window left over from the stadium's
            // arrival.
            if (assinatura != _assinatura)
            {
                Pintor.Desfazer();
                _assinatura = assinatura;
                _avisado = false;
                _pintarAte = Mathf.Max(_pintarAte, t + PintarJanela);
            }
            if (t > _pintarAte) return;
            // Aplicar runs on every check inside the window. The log line repeats only when
            // something was painted or after a signature change reset _avisado.
            int pintados = Pintor.Aplicar(estadio, receita?.Config);
            if (!_avisado || pintados > 0)
            {
                Plugin.L.LogInfo($"estádio {Ganchos.IdDe(estadio)}: {(receita == null ? "sem receita" : "receita '" + (receita.Nome ?? receita.Chave) + "'")}, {pintados} material(is) pintado(s)");
                if (!Pecas.CatalogoChegou && !_avisoPeca) { _avisoPeca = true; Plugin.L.LogInfo("catálogo de peças não chegou: o jogo montou as tribunas no código nativo; a faixa é a da capacidade"); }
                _avisado = true;
            }
        }
        catch (System.Exception e)
        {
            Plugin.L.LogError($"Vigia: {e}");
            // After an exception the next check is postponed by 15 s, replacing the 2 s or 10 s
            // interval set earlier.
            _proxima = UnityEngine.Time.unscaledTime + 15f;
        }
        finally
        {
            long em = Cron.ElapsedMilliseconds;
            // Ticks of 5 ms or more are logged, at most 30 per stadium, because _lentos resets
            // when a new stadium appears.
            if (em >= 5 && _lentos < 30)
            {
                _lentos++;
                Plugin.L.LogInfo($"vigia: tique de {em} ms (estádio vivo há {t - _nascimento:0}s)");
            }
        }
    }
}
