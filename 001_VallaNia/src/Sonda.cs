/*
 * Writes the match details the game reports at load time to both the BepInEx log and a text file
 * in the plugin folder. Partida is the entry point. It records the stadium setup figures first,
 * then runs three separate queries for match info, team colouring data and stadium location. Each
 * query is guarded, so a failure is logged and the next query still runs. Gravar is the single
 * sink for every line.
 */
using System;
using System.IO;
using BepInEx.Logging;
using FM.GamePlugin.Bindings.MarshallingWrappers;
using SI.Match;

namespace VallaNia
{
    /// <summary>
    /// Sonda INERTE (não muda nada do jogo): grava no log o que o jogo já informa sozinho
    /// quando carrega uma partida (estádio, público, competição, times e localização).
    /// Sem risco para o save, porque os getters do SDK só leem.
    /// </summary>
    internal static class Sonda
    {
        // Desligada: enquanto este marcador estiver vazio a sonda sai sem gravar nada.
        private const string Ativa = "";

        public static void Partida(SI_Match_IPluginMatchInterface_NativeWrapper jogo,
            SI.Match.MatchHandle handle, in StadiumSetupInfo i)
        {
            if (Ativa.Length == 0)
            {
                return;
            }

            // Estádio neutro (à la Licopa/Copa): mandante e visitante jogam no mesmo campo.
            long vista = Vistos.Mandante(i.stadiumID);
            // The stadium line is written before any interface call, so it appears even when all
            // three queries below throw.
            Gravar($"estadio={i.stadiumID} mandanteAnterior={vista} cap={i.stadiumCapacity} " +
                $"publico={i.attendance} torcedoresCasa={i.HomeFansCount} torcedoresFora={i.AwayFansCount} " +
                $"camisaCasa={i.HomeFansKitPercentage:0.00} camisaFora={i.AwayFansKitPercentage:0.00}");

            try
            {
                MatchInfo m = jogo.GetMatchInfo(handle);
                Gravar($"  partida: tipo={m.competitionType} subtipo={m.subCompetitionType} fase={m.stageType} " +
                    $"taca={m.trophyType} ano={m.competitionYear} exibicao={m.viewableMatchType} genero={m.matchGender} " +
                    $"timeDoUsuario={m.userTeamId} golsIda={m.homePreviousLegGoals}x{m.awayPreviousLegGoals}");
            }
            catch (Exception e) { Gravar("  partida: GetMatchInfo falhou: " + e.Message); }

            try
            {
                StadiumColouringData c = jogo.GetStadiumColouringData(handle);
                // The NEUTRO? suffix is added only when a previous home team is known (nonzero)
                // and differs from this match's home team. For example, vista 12 against home team
                // 40 appends it, and vista 0 never does.
                Gravar($"  times: casa={c.HomeTeamUniqueID} (clube {c.HomeTeamContainerUniqueID}) " +
                    $"fora={c.AwayTeamUniqueID} (clube {c.AwayTeamContainerUniqueID}) competicao={c.CompetitionID}" +
                    (vista != 0 && vista != c.HomeTeamUniqueID ? $" NEUTRO? (estádio visto antes com o mandante {vista})" : ""));
            }
            catch (Exception e) { Gravar("  times: GetStadiumColouringData falhou: " + e.Message); }

            try
            {
                MatchStadiumLocationSetup g = jogo.GetStadiumLocationSetup(handle);
                Gravar($"  local: lat={g.latitude:0.0000} lon={g.longitude:0.0000} alt={g.altitude:0} " +
                    $"fuso={g.timeZone:0.0} orientacao={g.orientation:0.0}");
            }
            catch (Exception e) { Gravar("  local: GetStadiumLocationSetup falhou: " + e.Message); }
        }

        /// <summary>
        /// Each line goes to the BepInEx log first and is then appended, with a local timestamp, to
        /// sonda-partidas.log. If the file write fails, only a warning is logged, so probing never
        /// throws into the code that loads the match.
        /// </summary>
        private static void Gravar(string linha)
        {
            Plugin.L.LogInfo("[sonda] " + linha);
            try
            {
                File.AppendAllText(Path.Combine(Plugin.Pasta, "sonda-partidas.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {linha}{Environment.NewLine}");
            }
            catch (Exception e) { Plugin.L.LogWarning("[sonda] arquivo: " + e.Message); }
        }
    }
}
