/*
 * Writes stadium and pitch settings from a parsed config into the game's StadiumSetupInfo and
 * PitchSetupInfo, both taken by ref. Every stand edit follows the same pattern: read the stand by
 * name with Ler, change fields, then write it back with Gravar. Aplicar works in a fixed order:
 * seat colours, scaling, layout emptying, per-stand Slots, stadium-wide values, then pitch.
 * Because of that order, later steps override earlier ones. TribunasDaMalha separately fills
 * stands that have seats in the mesh but zero capacity. Both methods return how many values they
 * changed.
 */
using BepInEx.Logging;
using SI.Match;

namespace VallaNia;

/// <summary>Escreve [STADIUM] na estrutura do estádio.</summary>
internal static class Aplicador
{
    /// <summary>
    /// The eight stand names every loop walks, in this order; Ler and Gravar match them
    /// case-sensitively and throw ArgumentException for anything else.
    /// </summary>
    public static readonly string[] Nomes =
    {
        "top", "bottom", "left", "right",
        "topLeft", "topRight", "bottomLeft", "bottomRight",
    };

    private static readonly string[] Cantos =
        { "topLeft", "topRight", "bottomLeft", "bottomRight" };

    /// <summary>Para cada layout, as tribunas que ficam com capacidade 0.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Esvazia =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["default"]      = Array.Empty<string>(),
            ["no-ends"]      = new[] { "left", "right" },
            ["two-stands"]   = new[] { "left", "right", "topLeft", "topRight", "bottomLeft", "bottomRight" },
            ["three-stands"] = new[] { "right", "topRight", "bottomRight" },
            ["one-stand"]    = new[] { "bottom", "left", "right", "topLeft", "topRight",
                                       "bottomLeft", "bottomRight" },
        };

    /// <summary>
    /// Callers always pair this with Gravar after editing, so that a changed stand is stored back
    /// into the stadium.
    /// </summary>
    public static StandSetupInfo Ler(in StadiumSetupInfo i, string nome) => nome switch
    {
        "top" => i.topStandSetupInfo,
        "bottom" => i.botStandSetupInfo,
        "left" => i.leftStandSetupInfo,
        "right" => i.rightStandSetupInfo,
        "topLeft" => i.topLeftStandSetupInfo,
        "topRight" => i.topRightStandSetupInfo,
        "bottomLeft" => i.bottomLeftStandSetupInfo,
        "bottomRight" => i.bottomRightStandSetupInfo,
        _ => throw new ArgumentException($"tribuna '{nome}' não existe"),
    };

    public static void Gravar(ref StadiumSetupInfo i, string nome, StandSetupInfo s)
    {
        switch (nome)
        {
            case "top": i.topStandSetupInfo = s; break;
            case "bottom": i.botStandSetupInfo = s; break;
            case "left": i.leftStandSetupInfo = s; break;
            case "right": i.rightStandSetupInfo = s; break;
            case "topLeft": i.topLeftStandSetupInfo = s; break;
            case "topRight": i.topRightStandSetupInfo = s; break;
            case "bottomLeft": i.bottomLeftStandSetupInfo = s; break;
            case "bottomRight": i.bottomRightStandSetupInfo = s; break;
            default: throw new ArgumentException($"tribuna '{nome}' não existe");
        }
    }

    /// <summary>Dá capacidade às tribunas que têm assentos na malha mas que o jogo
    /// deixava com <c>capacity</c> 0.</summary>
    public static int TribunasDaMalha(ref StadiumSetupInfo i, ConfigEstadio cfg, string malha)
    {
        // With no mesh name there is nothing to count, so no stand changes.
        if (string.IsNullOrWhiteSpace(malha))
        {
            return 0;
        }
        var n = 0;
        var porLado = cfg?.Stands?.Slots;
        // Each (stand name, seat count) pair from the mesh; zero counts and names outside Nomes
        // are skipped, since Ler would throw on an unknown name.
        foreach ((var nome, var contagem) in Torcida.PorLado(malha))
        {
            if (contagem <= 0 || Array.IndexOf(Nomes, nome) < 0)
            {
                continue;
            }
            // [Stands.X] Capacity é escolha explícita (ex.: cap 0 para caixinha).
            if (porLado != null && porLado.TryGetValue(nome, out var t) && t != null
                && t.Capacity != null)
            {
                continue;
            }
            var s = Ler(in i, nome);
            // A capacity the game already set is kept; only stands at zero or below are filled.
            if (s.capacity > 0)
            {
                continue;
            }
            // Sets at least 600 seats: a mesh with 250 seats gives 600, and one with 3000 gives
            // 3000.
            s.capacity = Math.Max(600, contagem);
            Gravar(ref i, nome, s);
            Plugin.L.LogInfo($"torcida: '{nome}' tem {contagem} assento(s) na malha '{malha}'" +
                             $" e o jogo dava 0; capacidade {s.capacity}");
            n++;
        }
        return n;
    }

    public static int Aplicar(ref StadiumSetupInfo i, ref PitchSetupInfo campo, ConfigEstadio cfg)
    {
        var n = 0;
        var a = cfg.Stands;
        if (a != null)
        {
            // An unparseable colour leaves the game's colour unchanged and is not counted.
            if (Cor.Tentar(a.SeatColor, out var cor1)) { i.primarySeatColor = cor1; n++; }
            if (Cor.Tentar(a.SeatSecondaryColor, out var cor2)) { i.secondarySeatColor = cor2; n++; }
            // Can only switch seats-only on; false or null never switches it off.
            if (a.SeatsOnly == true && i.usesSeatsOnly == 0) { i.usesSeatsOnly = 1; n++; }
            // Scaling runs before layout and Slots, so stands emptied or set afterwards keep those
            // later values.
            n += Escalar(ref i, a.Scale);

            if (!string.IsNullOrEmpty(a.Layout))
            {
                // Layout names match case-insensitively. Each listed stand is set to zero and
                // counted, even if it was already zero.
                if (Esvazia.TryGetValue(a.Layout, out var nomes))
                    foreach (var nome in nomes)
                    {
                        var s = Ler(in i, nome);
                        s.capacity = 0;
                        Gravar(ref i, nome, s);
                        n++;
                    }
                else Plugin.L.LogWarning($"layout '{a.Layout}' desconhecido");
            }
            if (a.Slots != null)
                foreach (var (nome, t) in a.Slots)
                {
                    // Null entries and names not in Nomes (case-sensitive) are skipped with a
                    // warning instead of letting Ler throw.
                    if (t == null || Array.IndexOf(Nomes, nome) < 0)
                    {
                        Plugin.L.LogWarning($"tribuna '{nome}' ignorada");
                        continue;
                    }
                    var s = Ler(in i, nome);
                    // Negative capacity or age is clamped to 0; booleans are stored as sbyte 1 or
                    // 0.
                    if (t.Capacity is { } cap) { s.capacity = Math.Max(0, cap); n++; }
                    if (t.Age is { } idade) { s.age = Math.Max(0, idade); n++; }
                    if (t.Roof is { } teto) { s.hasRoof = (sbyte)(teto ? 1 : 0); n++; }
                    if (t.Renovation is { } reforma) { s.isUnderRennovation = (sbyte)(reforma ? 1 : 0); n++; }
                    Gravar(ref i, nome, s);
                }
        }

        var e = cfg.Stadium;
        if (e != null)
        {
            // Runs after Escalar, so a positive Capacity here replaces the capped total Escalar
            // stored. Non-positive capacity and negative age or gap are ignored without a warning.
            if (e.Capacity is { } cap2 and > 0) { i.stadiumCapacity = cap2; n++; }
            if (e.Age is { } idade2 and >= 0) { i.stadiumAge = idade2; n++; }
            if (e.Enclosed is { } ec) { i.isEnclosed = (sbyte)(ec ? 1 : 0); n++; }
            if (e.GapToStands is { } gap and >= 0) { i.gapToStands = gap; n++; }
            if (e.DigitalBoards is { } dig) { i.hasDigitalAdHoardings = (sbyte)(dig ? 1 : 0); n++; }
        }

        var c = cfg.Pitch;
        if (c != null)
        {
            // Length applies only within 90–120 m and, unless ForcarCampo is set, only when the
            // game's length is below 90. The 0.01 tolerance skips writes that change nothing. For
            // example, a game length of 105 with config 110 and ForcarCampo off stays at 105.
            if (c.Length is { } len and >= 90f and <= 120f &&
                (ForcarCampo || campo.pitchLength < 90f) && Math.Abs(len - campo.pitchLength) > .01f)
            { campo.pitchLength = len; n++; }
            // Same rule for width, within 45–90 m and replacing only a game width below 45 unless
            // forced.
            if (c.Width is { } wid and >= 45f and <= 90f &&
                (ForcarCampo || campo.pitchWidth < 45f) && Math.Abs(wid - campo.pitchWidth) > .01f)
            { campo.pitchWidth = wid; n++; }
            if (c.Heating is { } aq) { campo.hasUnderSoilHeating = (byte)(aq ? 1 : 0); n++; }
        }
        return n;
    }

    /// <summary>Escala as tribunas até o alvo; num salto grande, liga antes os cantos vazios.</summary>
    private static int Escalar(ref StadiumSetupInfo i, int? alvo)
    {
        // Nothing happens when the target is absent or not positive, when the stadium has no
        // capacity to scale from, or when the target already equals it.
        if (alvo is not > 0 || i.stadiumCapacity <= 0 || alvo == i.stadiumCapacity)
        {
            return 0;
        }
        var novo = Math.Min(alvo.Value, 140000);
        // For a jump above 15%, empty corners are switched on first. From 20000 to 30000 (over
        // 23000), each empty corner gets max(800, 30000/14 = 2142) = 2142 seats before scaling.
        if (novo > i.stadiumCapacity * 1.15f)
        {
            foreach (var nome in Cantos)
            {
                var s = Ler(in i, nome);
                if (s.capacity <= 0)
                {
                    s.capacity = Math.Max(800, novo / 14);
                    Gravar(ref i, nome, s);
                }
            }
        }
        var soma = 0;
        foreach (var nome in Nomes)
        {
            soma += Ler(in i, nome).capacity;
        }
        // Max(1, soma) avoids division by zero when every stand is empty. Each stand is multiplied
        // and truncated, so with soma 25000 and novo 30000 the factor is 1.2 and the stands total
        // about 30000, slightly less.
        var fator = (float)novo / Math.Max(1, soma);
        foreach (var nome in Nomes)
        {
            var s = Ler(in i, nome);
            s.capacity = (int)(s.capacity * fator);
            Gravar(ref i, nome, s);
        }
        // The stand total can reach 140000, but the stored total stops at TetoModelo: a target of
        // 60000 stores 49000. The whole scaling counts as one change.
        i.stadiumCapacity = Math.Min(novo, TetoModelo);
        return 1;
    }

    /// <summary>Teto da capacidade gravada no estádio.</summary>
    private const int TetoModelo = 49000;

    /// <summary>
    /// Lower bounds are inclusive, so 5000 falls in "5-10k" and 75000 or more in "75k".
    /// </summary>
    public static string Faixa(int cap) =>
        cap < 5000 ? "0-5k" : cap < 10000 ? "5-10k"
        : cap < 20000 ? "10-20k" : cap < 30000 ? "20-30k"
        : cap < 40000 ? "30-40k" : cap < 50000 ? "40-50k"
        : cap < 75000 ? "50-75k" : "75k";

    /// <summary>Para conferir o que mudou entre dois jogos.</summary>
    public static string Descrever(in StadiumSetupInfo i)
    {
        // Produces one space-separated line with the stadium values followed by each stand as
        // capacity/age/roof, plus "/obra" when under renovation.
        var l = new System.Collections.Generic.List<string>
        {
            $"cap={i.stadiumCapacity}",
            $"idade={i.stadiumAge}",
            $"fechado={i.isEnclosed}",
            $"gap={i.gapToStands:0.0}",
        };
        foreach (var nome in Nomes)
        {
            var t = Ler(in i, nome);
            l.Add($"{nome}={t.capacity}/{t.age}a/{(t.hasRoof != 0 ? "teto" : "aberto")}" +
                  (t.isUnderRennovation != 0 ? "/obra" : ""));
        }
        return string.Join(" ", l);
    }

    /// <summary>Aplica as medidas do campo mesmo quando o jogo já tem umas válidas.</summary>
    internal static bool ForcarCampo;
}
