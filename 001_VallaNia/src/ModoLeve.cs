/*
 * Decides once, at load, whether the light mode is on. The setting is "auto", "sim" or "nao";
 * "auto" switches it on for machines with less than 10 000 MB of RAM, the same threshold as the
 * RAM warning in Plugin.Load. TorcidaForcada.Leve reads Ativo for the halved crowd and the other
 * savings.
 */
using UnityEngine;

namespace VallaNia;

/// <summary>Modo leve: metade do público, no máximo 3000 pessoas por lado e a torcida na
/// qualidade que o jogo escolheu.</summary>
internal static class ModoLeve
{
    // Mesmo limite do aviso de pouca RAM no Plugin.Load (MB).
    internal const int RamMinima = 10000;

    internal static bool Ativo { get; private set; }

    /// <summary>auto (padrão) = liga com menos de 10 GB de RAM; sim = sempre; nao = nunca.
    /// Valor desconhecido vale auto.</summary>
    internal static void Decidir(string modo)
    {
        var m = (modo ?? "").Trim().ToLowerInvariant();
        if (m == "sim")
        {
            Ativo = true;
            Plugin.L.LogInfo("modo leve: ligado (ModoLeve = sim)");
            return;
        }
        if (m == "nao" || m == "não")
        {
            Ativo = false;
            Plugin.L.LogInfo("modo leve: desligado (ModoLeve = nao)");
            return;
        }
        if (m != "auto") Plugin.L.LogWarning($"modo leve: valor '{modo}' desconhecido; vale auto");
        int ram = 0;
        try { ram = SystemInfo.systemMemorySize; } catch { }
        // 0 = o jogo não soube dizer a RAM: fica desligado.
        Ativo = ram > 0 && ram < RamMinima;
        Plugin.L.LogInfo($"modo leve: {(Ativo ? "ligado" : "desligado")} (auto, RAM {ram} MB)");
    }
}
