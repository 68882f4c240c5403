/*
 * Fits a stadium's advertising boards and lateral dugouts to the pitch size, using the loaded
 * stand mesh as the measure. Medir finds how far the stands start on each of the four sides and
 * stores it in _frente. Ocupacao then rasterises the low geometry into a grid of 0.5 m cells.
 * Passo uses both to pull each board into the gap, sink it, or shorten it to the free stretch,
 * after moving the dugouts through Bancos. Every change records the original transform, so
 * Desfazer can restore everything and clear the shared state before the next measurement.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FM.Graphics.StadiumBuilder;
using UnityEngine;

namespace VallaNia;

/// <summary>
/// Ajusta as placas de publicidade do estádio ao campo de verdade. Mede na malha onde começa a
/// arquibancada de cada lado e empurra cada placa para o espaço entre o campo e a grade. A placa
/// que não cabe é afundada no chão. A que só cabe em parte é cortada de largura, no trecho livre.
/// Os bancos também são puxados para a frente da arquibancada.
/// </summary>
internal static class PlacasAjuste
{
    /// <summary>
    /// When false, Passo returns at once and nothing is moved.
    /// </summary>
    internal static bool Ligado = true;

    private const float Folga = 0.6f; // de respiro entre a placa e a arquibancada

    /// <summary>
    /// Board depth across its line; it sets the back target in Passo and the probed depth in Livre.
    /// </summary>
    private const float ProfPlaca = 1.2f;

    /// <summary>
    /// Minimum distance, in metres, kept between the pitch edge and a board along the touchlines
    /// (MinLinha) and behind the goals (MinGol).
    /// </summary>
    private const float MinLinha = 2f;
    private const float MinGol = 3f;

    private const float Encosto = 0.15f; // limite da placa rente à arquibancada

    /// <summary>
    /// Metres a board that cannot fit is lowered, which Desfazer later reverses.
    /// </summary>
    private const float Afundar = 5f;

    /// <summary>
    /// Indices match Passo's lado: 0 is x&lt;0, 1 is x&gt;0, 2 is z&lt;0, 3 is z&gt;0. NaN marks a
    /// side with too few samples, and Passo and Bancos skip that side.
    /// </summary>
    private static float[]? _frente; // distância do campo a cada borda da malha: top, bottom, left, right
    
    // ----- ocupação: onde cada trecho da linha encontraria o campo -----

    private const float Celula = 0.5f;

    private const float MinTrecho = 0.35f; // corte menor que isso (35% da placa) some de vez

    /// <summary>
    /// Packed cell keys (see Chave) holding mesh between 0.25 and 3 m high; null or empty means
    /// Livre treats every stretch as free.
    /// </summary>
    private static HashSet<long>? _ocupado;

    /// <summary>As partes chegam em POSIÇÕES (m) da malha.</summary>
    internal static void Medir(IEnumerable<Vector3[]> partes)
    {
        // Restores all earlier moves before measuring, but it also nulls _ocupado, so Ocupacao
        // must be called after Medir for its grid to count.
        Desfazer();
        Medicoes++;
        var topo = new[] { new List<float>(), new List<float>(), new List<float>(), new List<float>() };
        foreach (var posicoes in partes)
        {
            foreach (var p in posicoes)
            {
                if (p.y < 0.25f || p.y > 3f)
                {
                    continue; // filtro de ALTURA: só conta o que fica entre 0,25 e 3 m
                }

                // A point can land in one x list and one z list at once; the |z|<45 and |x|<30
                // windows keep corner geometry out of the side it doesn't face.
                if (p.x < -20f && Mathf.Abs(p.z) < 45f)
                {
                    topo[0].Add(-p.x);
                }
                else if (p.x > 20f && Mathf.Abs(p.z) < 45f)
                {
                    topo[1].Add(p.x);
                }

                if (p.z < -30f && Mathf.Abs(p.x) < 30f)
                {
                    topo[2].Add(-p.z);
                }
                else if (p.z > 30f && Mathf.Abs(p.x) < 30f)
                {
                    topo[3].Add(p.z);
                }
            }
        }

        // Takes roughly the 2nd percentile of distances rather than the minimum, so a few stray
        // close points are ignored. With 1000 samples it picks index 20 after sorting. Fewer than
        // 20 samples gives NaN.
        _frente = topo.Select(l => { if (l.Count < 20) return float.NaN; l.Sort(); return l[(int)(l.Count * 0.02f)]; }).ToArray();
        Plugin.L.LogInfo($"placas: frente da malha top={F(_frente[0])} bottom={F(_frente[1])} left={F(_frente[2])} right={F(_frente[3])} m");
    }

    /// <summary>
    /// Onde cada TRECHO da linha encontraria o campo, amostrando cada triângulo com passos de no máximo 0.4 m.
    /// Só conta o que fica entre 0,25 e 3 m de altura.
    /// </summary>
    internal static void Ocupacao(Glb glb)
    {
        var c = new HashSet<long>();
        foreach (var p in glb.Partes)
        {
            var v = p.Posicoes;
            foreach (var tri in p.Triangulos)
            {
                for (int t = 0; t + 2 < tri.Length; t += 3)
                {
                    var a = v[tri[t]]; var b = v[tri[t + 1]]; var d = v[tri[t + 2]];
                    float ymin = Mathf.Min(a.y, Mathf.Min(b.y, d.y));
                    if (Mathf.Max(a.y, Mathf.Max(b.y, d.y)) < 0.25f || ymin > 3f) continue;
                    // Drops a triangle only when every vertex is beyond 46 m in |x| or beyond 66 m
                    // in |z|. Samples are still clipped one by one below.
                    if (Mathf.Min(Mathf.Abs(a.x), Mathf.Min(Mathf.Abs(b.x), Mathf.Abs(d.x))) > 46f
                        || Mathf.Min(Mathf.Abs(a.z), Mathf.Min(Mathf.Abs(b.z), Mathf.Abs(d.z))) > 66f) continue;
                    float m = Mathf.Max((b - a).magnitude, Mathf.Max((d - a).magnitude, (d - b).magnitude));
                    // Step count from the longest edge, so samples are at most 0.4 m apart, capped
                    // at 80. A 2 m edge gives n=5 and 21 barycentric samples (i+j≤5).
                    int n = Mathf.Clamp(Mathf.CeilToInt(m / 0.4f), 1, 80);
                    for (int i = 0; i <= n; i++)
                    {
                        for (int j = 0; i + j <= n; j++)
                        {
                            var q = a + (b - a) * (i / (float)n) + (d - a) * (j / (float)n);
                            if (q.y < 0.25f || q.y > 3f || Mathf.Abs(q.x) >= 46f || Mathf.Abs(q.z) >= 66f) continue;
                            c.Add(Chave(q.x, q.z));
                        }
                    }
                }
            }
        }
        _ocupado = c;
    }

    /// <summary>
    /// Offsets both cell indices by 1000 so negative coordinates pack as positive numbers, with x
    /// in the high bits and z in the low 20 bits. For example, x=-3.2 gives floor(-6.4)+1000=993.
    /// </summary>
    private static long Chave(float x, float z) => ((long)(Mathf.FloorToInt(x / Celula) + 1000) << 20) | (Mathf.FloorToInt(z / Celula) + 1000);

    /// <summary>
    /// Trecho contínuo de [lo,hi] que este campo deixa livre atrás da placa (profundidade da face em lado, reta à frente da placa).
    /// </summary>
    private static (float lo, float hi) Livre(bool lateral, float sinal, float face, float lo, float hi)
    {
        // With no grid, or a span shorter than one cell, the whole span counts as free.
        if (_ocupado == null || _ocupado.Count == 0 || hi - lo < Celula) return (lo, hi);
        int cel = Mathf.CeilToInt((hi - lo) / Celula);
        // Splits the span into equal cells no wider than Celula. For lo=0, hi=3 that gives 6 cells
        // of 0.5 m.
        float n = (hi - lo) / cel;
        int ini = 0, fim = 0, run = 0, runIni = 0;
        for (int i = 0; i < cel; i++)
        {
            float v = lo + (i + 0.5f) * n;
            bool blo = false;
            // Probes the board's depth band from 0.1 m in front of its face to 0.1 m past its
            // back, in 0.25 m steps, at the centre of each cell.
            for (float p = face - 0.1f; p <= face + ProfPlaca + 0.1f && !blo; p += 0.25f)
                blo = _ocupado.Contains(lateral ? Chave(sinal * p, v) : Chave(v, sinal * p));
            if (blo) { run = 0; continue; }
            if (run == 0) runIni = i;
            if (++run > fim) { fim = run; ini = runIni; }
        }
        // Returns the longest unblocked run. In the 6-cell example with cell 2 blocked, the runs
        // are 0–1 and 3–5, giving (1.5, 3). If every cell is blocked it returns (lo, lo), which
        // Passo treats as not fitting.
        return (lo + ini * n, lo + (ini + fim) * n);
    }

    /// <summary>Encurta a placa, que não cabe inteira atrás da grade: escala no eixo dela que mais se alinha à linha e reencaixa o centro no meio do trecho que sobrou.</summary>
    private static void Cortar(StadiumBuilder builder, Renderer r, bool lateral, float ini, float fim)
    {
        var t = r.transform;
        var eixoRot = builder.transform.TransformDirection(lateral ? Vector3.forward : Vector3.right);
        var centro = builder.transform.InverseTransformPoint(r.bounds.center);
        var pos = builder.transform.InverseTransformPoint(t.position);
        float larg = lateral ? r.bounds.extents.z : r.bounds.extents.x;
        if (larg * 2f < 0.1f) return;
        // Scale factor for the width: a 4 m board (larg 2) with a 3 m free stretch gets 0.75.
        float fator = (fim - ini) / (larg * 2f);
        float ex = Mathf.Abs(Vector3.Dot(t.right, eixoRot));
        float ey = Mathf.Abs(Vector3.Dot(t.up, eixoRot));
        float ez = Mathf.Abs(Vector3.Dot(t.forward, eixoRot));
        var sc = t.localScale;
        // Keeps the scale from before the change for Desfazer. Passo reaches each board only once
        // per measurement, so this is the pre-change value.
        _escalas[t.GetInstanceID()] = (t, sc);
        // Scales whichever local axis is most parallel to the builder's along-line axis, so
        // rotated board meshes shrink along their length.
        if (ex >= ey && ex >= ez) sc.x *= fator; else if (ey >= ez) sc.y *= fator; else sc.z *= fator;
        t.localScale = sc;
        float eixo = lateral ? centro.z : centro.x;
        float pivo = lateral ? pos.z : pos.x;
        // Scaling about the pivot moves the bounds centre to pivo+(eixo-pivo)*fator. The shift
        // puts that centre at the middle of [ini, fim].
        float novo = (ini + fim) / 2f - (pivo + (eixo - pivo) * fator);
        t.position += builder.transform.TransformDirection(lateral ? new Vector3(0, 0, novo) : new Vector3(novo, 0, 0));
    }
    internal static void Passo(StadiumBuilder builder, Vector2 campo)
    {
        if (!Ligado || _frente == null || builder == null) return;
        Bancos(builder, campo);
        var ads = builder.transform.Find("Adboards");
        if (ads == null) return;
        var ren = ads.GetComponentsInChildren<Renderer>(true);
        if (ren == null || ren.Length == 0) return; // arquibancada leve: sem placas, nada a auditar
        float larg = 1f, prof = 1f;
        foreach (var r in ren)
        {
            var c = builder.transform.InverseTransformPoint(r.bounds.center);
            larg = Mathf.Max(larg, Mathf.Abs(c.x));
            prof = Mathf.Max(prof, Mathf.Abs(c.z));
        }
        // A zero campo falls back to 68 x 105 m.
        float meiaLarg = campo.x > 1 ? campo.x / 2f : CampoDoJogo.MeiaLarguraMalha;
        float meiaProf = campo.y > 1 ? campo.y / 2f : CampoDoJogo.MeioComprimentoMalha;
        int puxadas = 0, sumidas = 0, cortadas = 0;
        foreach (var r in ren)
        {
            var t = r.transform;
            int id = t.GetInstanceID();
            // Each board is handled once until Desfazer clears _vistas.
            if (!_vistas.Add(id)) continue;
            var c = builder.transform.InverseTransformPoint(r.bounds.center);
            bool lateral = Mathf.Abs(c.x) / larg >= Mathf.Abs(c.z) / prof;
            int lado = lateral ? (c.x < 0 ? 0 : 1) : (c.z < 0 ? 2 : 3);
            float bordaF = _frente[lado];
            if (float.IsNaN(bordaF)) continue;
            float meia = lateral ? meiaLarg : meiaProf;
            float size = lateral ? r.bounds.extents.x : r.bounds.extents.z;
            // Distance from the pitch centre line to the board's inner edge, found by subtracting
            // the half-thickness across its line.
            float dist = (lateral ? Mathf.Abs(c.x) : Mathf.Abs(c.z)) - size; // distância do campo à borda da PLACA
            float alvoMin = meia + (lateral ? MinLinha : MinGol);
            // The preferred spot puts the board's back Folga in front of the stands, and
            // limiteVidro is the furthest its inner edge may go.
            float alvoMax = bordaF - Folga - ProfPlaca;
            float limiteVidro = bordaF - Encosto;
            var desloc = Vector3.zero;
            bool afundada = false;
            float distFinal = dist;
            if (dist > alvoMax + 0.05f || dist < alvoMin)
            {
                // Sinks the board only when the minimum pitch distance already lies past
                // limiteVidro.
                if (alvoMin > limiteVidro) afundada = true; // não há espaço entre o campo e a arquibancada: a placa some
                else
                {
                    // Moves the board's inner edge to alvoMax, clamped into [alvoMin,
                    // limiteVidro]. With meia 34 and stands at 40, the targets are 36, 38.2 and
                    // 39.85, so a board at 35 gets queAndar=-3.2. For c.x<0 that moves it 3.2 m
                    // outward.
                    float queAndar = dist - Mathf.Clamp(alvoMax, alvoMin, limiteVidro);
                    if (Mathf.Abs(queAndar) > 0.05f && Mathf.Abs(queAndar) <= 10f)
                    {
                        // deslocamentos acima de 10 m ficam de fora
                        desloc = (lateral ? new Vector3(c.x < 0 ? 1 : -1, 0, 0) : new Vector3(0, 0, c.z < 0 ? 1 : -1)) * queAndar;
                        distFinal -= queAndar;
                    }
                }
            }
            // A placa tem de caber no trecho que a malha deixa livre atrás dela.
            float prx = lateral ? c.z : c.x;
            float sz = lateral ? r.bounds.extents.z : r.bounds.extents.x;
            // Checks the free stretch at the board's depth after the move, over its along-line
            // extent.
            var (livreIni, livreFim) = Livre(lateral, lateral ? Mathf.Sign(c.x) : Mathf.Sign(c.z), distFinal, prx - sz, prx + sz);
            bool ajusteDeTrecho = false;
            if (!afundada)
            {
                // Sinks boards whose free stretch is under 35% of their width. Boards that are
                // short by more than 0.25 m are marked for shortening instead.
                if (livreFim - livreIni < 2f * sz * MinTrecho) afundada = true;
                else ajusteDeTrecho = livreFim - livreIni < 2f * sz - 0.25f;
            }
            if (afundada)
            {
                desloc = Vector3.down * Afundar;
                sumidas++;
            }
            else if (desloc != Vector3.zero) puxadas++;
            else if (!ajusteDeTrecho) continue;
            // Saves the position before both the move and any recentring in Cortar, so Desfazer's
            // restore covers both.
            _movidas[id] = (t, t.position);
            t.position += builder.transform.TransformDirection(desloc);
            if (ajusteDeTrecho)
            {
                Cortar(builder, r, lateral, livreIni, livreFim);
                cortadas++;
            }
        }
        // Logs after any change, and once per measurement even when nothing changed.
        if (puxadas > 0 || sumidas > 0 || cortadas > 0 || !_logado)
        {
            _logado = true;
            Plugin.L.LogInfo($"placas: {puxadas} puxada(s), {cortadas} encurtada(s) no canto, {sumidas} escondida(s) por falta de espaço ({_movidas.Count} no total); campo {campo.y:0.#} x {campo.x:0.#}");
        }
    }
    internal static int Medicoes;
    private static bool _logado;
    private static readonly Dictionary<int, (Transform t, Vector3 escala)> _escalas = new();
    private static readonly Dictionary<int, (Transform t, Vector3 pos)> _movidas = new();
    private static readonly HashSet<int> _vistas = new();
    internal static void Desfazer()
    {
        // Restores scales first, then positions. Destroyed transforms compare equal to null and
        // are skipped.
        foreach (var (t, sc) in _escalas.Values) if (t != null) t.localScale = sc;
        _escalas.Clear();
        foreach (var (t, pos) in _movidas.Values) if (t != null) t.position = pos;
        _movidas.Clear();
        // Clearing the seen-sets lets the next Passo process every board and dugout again.
        _vistas.Clear();
        _bancosVistos.Clear();
        _diagSentados = 0;
        BancoGente.Desligar();
        Faixas.TirarCapas();
        _frente = null;
        _ocupado = null;
        _logado = false;
    }

    /// <summary>
    /// NaN prints as "-", and the invariant culture keeps a dot as the decimal separator.
    /// </summary>
    private static string F(float v) => float.IsNaN(v) ? "-" : v.ToString("0.0", CultureInfo.InvariantCulture);
    
    // ---------- banco-espelho ----------
    
    private const float FolgaBanco = 0.3f;
    /// <summary>
    /// Instance ids of dugouts already handled. Bancos stops looking once it holds two.
    /// </summary>
    private static readonly HashSet<int> _bancosVistos = new();
    private static int _diagSentados;
    private static float _diagProximo;
    
    /// <summary>
    /// Rate-limited diagnostic: at most 6 runs, 10 s apart in unscaled time, and only after a
    /// dugout has been seen.
    /// </summary>
    private static void DiagSentados(StadiumBuilder builder)
    {
        if (_diagSentados >= 6 || _bancosVistos.Count == 0 || Time.unscaledTime < _diagProximo) return;
        _diagProximo = Time.unscaledTime + 10f;
        _diagSentados++;
        int logados = 0;
        foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            if (r == null || !r.enabled) continue;
            string rn = r.name;
            if (rn.StartsWith("Chair") || rn.StartsWith("Dugout")) continue;
            var c = builder.transform.InverseTransformPoint(r.bounds.center);
            // Keeps only renderers in a box beside the touchlines (|x| 34–44, |z| ≤ 20, y ≤ 3) and
            // logs at most 40 of them, each with up to 9 ancestors.
            if (Mathf.Abs(c.x) < 34f || Mathf.Abs(c.x) > 44f || Mathf.Abs(c.z) > 20f || c.y > 3f) continue;
            if (++logados > 40) break;
            var nomes = new List<string>();
            for (var p = r.transform; p != null && nomes.Count < 9; p = p.parent) nomes.Add($"{p.name}@{builder.transform.InverseTransformPoint(p.position).x:0.0}");
            Plugin.L.LogInfo($"sentados[{_diagSentados}]: ({c.x:0.0}, {c.y:0.0}, {c.z:0.0}) :: {string.Join(" < ", nomes)}");
        }
        Plugin.L.LogInfo($"sentados[{_diagSentados}]: {logados} objeto(s) perto dos bancos (fora o banco)");
    }

    private static void Bancos(StadiumBuilder builder, Vector2 campo)
    {
        float meiaLarg = campo.x > 1 ? campo.x / 2f : CampoDoJogo.MeiaLarguraMalha;
        if (_bancosVistos.Count >= 2) return;
        foreach (var t in builder.GetComponentsInChildren<Transform>(true))
        {
            if (t == null) continue;
            string n = t.name;
            if (!n.EndsWith("(Clone)", System.StringComparison.Ordinal)) continue;
            if (!n.StartsWith("FAB_PRP_GEN_Stadium_Dugout", System.StringComparison.Ordinal) && !n.StartsWith("Dugout", System.StringComparison.Ordinal)) continue;
            int id = t.GetInstanceID();
            if (!_bancosVistos.Add(id)) continue;
            var rs = t.GetComponentsInChildren<Renderer>(true);
            // A dugout with no renderers is taken back out of the set, so a later call can try it
            // again.
            if (rs == null || rs.Length == 0) { _bancosVistos.Remove(id); continue; }
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            var mn = builder.transform.InverseTransformPoint(b.min);
            var mx = builder.transform.InverseTransformPoint(b.max);
            float cenLat = (mn.x + mx.x) / 2f, cenFun = (mn.z + mx.z) / 2f;
            // Skips dugouts whose combined bounds sit nearer the goal ends than the touchlines.
            if (Mathf.Abs(cenLat) < Mathf.Abs(cenFun)) continue; // só os que ficam nas laterais do campo
            Faixas.CapaBanco(t, builder.transform, mn, mx);
            int lado = cenLat < 0 ? 0 : 1;
            // Passo only calls Bancos after checking that _frente is set.
            float bordaF = _frente![lado];
            if (float.IsNaN(bordaF)) continue;
            float larg = Mathf.Max(Mathf.Abs(mn.x), Mathf.Abs(mx.x));
            float bordaCampoB = Mathf.Min(Mathf.Abs(mn.x), Mathf.Abs(mx.x));
            // When the dugout's back is less than 2.5 m from the stands, it is pulled until its
            // front is 2 m from the touchline. Otherwise it is pulled until its back sits
            // FolgaBanco in front of the stands. Either way, its front edge must stay at least 1.5
            // m from the touchline. For meiaLarg 34, front 37, back 41 and stands at 40,
            // enc=min(1, 1.5)=1.
            float enc = bordaF - larg < 2.5f ? (bordaCampoB - (meiaLarg + 2f)) : (larg - (bordaF - FolgaBanco));
            enc = Mathf.Min(enc, bordaCampoB - (meiaLarg + 1.5f));
            // Pulls under 0.05 m or over 8 m are skipped.
            if (enc <= 0.05f || enc > 8f) continue;
            _movidas[id] = (t, t.position);
            // Moves the dugout toward the pitch centre along x; the negative-x side moves by +enc.
            t.position += builder.transform.TransformDirection(new Vector3(cenLat < 0 ? enc : -enc, 0, 0));
            BancoGente.Zonas.Add(new BancoGente.Zona { Sinal = cenLat < 0 ? -1f : 1f, Frente = bordaCampoB, Fundo = larg, ZMin = mn.z, ZMax = mx.z, Desvio = new Vector3(cenLat < 0 ? enc : -enc, 0, 0) });
            BancoGente.Ligar(builder.transform);
            Plugin.L.LogInfo($"bancos: {t.name} (z {mn.z:0.0} a {mx.z:0.0}) puxado {enc:0.0} m para a frente da arquibancada (fundo do banco em {larg:0.0}, arquibancada em {bordaF:0.0})");
        }
    }
}
