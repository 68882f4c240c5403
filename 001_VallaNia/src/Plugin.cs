/*
 * Loads the plugin: it copies every setting from the BepInEx config into static fields of the
 * feature classes, installs the Harmony patches, loads the recipes and leaves one persistent
 * GameObject carrying the injected components. At match time the game's stadium setup call runs
 * the Ganchos.DepoisSetup postfix, which records the stadium id, decides neutral venue and home
 * team, checks whether a recipe with a mesh applies and writes the recipe's values back into the
 * result. The colouring call, which that postfix makes itself, runs DepoisCores, which depends on
 * the stadium id stored just before it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using FM.GamePlugin.Bindings.MarshallingWrappers;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SI.Match;
using UnityEngine;

namespace VallaNia;

[BepInPlugin(Guid, "VallaNia", Versao)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Serves as both the BepInEx plugin id and the Harmony instance id, and the log message for
    /// GanchosDePeca names the config file after it.
    /// </summary>
    public const string Guid = "tao.stadiummod";
    public const string Versao = "1.7.2";
    // Sufixo do build; vazio nas versões oficiais.
    public const string Build = "";
    /// <summary>
    /// With an empty Build this equals Versao; otherwise Build is appended after a hyphen, so work
    /// builds show their suffix in the load log.
    /// </summary>
    public static string VersaoCompleta => Build.Length > 0 ? Versao + "-" + Build : Versao;

    /// <summary>
    /// Null until Load assigns the BepInEx logger, so every other class may log only after Load has
    /// started.
    /// </summary>
    internal static ManualLogSource L = null!;
    /// <summary>
    /// The folder holding the plugin assembly, falling back to the BepInEx plugin path when no
    /// directory can be taken from the assembly location.
    /// </summary>
    internal static string Pasta = null!;

    public override void Load()
    {
        L = Log;
        Pasta = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? Paths.PluginPath;
        // CreateDirectory does nothing if the folder already exists, so this is harmless on every
        // start.
        Directory.CreateDirectory(Path.Combine(Pasta, "estadios"));
        L.LogInfo($"VallaNia {VersaoCompleta} em {Pasta}");
        // When Build is non-empty the || short-circuits: diagnostics are forced on and the Dev
        // setting is never bound, so it only appears in the config file of official builds.
        Diag.Ligado = Build.Length > 0 || Config.Bind("Dev", "Diagnostico", false,
            "true = grava o diagnóstico de queda (linhas [diag] e diagnostico_*.log), o dump de cada " +
            "estádio e liga o fotógrafo do teste automático. Pesa no jogo: ligue só quando o suporte pedir."
        ).Value;
        Diag.Iniciar();
        ModoLeve.Decidir(Config.Bind("Desempenho", "ModoLeve", "auto",
            "auto (padrão) = liga sozinho em PC com menos de 10 GB de RAM. sim = sempre. nao = nunca. " +
            "Ligado: metade do público nos estádios do Tao, no máximo 3000 pessoas por lado, " +
            "e a torcida fica na qualidade que o jogo escolheu."
        ).Value);
        // The RAM check only logs a warning; any exception from it is swallowed so it cannot stop
        // the plugin from loading.
        try
        {
            var ram = SystemInfo.systemMemorySize;
            // systemMemorySize is in megabytes and a value of 0 is skipped; for example 8192 MB
            // triggers the warning, while 16384 MB does not.
            if (ram > 0 && ram < ModoLeve.RamMinima)
                L.LogWarning($"pouca RAM ({ram} MB): o FM27 em partida 3D usa perto de 7 GB. Modo leve {(ModoLeve.Ativo ? "ligado" : "desligado")}. Feche o navegador e outros programas e use menos pacotes de faces e kits.");
        }
        catch { }

        // One Harmony instance under the plugin id is passed to every Instalar call below, so all
        // patches share that owner.
        var h = new Harmony(Guid);
        var tipo = typeof(SI_Match_IPluginMatchInterface_NativeWrapper);
        // Both postfixes live in Ganchos; if either target method is missing Ganchar only logs an
        // error and loading goes on.
        Ganchar(h, tipo, "GetStadiumSetup", nameof(Ganchos.DepoisSetup));
        Ganchar(h, tipo, "GetStadiumColouringData", nameof(Ganchos.DepoisCores));

        // Modelos 3D: gancho em StadiumBuilder.Setup, com as tribunas zeradas na entrada.
        try
        {
            // A failed lookup or Patch is caught and logged, so the rest of Load still runs
            // without the 3D model hooks.
            var setup = AccessTools.Method(typeof(FM.Graphics.StadiumBuilder.StadiumBuilder), "Setup");
            if (setup == null)
            {
                L.LogError("StadiumBuilder.Setup não existe: modelos 3D desligados");
            }
            else
            {
                // The prefix from TribunasZeradas runs before the game's Setup and the postfix
                // from Modelo3D after it, both on the same call.
                h.Patch(setup,
                    prefix: new HarmonyMethod(typeof(TribunasZeradas), nameof(TribunasZeradas.AntesSetup)),
                    postfix: new HarmonyMethod(typeof(Modelo3D), nameof(Modelo3D.DepoisSetup)));
                L.LogInfo("gancho em StadiumBuilder.Setup (modelos 3D; tribunas zeradas na entrada e na saída)");
            }
        }
        catch (Exception e) { L.LogError($"gancho StadiumBuilder.Setup: {e.Message}"); }

        // Ganchos de peça por tribuna: suspeitos da queda no Windows, desligados por padrão.
        var ganchosPeca = Config.Bind("Pecas", "GanchosDePeca", false,
            "Liga os ganchos de peça por tribuna (campo \"peca\" da receita). Desligado por padrão: " +
            "suspeitos da queda no Windows.");
        // The same setting also gates Pecas.PrepararCatalogo after the recipes load, so the
        // catalogue is only built when these hooks exist.
        if (ganchosPeca.Value) Pecas.Instalar(h);
        else L.LogInfo("ganchos de peça por tribuna desligados (BepInEx/config/tao.stadiummod.cfg, GanchosDePeca)");

        // Compatibilidade com o Stadium Injection e o Lighting Inject: as receitas do Tao podem ceder
        // ao estadio que tem bundle do Stadium Injection.
        JalvizoVizinho.Ceder = Config.Bind("Compatibilidade", "CederAoStadiumInjection", true,
            "Se o Stadium Injection (Zeca) tem bundle para o estádio da partida, o VallaNia não " +
            "aplica receita, malha nem torcida nele."
        ).Value;
        // CercaJalvizo.Instalar below is called whatever this value is; the flag is stored first.
        CercaJalvizo.Ligado = Config.Bind("Compatibilidade", "CercaZeca", true,
            "true (padrão) = nos estádios com malha do Tao nada do Stadium Injection, Lighting Inject e " +
            "Enhanced Environment Overhaul (Zeca) entra: luz, sombra, céu, chuva, refletores, placas. " +
            "Nos estádios do Zeca tudo dele segue normal."
        ).Value;
        CercaJalvizo.Instalar(h);

        // Malha: esconde o lado entre a camera e o campo. Desligado por padrao.
        Recorte.Ligado = Config.Bind("Malha", "RecorteDeCamera", false,
            "true = esconde o lado da malha que fica entre a câmera e o campo. false (padrão) = o estádio " +
            "sempre aparece, também na free cam.").Value;
        // Teto: so o lado onde a camera da TV esta atras dele.
        TetoCamera.Ligado = Config.Bind("Malha", "EsconderTetoDaCamera", true,
            "true (padrão) = o teto do lado da câmera da TV (acima da cadeira mais alta) some enquanto a " +
            "câmera está atrás dele; arquibancada e torcida sempre aparecem. false = teto sempre visível."
        ).Value;

        var publico = Config.Bind("Torcida", "Publico", "jogo",
            "jogo (padrão) = segue o público que o jogo manda, sobre os assentos da malha, com o piso " +
            "PisoPublico (com o modo leve, 50% no máximo). cheio = todo estádio lotado."
        ).Value?.Trim();
        // The trimmed value is compared without case, so "Jogo" or " JOGO " select following the
        // game; "cheio", an empty value or null all make SeguirJogo false.
        Torcida.SeguirJogo = string.Equals(publico, "jogo", StringComparison.OrdinalIgnoreCase);
        // Out-of-range config values are clamped rather than rejected, e.g. a PisoPublico of 1.5
        // is stored as 1 and -0.2 as 0.
        Torcida.PisoLotacao = Math.Clamp(Config.Bind("Torcida", "PisoPublico", 0.25f,
            "Modo jogo: fração mínima do público (0 a 1) para a arquibancada não aparecer vazia na TV.").Value, 0f, 1f);
        // Clamped to 500..40000, so a MaxPorTribuna of 100 becomes 500; Densidade below is clamped
        // to 0.25..1 the same way.
        Torcida.MaxPorTribuna = Math.Clamp(Config.Bind("Torcida", "MaxPorTribuna", 6000,
            "Teto de torcedores por lado do estádio (8 lados). Mais gente pesa na placa de vídeo.").Value, 500, 40000);
        Torcida.Densidade = Math.Clamp(Config.Bind("Torcida", "Densidade", 1.0f,
            "Fração dos assentos da malha com gente (0,25 a 1). Baixe se o jogo ficar lento nos estádios do Tao.").Value, 0.25f, 1f);
        Torcida.TesteCamisa = Config.Bind("Torcida", "TesteCamisa", false,
            "Teste: true = torcida do mandante toda de camisa magenta nos estádios do Tao (docs/torcida-malha.md, I2).").Value;
        Torcida.Uniformizada = Config.Bind("Torcida", "Uniformizada", true,
            "true (padrão) = nos estádios do Tao toda a torcida veste as cores do seu time (casa e visitante), " +
            "parte com a camisa oficial. false = como o jogo faz (metade com roupa comum).").Value;
        Torcida.Instalar(h);

        // A torcida aparece com pessoas nos estadios do Tao mesmo com as pessoas do jogo desligadas
        // (opcoes graficas: Off vira Low).
        TorcidaForcada.Ligado = Config.Bind("Torcida", "SempreNaMalha", true,
            "true (padrão) = nos estádios com malha do Tao a torcida aparece com gente mesmo com a torcida " +
            "do jogo em Off ou sem pessoas nas opções gráficas (Off vira Low; Low e High ficam; com o modo " +
            "leve ligado, no máximo 50% do público). Nos outros estádios vale a opção do jogo.").Value;
        TorcidaForcada.Instalar(h);

        // Entorno: diagnostico da cidade em volta do estadio e, em teste, cores das casas.
        EntornoDiag.Ligado = Config.Bind("Entorno", "Diagnostico", false,
            "true = loga região, população e peças da cidade em volta do estádio e grava dumps/entorno_<id>.txt " +
            "(materiais, shaders). Só lê; não muda nada na tela.").Value;
        EntornoDiag.Abrasileirar = Config.Bind("Entorno", "Abrasileirar", false,
            "true = teste: pinta as casas e prédios da cidade em volta do estádio com cores de " +
            "casa brasileira.").Value;
        EntornoDiag.Instalar(h);
        // The Fotografo patches and component are both added only with diagnostics on, so a normal
        // run never starts the automatic test.
        if (Diag.Ligado) Fotografo.Instalar(h);

        // Câmera da TV dentro da arquibancada: sobe o suficiente para ver o campo.
        CameraAcima.Ligado = Config.Bind("Malha", "CameraAcimaDaMalha", true,
            "true (padrão) = a câmera da TV que fica dentro da arquibancada da malha (câmera baixa, estádio " +
            "grande) sobe só o necessário para ver o campo. false = câmera onde o jogo põe."
        ).Value;
        // Unlike the other Instalar calls this one takes no Harmony instance.
        CameraAcima.Instalar();
        // Placas: a que cairia dentro da arquibancada da malha vem para a frente dela.
        PlacasAjuste.Ligado = Config.Bind("Malha", "AjustarPlacas", true,
            "true (padrão) = nos estádios do Tao, placa de publicidade do jogo que cairia dentro da " +
            "arquibancada vem para a frente dela. false = placas onde o jogo põe.").Value;

        // Campo: desligado (padrão), o campo é o do jogo, sempre.
        Aplicador.ForcarCampo = Config.Bind("Malha", "ForcarCampoDaReceita", false,
            "false (padrão) = o campo é sempre o que o jogo tem para o estádio (linhas, traves e jogadores " +
            "no mesmo lugar). true = campo do tamanho da receita, como até a 1.6.0 (só teste: o motor da " +
            "partida continua no campo do jogo).").Value;

        // Campo do jogo != 105 x 68: a malha se desloca para o campo que o jogo tem.
        CampoDoJogo.Ligado = Config.Bind("Malha", "AcompanharCampoDoJogo", true,
            "true (padrão) = a malha do Tao se desloca para o campo que o jogo tem (maior ou menor que " +
            "105 x 68), com a mesma folga até as linhas com que foi feita. false = malha sempre como foi " +
            "feita para 105 x 68.").Value;
        // Malha que começa antes do espaço das placas e da rede se afasta do gramado.
        CampoDoJogo.RespeitarPlacas = Config.Bind("Malha", "RespeitarPlacasDoJogo", true,
            "true (padrão) = malha do Tao que começa antes do espaço das placas oficiais e da rede do gol " +
            "se afasta do gramado pelo que falta (assentos e festa vão juntos). false = malha onde foi " +
            "desenhada.").Value;

        // Festa da torcida: faixas, bandeiras de mastro e bandeirão, instaladas depois da malha.
        Faixas.Ligado = Config.Bind("Festa", "Faixas", true,
            "true (padrão) = festa da torcida (faixas, bandeiras, bandeirão, capa dos bancos) nos estádios do " +
            "Tao que têm <estádio>.ancoras (hoje o Mineirão). Perfis e imagens em " +
            "plugins/TaoMods/VallaNia/torcida/<perfil>/; sem perfil do clube, faixas desenhadas nas " +
            "cores da torcida. false = desliga.").Value;
        // Só build de trabalho (nunca no oficial): perfil de teste e bandeiras animadas.
        if (Build.Length > 0)
            Faixas.PerfilTeste = Config.Bind("Festa", "PerfilTeste", "",
                "Só build de trabalho: força o perfil de torcida (ex.: cruzeiro) em qualquer jogo, para " +
                "testar no Maião; a torcida do mandante veste as cores do perfil. Vazio = perfil do mandante.").Value;
        // PerfilTeste and Animar are bound only when Build is non-empty, so official builds never
        // write these entries and the fields keep their defaults.
        if (Build.Length > 0)
            Faixas.Animar = Config.Bind("Festa", "Animar", false,
                "Só build de trabalho: true = as bandeiras de mastro balançam (giro no mastro, sem refazer malha).").Value;

        // The forced reload here happens after all settings are stored; the match-time hook later
        // calls the unforced variant.
        Receitas.Recarregar(forcar: true);
        Neutros.Importar();
        if (ganchosPeca.Value) Pecas.PrepararCatalogo();
        Diag.Passo($"plugin carregado: {Receitas.Total} receita(s), pasta {Pasta}");

        // Il2CppInterop needs each managed MonoBehaviour registered with the IL2CPP runtime before
        // AddComponent can create it, so these calls must stay ahead of the GameObject code.
        ClassInjector.RegisterTypeInIl2Cpp<Vigia>();
        ClassInjector.RegisterTypeInIl2Cpp<Recorte>();
        ClassInjector.RegisterTypeInIl2Cpp<TetoCamera>();
        ClassInjector.RegisterTypeInIl2Cpp<BancoGente>();
        ClassInjector.RegisterTypeInIl2Cpp<Fotografo>();
        ClassInjector.RegisterTypeInIl2Cpp<CameraAcima>();
        ClassInjector.RegisterTypeInIl2Cpp<FestaVento>();
        var go = new GameObject("VallaNia");
        // DontDestroyOnLoad keeps the object across scene loads, and HideAndDontSave keeps it out
        // of the hierarchy and out of saved scenes.
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        go.AddComponent<Vigia>();
        // Fotografo is registered on every run but added only with diagnostics on.
        if (Diag.Ligado) go.AddComponent<Fotografo>(); // release limpo nao dispara o teste automatico
    }

    /// <summary>
    /// Looks up the game method by name, and the postfix is resolved by name on Ganchos; a missing
    /// game method is logged and left unpatched instead of throwing.
    /// </summary>
    private static void Ganchar(Harmony h, Type tipo, string metodo, string postfix)
    {
        var orig = AccessTools.Method(tipo, metodo);
        if (orig == null)
        {
            L.LogError($"gancho: {tipo.Name}.{metodo} não existe nesta versão do jogo: plugin sem efeito");
            return;
        }
        h.Patch(orig, postfix: new HarmonyMethod(typeof(Ganchos), postfix));
        L.LogInfo($"gancho em {metodo}");
    }
}

/// GetStadiumSetup -> MatchStadiumSetup { stadiumSetupInfo, pitchSetupInfo },
/// GetStadiumColouringData -> StadiumColouringData.
internal static class Ganchos
{
    /// <summary>
    /// Written by DepoisSetup and read by DepoisCores; the default 0 means no stadium setup has
    /// been seen yet.
    /// </summary>
    internal static int UltimoEstadio;
    /// <summary>
    /// Rewritten after a recipe is applied, so after a patched setup it holds the edited values
    /// rather than the game's.
    /// </summary>
    internal static StadiumSetupInfo UltimoSetup;

    internal static bool TemUltimoSetup;

    internal static int Setups;

    internal static int IdDe(FM.Graphics.StadiumBuilder.Stadium s) => s.StadiumID;

    public static void DepoisSetup(SI_Match_IPluginMatchInterface_NativeWrapper __instance, MatchHandle handle, ref MatchStadiumSetup __result)
    {
        using var escopo = Diag.Escopo("GetStadiumSetup (DepoisSetup)");
        try
        {
            var s = __result.stadiumSetupInfo;
            var campo = __result.pitchSetupInfo;
            // The id is stored before GetStadiumColouringData is called further down, because that
            // call runs the DepoisCores postfix, which reads UltimoEstadio.
            UltimoEstadio = s.stadiumID;
            UltimoSetup = s;
            TemUltimoSetup = true;
            Setups++;
            // First called with the game's own pitch size; it is called again after a recipe edits
            // the pitch, so the last call carries the final size.
            CampoDoJogo.Novo(campo.pitchLength, campo.pitchWidth);
            Diag.Passo($"setup do jogo: estádio {s.stadiumID} cap={s.stadiumCapacity} idade={s.stadiumAge} campo={campo.pitchLength:0.0}x{campo.pitchWidth:0.0}");
            Vistos.Registrar(in s, in campo);
            Sonda.Partida(__instance, handle, in s);
            Receitas.Recarregar(forcar: false);

            // Reset before the home-team block so a failure there cannot leave the previous
            // match's neutral stadium id in place.
            Vistos.NeutroAgora = 0;
            try
            {
                // Calling the patched method from inside this postfix means DepoisCores runs now,
                // before the recipe for this stadium is applied below.
                var cores = __instance.GetStadiumColouringData(handle);
                var info = __instance.GetMatchInfo(handle);
                var mandante = cores.HomeTeamUniqueID;
                Faixas.NovaPartida(mandante);
                // The owner is recorded only for the international competition type; other
                // competitions skip it.
                if (info.competitionType == CompetitionType.SeleccaoInternacional) Vistos.NotarDono(s.stadiumID, mandante);
                var neu = Neutros.Decidir(s.stadiumID, s.stadiumCapacity, mandante, in info, cores.CompetitionID);
                // The neutral decision and its chosen recipe, which may be null, are passed to
                // Receitas before Receitas.Para picks the recipe below.
                Receitas.MarcarNeutro(s.stadiumID, neu.Neutro, neu.Receita);

                if (neu.Neutro)
                {
                    Vistos.NeutroAgora = s.stadiumID;
                    Plugin.L.LogInfo($"estádio {s.stadiumID}: campo neutro ({neu.Motivo}; " +
                        $"{info.competitionType} {info.stageType}, competição {cores.CompetitionID}, " +
                        $"mandante {mandante}) -> {(neu.Receita == null ? "estádio do jogo" : "'" + (neu.Receita.Malha ?? neu.Receita.Chave) + "'")}");
                }
                else Vistos.NotarMandante(s.stadiumID, mandante);
            }
            catch (Exception eM) { Plugin.L.LogWarning($"mandante no setup: {eM.Message}"); }

            Plugin.L.LogInfo($"estádio {s.stadiumID} (jogo): {Aplicador.Descrever(in s)}");
            var receita = Receitas.Para(s.stadiumID, s.stadiumCapacity);
            // A mesh counts when the recipe names a 3D model, or names a Malha that exists; e.g. a
            // recipe with Malha set to a missing file and no model gives false.
            bool temMalha = receita != null &&
                (!string.IsNullOrWhiteSpace(receita.Modelo3d) || (!string.IsNullOrWhiteSpace(receita.Malha) && Malha.Existe(receita.Malha)));
            // Both decisions are made before any early return below, so they run for every
            // stadium, with or without a recipe.
            CercaJalvizo.Decidir(s.stadiumID, temMalha);
            TorcidaForcada.Decidir(s.stadiumID, temMalha);
            // Sem config nem malha, ou com modelo 3D: o setup do jogo fica como está.
            if ((receita?.Config == null && string.IsNullOrWhiteSpace(receita?.Malha)) || !string.IsNullOrWhiteSpace(receita.Modelo3d)) return;
            // Malha que não existe: fica o estadio do jogo.
            if (!string.IsNullOrWhiteSpace(receita.Malha) && !Malha.Existe(receita.Malha))
            {
                Plugin.L.LogWarning($"estádio {s.stadiumID}: malha '{receita.Malha}' não encontrada; fica o estádio do jogo");
                return;
            }

            // Aplicar and TribunasDaMalha edit the local s and campo through ref and each return a
            // count of changes, summed for the log.
            var mudancas = receita.Config == null ? 0 : Aplicador.Aplicar(ref s, ref campo, receita.Config);
            mudancas += Aplicador.TribunasDaMalha(ref s, receita.Config, receita.Malha);
            // The edited values go back into __result here; without these assignments the game
            // would receive its own setup.
            __result.stadiumSetupInfo = s;
            __result.pitchSetupInfo = campo;
            UltimoSetup = s;
            CampoDoJogo.Novo(campo.pitchLength, campo.pitchWidth);
            Plugin.L.LogInfo($"estádio {s.stadiumID}: {CampoDoJogo.Descrever()}");
            Plugin.L.LogInfo($"estádio {s.stadiumID} receita '{receita.Nome ?? receita.Chave}': {mudancas} mudança(s): {Aplicador.Descrever(in s)}");
            Plugin.L.LogInfo($"faixa pedida {Aplicador.Faixa(s.stadiumCapacity)} (cap {s.stadiumCapacity}): o jogo escolhe a peça pela capacidade total");
        }
        catch (Exception e)
        {
            // Any exception is logged here instead of reaching the game's call, and __result keeps
            // whatever had already been written to it.
            Plugin.L.LogError($"DepoisSetup: {e}");
        }
    }

    public static void DepoisCores(ref StadiumColouringData __result)
    {
        try
        {
            // Before any setup has run there is no stadium to match, so the game's colours pass
            // through.
            if (UltimoEstadio == 0) return;
            // Registra o mandante por id, com ou sem receita.
            Vistos.NotarMandante(UltimoEstadio, __result.HomeTeamUniqueID);
            // Any missing link in recipe, Config or Stadium gives null and leaves the colours
            // unchanged.
            var geral = Receitas.Montada(UltimoEstadio)?.Config?.Stadium;
            if (geral == null) return;
            // Each colour is replaced only when Cor.Tentar parses it; an unparsable primary keeps
            // the game's primary while a valid secondary is still applied.
            if (Cor.Tentar(geral.PrimaryColor, out var c1)) __result.StadiumPrimaryColour = c1;
            if (Cor.Tentar(geral.SecondaryColor, out var c2)) __result.StadiumSecondaryColour = c2;
        }
        catch (Exception e)
        {
            Plugin.L.LogError($"DepoisCores: {e}");
        }
    }
}
