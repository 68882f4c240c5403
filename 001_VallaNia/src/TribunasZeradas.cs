/*
 * Guards stand capacities in two passes against the last full setup recorded by Ganchos.
 * AntesSetup edits the incoming setup info by ref before the builder uses it. Restaurar then
 * checks the built stand attributes, writes back any capacity that came out zero, and has the
 * builder recompute its total. Both do nothing unless TorcidaForcada.Forcar is set and a previous
 * setup exists. Both walk the names in Aplicador.Nomes, so the before and after checks cover the
 * same stands.
 */
using BepInEx.Core.Logging;
using FM.Graphics.StadiumBuilder;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Match;
using UnityEngine;

namespace VallaNia;

/// <summary>
/// O setup pode chegar com a capacidade de uma tribuna ZERADA. A nossa
/// bandeira impede o jogo de inventar conteúdo para esses assentos, mas
/// deixava o degrau vazio de verdade.
///
/// Aqui conferimos contra o ÚLTIMO setup inteiro recebido:
/// 1) antes de o jogo montar (prefixo), se o pacote vier zerado, devolvemos
///    a capacidade que conhecemos ANTES de ele montar;
/// 2) depois de montar (sufixo), se o jogo zerar tribunas que o pacote
///    anterior dava, colocamos a capacidade de volta e mandamos conferir o
///    total.
/// </summary>
internal static class TribunasZeradas
{
    /// <summary>Antes de montar: o pacote dá 0 numa tribuna que o anterior dava.</summary>
    public static void AntesSetup(StadiumBuilder __instance, ref StadiumSetupInfo info)
    {
        // Without a recorded setup there is nothing to compare against, so the incoming info goes
        // on unchanged.
        if (!TorcidaForcada.Forcar || !Ganchos.TemUltimoSetup) return;
        try
        {
            var antigo = Ganchos.UltimoSetup;
            var devolvidas = new System.Collections.Generic.List<string>();
            foreach (var lado in Aplicador.Nomes)
            {
                var atual = Aplicador.Ler(in info, lado);
                var conhecida = Aplicador.Ler(in antigo, lado);
                // Only a stand that arrives at zero or less while the known setup gave it seats is
                // replaced. For example, top at 0 with 4000 known becomes 4000 and is logged as
                // "top 0->4000". A stand that is zero in both stays zero.
                if (atual.capacity <= 0 && conhecida.capacity > 0)
                {
                    Aplicador.Gravar(ref info, lado, conhecida);
                    devolvidas.Add($"{lado} 0->{conhecida.capacity}");
                }
            }
            // o total não pode ficar 0 com tribunas que têm assentos.
            if (devolvidas.Count > 0 && info.stadiumCapacity <= 0)
                info.stadiumCapacity = antigo.stadiumCapacity;
            Plugin.L.LogInfo(devolvidas.Count == 0
                ? "tribunas: o Setup recebeu as capacidades da receita (" + Aplicador.Descrever(in info) + ")"
                : $"tribunas: o Setup recebeu {devolvidas.Count} tribuna(s) zerada(s); devolvidas antes de montar: {string.Join(", ", devolvidas)}");
        }
        catch (System.Exception e)
        {
            // The exception is logged as a warning and swallowed, so the game's setup still runs
            // with whatever was already written into info.
            Plugin.L.LogWarning($"tribunas zeradas (entrada): {e.Message}");
        }
    }

    public static void Restaurar(StadiumBuilder b)
    {
        if (b == null || !TorcidaForcada.Forcar || !Ganchos.TemUltimoSetup) return;
        try
        {
            var setup = Ganchos.UltimoSetup;
            int total = b.StadiumCapacity;
            var zeradas = new System.Collections.Generic.List<string>();
            foreach (var lado in Aplicador.Nomes)
            {
                var atributos = Atributos(b, lado);
                var esperada = Aplicador.Ler(in setup, lado);
                // A stand is skipped when the builder has no attributes for its name, when the
                // last setup gave it no seats, or when the game kept a positive capacity. Only
                // stands the game zeroed are touched.
                if (atributos == null || esperada.capacity <= 0 || atributos.Capacity > 0) continue;
                StadiumBuilder.SetupTierFromData(atributos, esperada);
                // SetupTierFromData may still leave the capacity at zero, so the expected capacity
                // is also written directly.
                if (atributos.Capacity <= 0) atributos.Capacity = esperada.capacity;
                zeradas.Add($"{lado} 0->{atributos.Capacity}");
            }
            if (zeradas.Count == 0)
            {
                Plugin.L.LogInfo($"tribunas: o jogo manteve as capacidades da receita (total {total})");
                return;
            }
            // The total is recomputed only when at least one stand was restored. 'total' still
            // holds the value read before the loop, so the log shows both the before and the after
            // figures.
            b.UpdateTotalCapacity();
            Plugin.L.LogInfo($"tribunas: o jogo zerou {zeradas.Count} tribuna(s) do estádio {Ganchos.UltimoEstadio} (total {total}); " +
                $"devolvidas da receita para a torcida ter onde ficar: {string.Join(", ", zeradas)}; total agora {b.StadiumCapacity}");
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning($"tribunas zeradas: {e.Message}");
        }
    }

    /// <summary>
    /// Maps the names from Aplicador.Nomes to the builder's attribute properties. Any other name
    /// yields null, and Restaurar then skips that stand.
    /// </summary>
    private static StadiumBuilder.StandAttributes? Atributos(StadiumBuilder b, string lado) => lado switch
    {
        "top" => b.TopStandAttributes,
        "bottom" => b.BottomStandAttributes,
        "left" => b.LeftStandAttributes,
        "right" => b.RightStandAttributes,
        "topLeft" => b.TopLeftStandAttributes,
        "topRight" => b.TopRightStandAttributes,
        "bottomLeft" => b.BottomLeftStandAttributes,
        "bottomRight" => b.BottomRightStandAttributes,
        _ => null,
    };
}
