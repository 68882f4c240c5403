/*
 * Writes one text file per stadium object with the game's raw stadium, stand, seat, adboard and
 * camera values, then appends a few timed camera samples to the same file. QuandoPronto is the
 * entry point and can be called repeatedly. It resets the per-stadium state whenever the Stadium
 * instance changes. Until a file is written it calls Tentar, which waits for seats to appear and
 * then runs the Escrever* sections in a fixed order into one StringBuilder. After that it calls
 * AmostrarCamera, which appends at most AmostrasCamera blocks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using FM.Graphics.StadiumBuilder;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace VallaNia;

/// <summary>
/// Fotografia dos números crus que o jogo entrega, gravada uma vez por estádio, e a
/// descrição da câmera da partida. Os campos vêm de Transform.position, Transform.localScale
/// e dos vetores que o builder guarda; o que é conta fica marcado como 'leitura' ou 'delta'.
/// Se preciso conferir uma hipótese contra o jogo, conferir contra este arquivo.
/// </summary>
internal static class Dump
{
    /// <summary>
    /// Invariant culture makes every number use a dot decimal separator, whatever the player's
    /// locale.
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.InvariantCulture;

    /// <summary>
    /// Upper bound on attempts made while every stand still reports zero seats; on the last attempt
    /// the file is written anyway.
    /// </summary>
    private const int TentativasMax = 8;
    private const int AmostrasCamera = 8;

    /// <summary>
    /// Unity instance ID of the stadium being dumped; a different ID starts a fresh dump.
    /// </summary>
    private static int _instancia;
    private static bool _gravado;
    private static int _tentativas;
    private static int _amostras;
    /// <summary>
    /// Time.unscaledTime before which no new camera sample is taken. It is not reset per stadium,
    /// so a new stadium's first sample waits until this time has passed.
    /// </summary>
    private static float _proximaCam;
    /// <summary>
    /// Path of the written dump. It stays null if the dump threw before the path was set, which
    /// keeps AmostrarCamera from appending anywhere.
    /// </summary>
    private static string? _arquivo;

    /// <summary>
    /// Clears the dump state so the next QuandoPronto call starts over, even for the same stadium
    /// instance.
    /// </summary>
    public static void Esquecer()
    {
        _instancia = 0;
        _gravado = false;
        _tentativas = 0;
        _amostras = 0;
        _arquivo = null;
    }

    // O dump repete quando o objeto do estádio muda.
    public static void QuandoPronto(Stadium? s)
    {
        // Nothing is recorded while Diag.Ligado is false, and the state is left untouched.
        if (s == null || !Diag.Ligado) return;
        int id = s.GetInstanceID();
        if (id != _instancia)
        {
            _instancia = id;
            _gravado = false;
            _tentativas = 0;
            _amostras = 0;
            _arquivo = null;
        }
        // Only one of the two steps runs per call: first the full dump, then only camera samples
        // once _gravado is set.
        if (!_gravado) Tentar(s);
        else AmostrarCamera(Ganchos.IdDe(s));
    }

    private static void Tentar(Stadium s)
    {
        // The counter goes up before the seat check, so TentativasMax = 8 means calls 1 to 7
        // return early with zero seats and call 8 writes regardless.
        _tentativas++;
        Diag.Passo($"Dump.Tentar #{_tentativas} estádio {Ganchos.IdDe(s)}");

        // Escolhe a tribuna que tem mais assento de fato.
        Stadium.StandData? melhor = EscolherTribuna(s, out int assentos);
        if (assentos == 0 && _tentativas < TentativasMax)
        {
            Plugin.L.LogInfo($"dump: assentos ainda vazios, tentativa {_tentativas}");
            return;
        }

        try
        {
            StringBuilder sb = new();
            StadiumBuilder? builder = AcharBuilder();
            Vector3 top = Vector3.zero;
            bool temTop = false;

            sb.AppendLine($"# dump VallaNia {Plugin.VersaoCompleta} stadiumID={Ganchos.IdDe(s)}");
            sb.AppendLine("# números crus do jogo. A seção 'leitura' é conta em cima deles, não medida de foto.");

            // The order matters. EscreverTribunas fills top and temTop, which the log line below
            // reads, and the camera block comes last so later samples follow it in the file.
            EscreverBuilder(sb, builder);
            EscreverPlacas(sb, builder);
            EscreverEstadio(sb, s, builder);
            EscreverTribunas(sb, s, ref top, ref temTop);
            EscreverAssentos(sb, melhor);
            EscreverCameras(sb, "na hora do dump");

            // Directory.CreateDirectory does nothing if the folder exists. The file name is
            // Ganchos.IdDe(s), so a later dump of a stadium with the same value overwrites the
            // earlier file.
            string pasta = Path.Combine(Plugin.Pasta, "dumps");
            Directory.CreateDirectory(pasta);
            _arquivo = Path.Combine(pasta, Ganchos.IdDe(s) + ".txt");
            File.WriteAllText(_arquivo, sb.ToString());
            _gravado = true;

            Vector2 campo = builder != null ? builder.PitchSize : Vector2.zero;
            Plugin.L.LogInfo($"dump: builder pos={F(builder != null ? builder.transform.position : Vector3.zero)} campo={F(campo)} top={(temTop ? F(top) : "ausente")} arquivo={_arquivo}");
        }
        catch (Exception ex)
        {
            Plugin.L.LogError($"dump: {ex}");
            // Marking the dump as done also stops retries. With _arquivo still null,
            // AmostrarCamera will not append either.
            _gravado = true; // não insistir a cada repintura com o mesmo erro
        }
    }

    private static void AmostrarCamera(int stadiumId)
    {
        // Returns early once AmostrasCamera samples are taken, before the interval elapses, or
        // when no file exists.
        if (_amostras >= AmostrasCamera || Time.unscaledTime < _proximaCam || string.IsNullOrEmpty(_arquivo)) return;
        // Unscaled time keeps counting while the game is paused or time-scaled. A sample at t=100s
        // blocks the next until t=120s.
        _proximaCam = Time.unscaledTime + 20f; // câmera de partida muda bastante; uma amostra a cada vinte segundos
        _amostras++;
        try
        {
            StringBuilder sb = new();
            sb.AppendLine();
            // The sample header carries the whole-second time, for example 'amostra 3 t=140s'.
            EscreverCameras(sb, $"amostra {_amostras} t={Time.unscaledTime.ToString("0", Cultura)}s");
            File.AppendAllText(_arquivo, sb.ToString());
            Plugin.L.LogInfo($"dump: câmera amostra {_amostras} stadiumID={stadiumId}");
        }
        catch (Exception ex)
        {
            Plugin.L.LogError($"dump câmera: {ex}");
        }
    }

    // ---- formatação ----
    private static string F(float v) => v.ToString("0.###", Cultura);
    private static string F(Vector3 v) => $"({F(v.x)}, {F(v.y)}, {F(v.z)})";
    private static string F(Vector2 v) => $"({F(v.x)}, {F(v.y)})";
    /// <summary>
    /// The w component is labelled separately because the seat locator arrays store an extra value
    /// there beside the position.
    /// </summary>
    private static string F(Unity.Mathematics.float4 v) => $"({F(v.x)}, {F(v.y)}, {F(v.z)}, w={F(v.w)})";

    private static StadiumBuilder? AcharBuilder()
    {
        // With FindObjectsSortMode.None the order is not defined, so if several builders exist,
        // which one is dumped is arbitrary.
        var all = UnityEngine.Object.FindObjectsByType<StadiumBuilder>(FindObjectsSortMode.None);
        return all != null && all.Length > 0 ? all[0] : null;
    }

    // ---- seções ----
    private static void EscreverBuilder(StringBuilder sb, StadiumBuilder? builder)
    {
        sb.AppendLine("## StadiumBuilder");
        // Every section writes a short 'ausente' line instead of throwing, so the file always has
        // the same headings.
        if (builder == null) { sb.AppendLine("ausente"); return; }
        Transform t = builder.transform;
        sb.AppendLine($"nome={t.name}");
        sb.AppendLine($"pos={F(t.position)}");
        sb.AppendLine($"euler={F(t.eulerAngles)}");
        sb.AppendLine($"lossyScale={F(t.lossyScale)}");
        sb.AppendLine($"right={F(t.right)} up={F(t.up)} forward={F(t.forward)}");
        sb.AppendLine($"PitchSize={F(builder.PitchSize)}");
        sb.AppendLine($"FieldSize={F(builder.FieldSize)}");
        sb.AppendLine($"GapToStands={F(builder.GapToStands)}");
        sb.AppendLine($"StadiumID={builder.StadiumID} StadiumCapacity={builder.StadiumCapacity}");
        sb.AppendLine("filhos:");
        // Only direct children are listed, with both local and world positions for comparison.
        for (int i = 0; i < t.childCount; i++)
        {
            Transform c = t.GetChild(i);
            sb.AppendLine($"  {c.name} local={F(c.localPosition)} mundo={F(c.position)}");
        }
    }

    private static void EscreverPlacas(StringBuilder sb, StadiumBuilder? builder)
    {
        sb.AppendLine("## placas");
        // Only a child named exactly "Adboards" directly under the builder is searched.
        Transform? grupo = builder != null ? builder.transform.Find("Adboards") : null;
        if (grupo == null) { sb.AppendLine("grupo Adboards ausente"); return; }
        // The true argument includes renderers on inactive objects, which is why the 'ativos'
        // count is reported separately.
        var renderers = grupo.GetComponentsInChildren<Renderer>(true);
        if (renderers == null || renderers.Length == 0) { sb.AppendLine("Adboards sem renderer"); return; }
        // The box starts from the first renderer's bounds and grows to enclose all of them.
        // Encapsulating the first one again changes nothing.
        Bounds caixa = renderers[0].bounds;
        foreach (var r in renderers) caixa.Encapsulate(r.bounds);
        sb.AppendLine($"renderers={renderers.Length} ativos={renderers.Count(r => r.enabled && r.gameObject.activeInHierarchy)}");
        sb.AppendLine($"caixa total min={F(caixa.min)} max={F(caixa.max)}");
        int n = 0;
        foreach (var r in renderers)
        {
            // At most 80 boards are listed. With 100 renderers, the 81st pass writes '... mais 20'
            // and stops.
            if (n++ >= 80) { sb.AppendLine($"  ... mais {renderers.Length - 80}"); break; }
            Bounds b = r.bounds;
            sb.AppendLine($"  placa {r.gameObject.name} ativo={(r.enabled && r.gameObject.activeInHierarchy ? 1 : 0)} min={F(b.min)} max={F(b.max)}");
        }
    }

    private static void EscreverEstadio(StringBuilder sb, Stadium s, StadiumBuilder? builder)
    {
        sb.AppendLine("## Stadium");
        Transform t = s.transform;
        sb.AppendLine($"nome={t.name} pos={F(t.position)} euler={F(t.eulerAngles)} escala={F(t.lossyScale)}");
        // This is the stadium position minus the builder position in world space, marked 'delta'
        // because it is computed rather than read.
        if (builder != null) sb.AppendLine($"delta estadio-builder={F(t.position - builder.transform.position)}");
        Canto(sb, "Corner", s.Corner);
        Canto(sb, "CornerX", s.CornerX);
        Canto(sb, "CornerZ", s.CornerZ);
        Canto(sb, "CornerXZ", s.CornerXZ);
        if (s.PitchRoot != null)
        {
            Transform rel = s.PitchRoot.transform;
            sb.AppendLine($"PitchRoot nome={s.PitchRoot.name} pos={F(rel.position)} escala={F(rel.lossyScale)}");
        }
        else sb.AppendLine("PitchRoot ausente");
        // Conta em cima do que ficou gravado acima, não medida.
        Vector2 campo = builder != null ? builder.PitchSize : Vector2.zero;
        sb.AppendLine($"leitura PitchSize: x={F(campo.x)} y={F(campo.y)} (105 e 68 são o campo real do Maião; qual componente é o comprimento sai da comparação)");
    }

    private static void Canto(StringBuilder sb, string nome, GameObject? go)
    {
        if (go == null) { sb.AppendLine($"canto {nome}: ausente"); return; }
        sb.AppendLine($"canto {nome} go={go.name} pos={F(go.transform.position)}");
    }

    private static void EscreverTribunas(StringBuilder sb, Stadium s, ref Vector3 top, ref bool temTop)
    {
        sb.AppendLine("## tribunas");
        // Only the top stand gets eTop, so only it sets the top position used by Tentar's log line
        // and only it gets the extra bounds and child listing.
        LinhaTribuna(sb, "top", s.TopStandData, ref top, ref temTop, eTop: true);
        LinhaTribuna(sb, "bottom", s.BottomStandData, ref top, ref temTop, eTop: false);
        LinhaTribuna(sb, "left", s.LeftStandData, ref top, ref temTop, eTop: false);
        LinhaTribuna(sb, "right", s.RightStandData, ref top, ref temTop, eTop: false);
        LinhaTribuna(sb, "topLeft", s.TopLeftStandData, ref top, ref temTop, eTop: false);
        LinhaTribuna(sb, "topRight", s.TopRightStandData, ref top, ref temTop, eTop: false);
        LinhaTribuna(sb, "bottomLeft", s.BottomLeftStandData, ref top, ref temTop, eTop: false);
        LinhaTribuna(sb, "bottomRight", s.BottomRightStandData, ref top, ref temTop, eTop: false);
    }

    private static void LinhaTribuna(StringBuilder sb, string nome, Stadium.StandData? dado, ref Vector3 top, ref bool temTop, bool eTop)
    {
        if (dado == null) { sb.AppendLine($"{nome}: StandData ausente"); return; }
        GameObject? root = dado.Root;
        Transform? stand = dado.StandInstance;
        string rootPos = root != null ? F(root.transform.position) : "sem root";
        if (eTop && root != null) { top = root.transform.position; temTop = true; }
        // Seats are counted on the first StadiumSeats found under the root, including inactive
        // ones. The same rule is used in EscolherTribuna, so the numbers match.
        int assentos = root != null ? Contar(root.GetComponentInChildren<StadiumSeats>(true)) : 0;
        string peca = dado.Stand != null ? dado.Stand.name : "";
        sb.AppendLine($"{nome} cap={dado.m_capacity} teto={dado.HasRoof} peca={peca} " +
                      $"root={(root != null ? root.name : "ausente")} pos={rootPos} " +
                      $"stand={(stand != null ? F(stand.position) : "ausente")} assentos={assentos}");
        if (eTop && root != null)
        {
            MeshRenderer? mr = root.GetComponentInChildren<MeshRenderer>(true);
            // The bounds come from the first MeshRenderer under the root only, not from all of its
            // renderers.
            sb.AppendLine($"  bounds={(mr != null ? F(mr.bounds.center) + " ext=" + F(mr.bounds.extents) : "sem renderer")}");
            // At most 24 children are listed to keep the file short.
            int ate = Math.Min(root.transform.childCount, 24);
            for (int i = 0; i < ate; i++)
            {
                Transform c = root.transform.GetChild(i);
                sb.AppendLine($"  filho {c.name} mundo={F(c.position)}");
            }
        }
    }

    // Escolhe a tribuna com mais assentos; se nenhuma tiver, fica a do topo. O dump
    // lista as oito para ficar no arquivo qual tinha gente.
    private static Stadium.StandData? EscolherTribuna(Stadium s, out int assentos)
    {
        Stadium.StandData? melhor = null;
        int melhorN = 0;
        foreach (var dado in new[] { s.TopStandData, s.BottomStandData, s.LeftStandData, s.RightStandData,
                                     s.TopLeftStandData, s.TopRightStandData, s.BottomLeftStandData, s.BottomRightStandData })
        {
            // Stands with no StandData or no root are skipped rather than counted as zero.
            if (dado?.Root == null) continue;
            int n = Contar(dado.Root.GetComponentInChildren<StadiumSeats>(true));
            // The strict comparison keeps the earlier stand on a tie, in the order top, bottom,
            // left, right, then the four corners.
            if (n > melhorN) { melhorN = n; melhor = dado; }
        }
        assentos = melhorN;
        // When every count is zero, melhor stays null, the top stand is returned and assentos
        // reports 0, which makes Tentar retry.
        return melhor ?? s.TopStandData;
    }

    private static int Contar(StadiumSeats? seats)
    {
        if (seats == null) return 0;
        // The total is the locator count across four groups, each the sum of five arrays, so a
        // missing array adds zero.
        return Tamanho(seats.Primary) + Tamanho(seats.Secondary) + Tamanho(seats.Standing) + Tamanho(seats.Disabled);
    }

    private static int Tamanho(StadiumSeats.SeatLocators loc)
        => N(loc.unvarying) + N(loc.leftEndCapOff) + N(loc.rightEndCapOff) + N(loc.bothEndCapsOff) + N(loc.bothEndCapsOn);

    private static int N(Il2CppStructArray<Unity.Mathematics.float4>? arr) => arr != null ? arr.Length : 0;

    private static void EscreverAssentos(StringBuilder sb, Stadium.StandData? melhor)
    {
        sb.AppendLine("## StadiumSeats");
        // Each block has its own try so a failure in one still leaves the others in the file, with
        // the error message in its place.
        try
        {
            sb.AppendLine($"LineNormalRotationTolerance={F(StadiumSeats.LineNormalRotationTolerance)}");
            sb.AppendLine($"PointComparisonTolerance={F(StadiumSeats.PointComparisonTolerance)}");
            sb.AppendLine($"nomes primary={StadiumSeats.PrimarySeatingLocatorName} secondary={StadiumSeats.SecondarySeatingLocatorName} standing={StadiumSeats.StandingSeatingLocatorName} disabled={StadiumSeats.DisabledSeatingLocatorName}");
        }
        catch (Exception ex) { sb.AppendLine($"estáticos: {ex.Message}"); }

        // Tudo o que a cena tem, ativo ou não.
        try
        {
            // Unlike the per-stand counts, this search covers every StadiumSeats in the scene,
            // including inactive ones and ones under no stand.
            var todos = UnityEngine.Object.FindObjectsByType<StadiumSeats>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            sb.AppendLine($"na cena: {(todos?.Length ?? 0)} StadiumSeats");
            if (todos != null)
                for (int i = 0; i < Math.Min(todos.Length, 12); i++)
                {
                    StadiumSeats w = todos[i];
                    Transform t = w.transform;
                    string caminho = t.name;
                    // Builds the hierarchy path by prefixing parent names up to the root, for
                    // example Root/Stand/Seats.
                    for (Transform? p = t.parent; p != null; p = p.parent) caminho = p.name + "/" + caminho;
                    sb.AppendLine($"  {caminho} pos={F(t.position)} assentos={Contar(w)} ativo={w.gameObject.activeInHierarchy}");
                    // Locators are printed only for the first scene object, and only its primary
                    // and standing groups, to limit output.
                    if (i == 0)
                    {
                        Grupo(sb, "  primary", w.Primary);
                        Grupo(sb, "  standing", w.Standing);
                    }
                }
        }
        catch (Exception ex) { sb.AppendLine($"busca na cena: {ex.Message}"); }

        // melhor is whatever EscolherTribuna returned, which may be the top stand with no seats.
        if (melhor?.Root == null) { sb.AppendLine("tribuna sem root"); return; }
        StadiumSeats? seats = melhor.Root.GetComponentInChildren<StadiumSeats>(true);
        if (seats == null) { sb.AppendLine($"componente ausente em {melhor.Root.name}"); return; }
        sb.AppendLine($"go={seats.name} root={melhor.Root.name}");
        Grupo(sb, "primary", seats.Primary);
        Grupo(sb, "secondary", seats.Secondary);
        Grupo(sb, "standing", seats.Standing);
        Grupo(sb, "disabled", seats.Disabled);
    }

    private static void Grupo(StringBuilder sb, string nome, StadiumSeats.SeatLocators loc)
    {
        sb.AppendLine($"{nome}:");
        Amostra(sb, "unvarying", loc.unvarying);
        Amostra(sb, "leftEndCapOff", loc.leftEndCapOff);
        Amostra(sb, "rightEndCapOff", loc.rightEndCapOff);
        Amostra(sb, "bothEndCapsOff", loc.bothEndCapsOff);
        Amostra(sb, "bothEndCapsOn", loc.bothEndCapsOn);
    }

    private static void Amostra(StringBuilder sb, string nome, Il2CppStructArray<Unity.Mathematics.float4>? arr)
    {
        int n = N(arr);
        sb.AppendLine($"  {nome} n={n}");
        // Only the first five entries are printed, plus the count, per array.
        int ate = Math.Min(n, 5);
        for (int i = 0; i < ate; i++)
        {
            // The null-forgiving operator holds because N returns 0 for null, so the loop runs
            // only when arr exists.
            var v = arr![i];
            sb.AppendLine($"    [{i}] {F(v)}");
        }
        if (n >= 2)
        {
            var a = arr![0];
            var b = arr[1];
            // The difference between the first two locators shows the spacing between adjacent
            // seats and how w changes from one to the next.
            sb.AppendLine($"    delta[1]-[0] xyz=({F(b.x - a.x)}, {F(b.y - a.y)}, {F(b.z - a.z)}) dw={F(b.w - a.w)}");
        }
    }

    private static void EscreverCameras(StringBuilder sb, string quando)
    {
        sb.AppendLine($"## câmeras {quando}");
        // Without FindObjectsInactive.Include only active cameras are found, so the list shows
        // what is rendering when the block is written.
        var cams = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None);
        if (cams == null || cams.Length == 0) { sb.AppendLine("nenhuma"); return; }
        foreach (var c in cams)
        {
            if (c == null) continue;
            Transform t = c.transform;
            sb.AppendLine($"{c.name} pos={F(t.position)} euler={F(t.eulerAngles)} forward={F(t.forward)} fov={F(c.fieldOfView)}");
        }
    }
}
