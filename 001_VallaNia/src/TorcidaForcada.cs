/*
 * Forces the game's crowd options on in the modder's stadiums through Harmony postfixes on the
 * quality manager's getters and on CrowdController.LoadConfigCache, plus a prefix that skips
 * SetTeamAttendanceScale. Decidir runs per match: it sets Forcar, clears the per-match log flags
 * and reads the game's real crowd setting. Every patch checks Forcar first, so other stadiums see
 * the game's own values. A low reading sets GraficoBaixo, one source of Leve, which halves Fator
 * and strips high fidelity and shadows from the config cache. The quality manager is captured from
 * get_Crowd for those reads.
 */
using System;
using System.Reflection;
using Application = UnityEngine.Application;
using HarmonyLib;

namespace VallaNia;

// Torcida forçada no estádio do Tao. Os ganchos põem as opções de torcida do jogo em
// pessoas e cadeiras ligadas, com escala de público de pelo menos 1. No jogo comum
// (Forcar desligado), as opções do jogo seguem como estão.
internal static class TorcidaForcada
{
    internal static bool Forcar;
    internal static bool Ligado = true;
    static bool _avisou;

    /// <summary>
    /// Set by Avisar and cleared only in Decidir, so once any getter reports low settings, the
    /// light regime holds for the rest of the match.
    /// </summary>
    internal static bool GraficoBaixo;
    internal const float FracaoGraficoBaixo = 0.25f;
    internal static bool Leve =>
        ModoLeve.Ativo || GraficoBaixo;
    /// <summary>
    /// Evaluates to 0.5 in the light regime and 1 otherwise; Avisar prints it as a percentage.
    /// </summary>
    internal static float Fator => Leve ? 0.5f : 1f;
    static int _contaEscala;
    static FM.Graphics.URPQualityManager _q;
    static bool _logouCrowd;
    internal static bool _logouCache;

    // O gráfico de torcida do jogo está baixo? Contam como baixos:
    //  - uma torcida diferente de Default;
    //  - o tier Low/VeryLow;
    //  - o perfil de PC Potato/Weak.
    static bool PresetBaixo(FM.Graphics.URPQualityManager q,
        FM.Graphics.IURPQualityManager.CrowdQuality crowd, out string leitura)
    {
        // The reading starts with only the crowd value, so that if the tier or capability
        // properties throw, the log still says something and the verdict rests on the crowd value
        // alone. For example, crowd Default with capability Weak still counts as low.
        leitura = $"torcida={crowd}";
        bool baixo = crowd != FM.Graphics.IURPQualityManager.CrowdQuality.Default;
        try
        {
            var tier = q.CurrentQualityTier;
            var perfil = q.DeviceCapabilityRating;
            leitura = $"preset={tier} pc={perfil} torcida={crowd}";
            baixo |= tier is FM.Graphics.IURPQualityManager.QualityTier.Low
                          or FM.Graphics.IURPQualityManager.QualityTier.VeryLow;
            baixo |= perfil is FM.Graphics.IURPQualityManager.CapabilityRating.Potato
                          or FM.Graphics.IURPQualityManager.CapabilityRating.Weak;
        }
        catch (Exception e) { leitura += " (preset ilegível: " + e.Message + ")"; }
        return baixo;
    }

    public static void Instalar(Harmony h)
    {
        if (!Ligado)
        { Plugin.L.LogInfo("torcida forçada na malha desligada (tao.stadiummod.cfg, Torcida.SempreNaMalha)"); return; }
        // n counts only patches that applied. Gancho returns 0 for a missing method or a failed
        // patch, so one failure does not stop the rest.
        int n = 0;
        n += Gancho(h, typeof(FM.Graphics.URPQualityManager), "get_Crowd",
            nameof(DepoisCrowd));
        n += Gancho(h, typeof(FM.Graphics.URPQualityManager), "get_AllowCrowdPeople",
            nameof(DepoisVerdade));
        n += Gancho(h, typeof(FM.Graphics.URPQualityManager), "get_CrowdAttendanceScalar",
            nameof(DepoisEscala));
        n += Gancho(h, typeof(FM.Graphics.URPQualityManager), "get_AllowHighFidelityCrowd",
            nameof(DepoisFidelidade));
        // Matches by name and return type, so every LoadConfigCache overload returning
        // CrowdConfigCache gets DepoisCache.
        foreach (MethodInfo m in AccessTools.GetDeclaredMethods(
                     typeof(FM.Graphics.Crowd.CrowdController)))
            if (m.Name == "LoadConfigCache" &&
                m.ReturnType == typeof(FM.Graphics.Crowd.CrowdMatchData.CrowdConfigCache))
                n += Gancho(h, m, nameof(DepoisCache));
        try
        {   // No estádio do Tao, o SetTeamAttendanceScale do jogo é pulado.
            var sts = AccessTools.Method(typeof(FM.Graphics.Crowd.CrowdController),
                "SetTeamAttendanceScale");
            if (sts != null)
            { h.Patch(sts, prefix: new HarmonyMethod(typeof(TorcidaForcada), nameof(AntesEscalaTime))); n++; }
        }
        catch (Exception e) { Plugin.L.LogWarning($"torcida forçada: gancho de escala falhou: {e.Message}"); }
        Plugin.L.LogInfo($"torcida forçada na malha: {n} gancho(s) nas opções de torcida do jogo");
    }

    // Registra as três primeiras chamadas. Com Forcar ligado, o original é pulado.
    static bool AntesEscalaTime(object[] __args)
    {
        // Decidir resets this counter, so the first three calls of each match are logged.
        try
        { if (_contaEscala++ < 3)
              Plugin.L.LogInfo($"torcida forçada: SetTeamAttendanceScale({__args[0]}, {__args[1]}) {(Forcar ? "pulada (estádio do Tao)" : "do jogo")}"); }
        catch { }
        // Returning false makes Harmony skip the original, so in forced matches the game's
        // per-team scale never applies.
        return !Forcar;
    }

    public static void Decidir(int estadio, bool nossa)
    {
        Forcar = Ligado & nossa;
        // These resets happen before LerGrafico, so its Avisar can set GraficoBaixo afresh and log
        // again for this match.
        _contaEscala = 0;
        GraficoBaixo = false;
        _avisou = false;
        _logouCache = false;
        if (Forcar) LerGrafico();
    }

    // Lê o gráfico de torcida do jogo sem o forçar: durante a leitura, Forcar fica desligado.
    static void LerGrafico()
    {
        try
        {
            // _q comes from DepoisCrowd. Before the game has read get_Crowd even once, nothing is
            // read here and GraficoBaixo stays false.
            if (_q == null) return;
            // Forcar is switched off around the getter so that DepoisCrowd hands back the
            // unmodified value instead of lifting Off to Low and warning. The finally block
            // restores Forcar even if the getter throws.
            bool f = Forcar; Forcar = false;
            FM.Graphics.IURPQualityManager.CrowdQuality crowd;
            try { crowd = _q.Crowd; } finally { Forcar = f; }
            if (PresetBaixo(_q, crowd, out var leitura)) Avisar(leitura);
            else
            { _avisou = true;
              Plugin.L.LogInfo($"torcida na malha: gráfico normal ({leitura}); estádio com o público inteiro"); }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"torcida na malha: gráfico do jogo ilegível ({e.Message}); público inteiro");
        }
    }

    static void Avisar(string motivo)
    {
        GraficoBaixo = true;
        // GraficoBaixo is set on every call, but the message is logged only once per match.
        if (_avisou) return;
        _avisou = true;
        Plugin.L.LogInfo($"torcida forçada na malha: gráfico baixo ({motivo}); nos estádios do Tao vale torcida com gente, {Fator:P0} do estádio");
    }

    private static void DepoisCrowd(
        FM.Graphics.URPQualityManager __instance,
        ref FM.Graphics.IURPQualityManager.CrowdQuality __result)
    {
        _q = __instance;
        // _logouCrowd is never reset, so this line is logged once per session.
        if (!_logouCrowd)
        {
            _logouCrowd = true;
            Plugin.L.LogInfo($"torcida forçada: get_Crowd={__result} Forcar={Forcar}");
        }
        if (!Forcar) return; // jogo comum: o que o método devolveu fica
        // O aviso conta o que de fato foi devolvido, antes da troca abaixo.
        if (PresetBaixo(__instance, __result, out var leitura)) Avisar(leitura);
        else if (!_avisou)
        { _avisou = true;
              Plugin.L.LogInfo($"torcida forçada na malha: gráfico normal ({leitura}); estádio com o público inteiro"); }
        // Only Off is lifted, to Low. Low and other non-Default values pass through unchanged even
        // though PresetBaixo counts them as low.
        if (__result == FM.Graphics.IURPQualityManager.CrowdQuality.Off)
            __result = FM.Graphics.IURPQualityManager.CrowdQuality.Low;
    }

    private static void DepoisVerdade(ref bool __result)
    {
        // A false answer both flags low graphics and is overridden to true.
        if (Forcar && !__result) { Avisar("torcida sem gente"); __result = true; }
    }

    // get_AllowHighFidelityCrowd: o resultado do original fica como está.
    private static void DepoisFidelidade(ref bool __result)
    {
    }

    private static void DepoisEscala(ref float __result)
    {
        // The value is only ever raised: 0.6 becomes 1, while 1.3 stays 1.3.
        if (Forcar && __result < 1f) __result = 1f;
    }

    // Cache de config do CrowdController: pessoas e cadeiras ficam sempre ligadas, com
    // escala de pelo menos 1. No regime leve, a torcida fica sem alta fidelidade e sem sombra.
    private static void DepoisCache(
        FM.Graphics.Crowd.CrowdMatchData.CrowdConfigCache __result)
    {
        try
        {
            if (!Forcar || __result == null) return;
            if (!_logouCache)
            {
                _logouCache = true;
                Plugin.L.LogInfo($"torcida forçada: o jogo pediu pessoas={__result.AllowCrowdPeople}" +
                    $" cadeiras={__result.AllowCrowdSeats} escala={__result.CrowdAttendanceScalar}" +
                    $" altaFidelidade={__result.AllowHighFidelityCrowd} sombra={__result.AllowCrowdReceiveShadows} (regime leve {(Leve ? "ligado" : "desligado")})");
            }
            // Leve is tested before the people and seats check below. A cache that turns them off
            // sets GraficoBaixo only after this decision, so the stripping starts with the next
            // cache load.
            if (Leve)
            {
                __result.AllowHighFidelityCrowd = false;
                __result.AllowCrowdReceiveShadows = false;
            }
            if (!__result.AllowCrowdPeople || !__result.AllowCrowdSeats)
                Avisar($"pessoas={__result.AllowCrowdPeople} cadeiras={__result.AllowCrowdSeats}");
            __result.AllowCrowdPeople = true;
            __result.AllowCrowdSeats = true;
            // The value is only ever raised, matching DepoisEscala.
            if (__result.CrowdAttendanceScalar < 1f) __result.CrowdAttendanceScalar = 1f;
        }
        catch (Exception e)
        { Plugin.L.LogWarning($"torcida forçada (cache): {e.Message}"); }
    }

    private static int Gancho(Harmony h, Type tipo, string nome, string postfix)
    {
        var m = AccessTools.Method(tipo, nome);
        // A missing method counts as zero patches and is only logged.
        if (m == null)
        { Plugin.L.LogWarning($"torcida forçada: {tipo.Name}.{nome} não existe nesta versão do jogo"); return 0; }
        return Gancho(h, m, postfix);
    }

    private static int Gancho(Harmony h, MethodBase m, string postfix)
    {
        try
        {
            // The postfix is looked up by name on TorcidaForcada, so a renamed handler makes Patch
            // throw, and the method returns 0.
            h.Patch(m, postfix: new HarmonyMethod(typeof(TorcidaForcada), postfix));
            return 1;
        }
        catch (Exception e)
        { Plugin.L.LogWarning($"torcida forçada: gancho em {m.DeclaringType?.Name}.{m.Name} falhou: {e.Message}"); return 0; }
    }
}
