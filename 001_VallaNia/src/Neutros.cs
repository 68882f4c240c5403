/*
 * Decides, at every stadium setup, whether the match is played at a neutral venue: the stadium has
 * a known home team or owner (from Vistos) and this match's home team is neither. For a neutral
 * match the recipe is the home team's own (the recipe of the stadium where it usually plays at
 * home), or none, which leaves the game's stadium. Importar seeds Vistos at load with the home
 * teams part 002 recorded in its stadiums_seen.json.
 */
using System.Text.Json;
using BepInEx;
using SI.Match;

namespace VallaNia;

/// <summary>Campo neutro (à la Licopa/Copa): o mandante joga num estádio que não é o dele.</summary>
internal static class Neutros
{
    /// <summary>A decisão: neutro ou não, a receita para o estádio (null = o estádio do jogo) e
    /// o porquê, para o log.</summary>
    internal readonly record struct Decisao(bool Neutro, Receita Receita, string Motivo);

    /// <summary>Um estádio do stadiums_seen.json da parte 002 (só o que interessa aqui).</summary>
    private sealed class Visto002
    {
        public int Id { get; set; }
        public long HomeTeamId { get; set; }
    }

    /// <summary>O arquivo da parte 002: a pasta de dados dela (plugins/SyveRia/VallaNia/atmosfera).</summary>
    private static string Arquivo002 => Path.Combine(Paths.PluginPath, "SyveRia", "VallaNia", "atmosfera", "stadiums_seen.json");

    /// <summary>Traz os mandantes que a parte 002 já viu para os estádios que o Tao ainda não conhece.</summary>
    internal static void Importar()
    {
        var arquivo = Arquivo002;
        try
        {
            if (!File.Exists(arquivo))
            {
                Diag.Passo($"neutros: {arquivo} não existe; nada a importar");
                return;
            }
            var lista = JsonSerializer.Deserialize<List<Visto002>>(File.ReadAllText(arquivo),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
            int n = Vistos.Importar(lista.Where(v => v != null).Select(v => (v.Id, v.HomeTeamId)));
            Plugin.L.LogInfo($"neutros: {n} mandante(s) importado(s) de {arquivo}");
        }
        catch (Exception e) { Plugin.L.LogWarning($"neutros: não consegui importar {arquivo}: {e.Message}"); }
    }

    /// <summary>Decide se a partida é em campo neutro e qual receita vale no estádio.</summary>
    internal static Decisao Decidir(int estadio, int capacidade, long mandante, in MatchInfo info, long competicao)
    {
        var (dono, antes) = Vistos.Antes(estadio);
        if (mandante == 0 || (dono == 0 && antes == 0))
            return new(false, null, "mandante do estádio desconhecido");
        if (Vistos.Mesmo(mandante, dono) || Vistos.Mesmo(mandante, antes))
            return new(false, null, "o mandante joga em casa");

        // Neutro: vale a receita do estádio onde o mandante costuma jogar, se houver.
        var casa = Vistos.CasaDe(mandante, estadio);
        var receita = casa != 0 ? Receitas.DaChave(casa) : null;
        var motivo = $"estádio (cap {capacidade}) visto com o mandante {(dono != 0 ? dono : antes)}";
        motivo += casa == 0 ? "; casa do mandante desconhecida"
            : receita == null ? $"; casa do mandante é o estádio {casa}, sem receita"
            : $"; receita da casa do mandante (estádio {casa})";
        return new(true, receita, motivo);
    }
}
