/*
 * Shifts people whose transforms are named Player_*(Clone) out of registered zones around the
 * stadium builder, and puts them back when switched off. Ligar stores the builder and adds this
 * component to it once. Callers fill Zonas. LateUpdate finds people on a timer and, every frame,
 * moves anyone standing inside a zone by that zone's offset, recording each move. Desligar
 * reverses the recorded moves, clears all static state and destroys the component. All state is
 * static, so one instance serves the whole scene.
 */
using UnityEngine;

namespace VallaNia;

/// <summary>
/// Leva as pessoas (<c>Player_*(Clone)</c>) que estão dentro de uma zona antiga do banco
/// de reservas junto com o desvio dessa zona, e as devolve ao desligar.
/// </summary>
public sealed class BancoGente : MonoBehaviour
{
    private static Transform _builder;
    private static BancoGente _eu;
    private static float _proximaBusca;
    private static int _movidas;
    private static int _buscasVazias;
    private static int _buscasLogadas;
    private static bool _paiLogado;

    /// <summary>Buscas sem achar ninguém antes de desistir.</summary>
    private const int MaxBuscasVazias = 40;

    /// <summary>
    /// Constructor taking the native object pointer, which Il2CppInterop needs for component types
    /// it registers.
    /// </summary>
    public BancoGente(nint p) : base(p) { }

    internal static void Ligar(Transform builder)
    {
        _builder = builder;
        // The component is added only once; a later call only swaps the builder that positions are
        // measured against.
        if (_eu == null && builder != null)
        {
            _eu = builder.gameObject.AddComponent<BancoGente>();
        }
    }

    internal static void Desligar()
    {
        // Devolve quem foi levado.
        foreach (var (t, d) in _levadas)
        {
            if (t != null)
            {
                // Subtracting every recorded offset undoes all shifts, including repeated shifts
                // of the same person; destroyed transforms are skipped.
                t.position -= d;
            }
        }
        _levadas.Clear();

        Zonas.Clear();
        _gente.Clear();
        _movidas = 0;
        _buscasVazias = 0;
        _buscasLogadas = 0;
        _proximaBusca = 0;
        _paiLogado = false;
        if (_eu != null)
        {
            Destroy(_eu);
        }
        _eu = null;
        _builder = null;
    }

    /// <summary>Depois que tudo já andou na Update.</summary>
    private void LateUpdate()
    {
        // Stays idle until a builder is set and at least one zone exists.
        if (_builder == null || Zonas.Count == 0)
        {
            return;
        }
        // Any exception clears Zonas, which halts all moving until zones are added again.
        try
        {
            // Achar a pessoa a cada quadro varreria a cena inteira: busca só quando é hora.
            if (Time.unscaledTime >= _proximaBusca)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var visto = 0;
                _gente.Clear();
                // Walks every Transform in the scene, which is why this search only runs when the
                // timer allows.
                foreach (var t in FindObjectsByType<Transform>(FindObjectsSortMode.None))
                {
                    if (t == null)
                    {
                        continue;
                    }
                    visto++;
                    if (!t.name.StartsWith("Player_", StringComparison.Ordinal) ||
                        !t.name.EndsWith("(Clone)", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    _gente.Add(t);
                }
                // Only the first five searches are logged, so retries do not flood the log.
                if (_buscasLogadas < 5)
                {
                    _buscasLogadas++;
                    Plugin.L.LogInfo(
                        $"bancos: busca varreu {visto} objeto(s) em {sw.ElapsedMilliseconds} ms, " +
                        $"{_gente.Count} pessoa(s)");
                }
                // Once anyone is found, the timer is set to infinity and searching stops until a
                // found person disappears.
                if (_gente.Count > 0)
                {
                    _buscasVazias = 0;
                    _proximaBusca = float.PositiveInfinity;
                    if (!_paiLogado)
                    {
                        _paiLogado = true;
                        var pai = _gente[0].parent;
                        Plugin.L.LogInfo($"bancos: pai da primeira pessoa = '{(pai != null ? pai.name : "-")}' " +
                                         $"(avô '{(pai != null && pai.parent != null ? pai.parent.name : "-")}')");
                    }
                }
                else if (++_buscasVazias > MaxBuscasVazias)
                {
                    // The 41st empty search stops retrying for good. The first 30 retry every 2 s
                    // and the next ten every 30 s, about six minutes in total.
                    _proximaBusca = float.PositiveInfinity;
                    Plugin.L.LogInfo($"bancos: desisti depois de {_buscasVazias - 1} buscas sem " +
                                     "achar reservas");
                }
                else
                {
                    // Ainda não há pessoa: tenta de novo em 2 s, e depois de 30 buscas a cada 30 s.
                    _proximaBusca = Time.unscaledTime + (_buscasVazias <= 30 ? 2f : 30f);
                }
            }

            var sumiu = false;
            foreach (var t in _gente)
            {
                if (t == null)
                {
                    sumiu = true;
                    continue;
                }
                // posição da pessoa no espaço do Builder
                var p = _builder.InverseTransformPoint(t.position);
                foreach (var z in Zonas)
                {
                    // Sinal mirrors the x axis so one description fits either side: a point at x =
                    // -5 with Sinal -1 has frente 5, compared against Frente and Fundo.
                    var frente = p.x * z.Sinal;
                    // Só quem está dentro da zona (com folga) e abaixo de 2 m.
                    if (frente < z.Frente - .3f || frente > z.Fundo + .5f ||
                        p.z < z.ZMin - .5f || p.z > z.ZMax + .5f || p.y > 2f)
                    {
                        continue;
                    }
                    // The offset is defined in builder space and turned into a world direction, so
                    // it follows the builder's rotation. The world value is stored so Desligar can
                    // subtract exactly it.
                    var desvio = _builder.TransformDirection(z.Desvio);
                    t.position += desvio;
                    _levadas.Add((t, desvio));
                    if (++_movidas <= 6)
                    {
                        Plugin.L.LogInfo($"bancos: {t.name} no lugar antigo do banco ({p.x:0.0}, {p.z:0.0}) " +
                                         $"veio junto {z.Desvio.magnitude:0.0} m");
                    }
                    // A person is moved by at most one zone per frame.
                    break;
                }
            }
            // Pessoa sumida: busca de novo em até 2 s.
            if (sumiu && _proximaBusca > Time.unscaledTime + 2f)
            {
                // Resetting the empty count gives the new search the full 2-second retry schedule
                // again.
                _proximaBusca = Time.unscaledTime + 2f;
                _buscasVazias = 0;
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"bancos: reservas não acompanharam ({e.Message})");
            Zonas.Clear();
        }
    }

    /// <summary>
    /// A box in builder-local space: depth along x (times Sinal) from Frente to Fundo, width along
    /// z from ZMin to ZMax, and Desvio, the offset applied to anyone inside.
    /// </summary>
    internal sealed class Zona
    {
        public float Sinal;
        public float Frente;
        public float Fundo;
        public float ZMin;
        public float ZMax;
        public Vector3 Desvio;
    }

    internal static readonly List<Zona> Zonas = new();
    private static readonly List<Transform> _gente = new();
    /// <summary>
    /// Every shift applied with its world offset, in order, so Desligar can reverse them all.
    /// </summary>
    private static readonly List<(Transform T, Vector3 Desvio)> _levadas = new();
}
