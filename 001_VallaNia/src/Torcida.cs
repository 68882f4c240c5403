/*
 * Replaces the seat locators that the game's crowd builder would fill with seat points read from a
 * per-mesh JSON file, and rewrites the match crowd data to agree with them. AntesBuildCrowd runs
 * before CrowdController.BuildCrowd. It records the controller, adjusts attendance and kit colours
 * through AjustarLotacao and Camisa, and forces uniform colours through AntesCores. Then, for each
 * stand, it thins the cached points, writes them into one chosen StadiumSeats and empties the
 * rest. Last, it sets the match head counts to the total placed. Static fields carry the settings
 * and the fraction computed in AjustarLotacao to the later per-stand steps, and parsed seat files
 * stay cached until Esquecer clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BepInEx.Logging;
using FM.Graphics.Crowd;
using FM.Graphics.StadiumBuilder;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Match;
using Unity.Mathematics;
using UnityEngine;

namespace VallaNia
{
    /// <summary>
    /// A torcida nos degraus da malha do estádio: os assentos de cada lado
    /// (x, y, z, cos, sin) entram no lugar dos locators do CrowdController.
    /// </summary>
    public static class Torcida
    {
        /// <summary>
        /// When true, AjustarLotacao keeps the game's attendance fractions, clamped between
        /// PisoLotacao and the TorcidaForcada.Fator ceiling; when false it overwrites them from
        /// Lotacao.
        /// </summary>
        public static bool SeguirJogo;
        /// <summary>
        /// When true, Camisa paints every home kit magenta and the test-profile colours are
        /// skipped.
        /// </summary>
        public static bool TesteCamisa;

        /// <summary>
        /// Controller from the latest BuildCrowd call that got past the JalvizoVizinho check;
        /// EnxerPublico reads its crowd data, so it must be set before that call.
        /// </summary>
        static object _ctrl;

        public static object Controlador => _ctrl;

        /// <summary>
        /// Added to the height of every seat in Montar; AlturaMaxima reports heights without it.
        /// </summary>
        public static float AjusteY = 0f;

        /// <summary>Teto de pessoas por tribuna.</summary>
        public static int MaxPorTribuna = 6000;

        /// <summary>Subamostragem dos assentos: 1.0 usa todos, 0.5 a metade.</summary>
        public static float Densidade = 1f;

        /// <summary>Fração dos assentos aplicados que vira a capacidade da tribuna.</summary>
        public static float Ocupacao = 0.9f;

        /// <summary>Lotação da partida quando não se segue o jogo: com 1.0 as tribunas
        /// enchem até o teto; com 0.5 o público cai à metade.</summary>
        public static float Lotacao = 1.0f;

        /// <summary>Piso da lotação quando se segue a lotação do jogo.</summary>
        public static float PisoLotacao = 0.25f;

        /// <summary>Fração efetiva do público nas tribunas.</summary>
        static float Fracao = 1f;

        /// <summary>Todos os torcedores com a réplica da camisa, sem variação de cor.</summary>
        public static bool Uniformizada = true;

        /// <summary>
        /// Parsed seat files keyed by mesh name plus CampoDoJogo.Chave, each mapping a side name to
        /// points of five floats; a missing file is stored as null, so the disk is not checked
        /// again for that key until Esquecer.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, float[][]>> _cache =
            new Dictionary<string, Dictionary<string, float[][]>>();

        /// <summary>
        /// If BuildCrowd cannot be found nothing is patched, not even the colour hooks; each colour
        /// hook is optional and skipped alone when its method is absent. Both colour hooks run
        /// AntesCores, which AntesBuildCrowd also calls directly, so it may run several times per
        /// match and only ever sets the same values.
        /// </summary>
        public static void Instalar(Harmony h)
        {
            MethodInfo build = AccessTools.Method(typeof(CrowdController), "BuildCrowd");
            if (build == null)
            {
                Plugin.L.LogError("CrowdController.BuildCrowd não existe: torcida na malha desligada");
                return;
            }
            h.Patch(build, new HarmonyMethod(typeof(Torcida), nameof(AntesBuildCrowd)));

            // Type.EmptyTypes selects the parameterless overload.
            MethodInfo pessoas = AccessTools.Method(typeof(CrowdPeopleController), "LoadPeopleAndPropSets", Type.EmptyTypes);
            if (pessoas != null)
                h.Patch(pessoas, new HarmonyMethod(typeof(Torcida), nameof(AntesCores)));

            MethodInfo buffers = AccessTools.Method(typeof(CrowdController), "BuildBuffers", new[] { typeof(bool) });
            if (buffers != null)
                h.Patch(buffers, new HarmonyMethod(typeof(Torcida), nameof(AntesCores)));

            Plugin.L.LogInfo("gancho em CrowdController.BuildCrowd (torcida nos degraus da malha)");
        }

        /// <summary>
        /// Point i is kept when the fractional part of (i + 1) times the constant is below fracao,
        /// so the same input and fraction always keep the same points in their original order.
        /// Example with fracao 0.5 and four points: the fractional parts are 0.618, 0.236, 0.854
        /// and 0.472, so points 1 and 3 are kept. A fraction of 0.999 or more, or an empty array,
        /// returns the same array object.
        /// </summary>
        static float[][] Amostrar(float[][] pontos, float fracao)
        {
            if (fracao >= 0.999f || pontos.Length == 0)
                return pontos;
            var escolhidos = new List<float[]>((int)(pontos.Length * fracao) + 1);
            for (int i = 0; i < pontos.Length; i++)
            {
                double x = (i + 1) * 0.6180339887498949;
                if (x - Math.Floor(x) < fracao)
                    escolhidos.Add(pontos[i]);
            }
            return escolhidos.ToArray();
        }

        /// <summary>
        /// Rewrites attendance on the controller's m_crowdMatchData by reflection and sets Fracao,
        /// the share of each stand's seats used later by AntesBuildCrowd. If the data is missing,
        /// Fracao keeps its last value, which starts at 1. Every failure is caught, so BuildCrowd
        /// continues with the game's attendance.
        /// </summary>
        static void AjustarLotacao(object controlador)
        {
            try
            {
                object dados = controlador?.GetType().GetProperty("m_crowdMatchData")?.GetValue(controlador);
                if (dados == null)
                {
                    Plugin.L.LogInfo("torcida: m_crowdMatchData não encontrado; lotação do jogo mantida");
                    return;
                }

                // Backing-field names of the properties; the readout strips the underscores and
                // suffix, so "_MatchAttendance_k__BackingField" shows as MatchAttendance.
                string[] campos =
                {
                    "_ScaledAttendance_k__BackingField",
                    "_MatchAttendance_k__BackingField",
                    "_StadiumAttendance_k__BackingField",
                    "_HomeAttendanceScale_k__BackingField",
                    "_AwayAttendanceScale_k__BackingField"
                };
                var antes = new List<string>();
                foreach (string campo in campos)
                    antes.Add($"{campo.Trim('_').Replace("_k__BackingField", "")}={LerFloat(dados, campo)}");

                // LerFloat returns -1 when a field is absent or not a float, so the range checks
                // below also skip unreadable fields.
                float estadio = LerFloat(dados, "_StadiumAttendance_k__BackingField");
                if (SeguirJogo)
                {
                    float teto = TorcidaForcada.Fator;
                    foreach (string campo in new[] { "_ScaledAttendance_k__BackingField", "_MatchAttendance_k__BackingField" })
                    {
                        float atual = LerFloat(dados, campo);
                        // Only values from 0 to 1.5 are treated as fractions; anything else,
                        // including -1 from a failed read, is left alone.
                        if (atual < 0f || atual > 1.5f)
                            continue;
                        // Raised to the floor, then capped by the ceiling: with PisoLotacao 0.25
                        // and a ceiling of 1, 0.1 becomes 0.25 and 0.8 stays; if the floor exceeds
                        // the ceiling, the ceiling wins.
                        float novo = Math.Min(Math.Max(atual, PisoLotacao), teto);
                        if (novo != atual)
                            DefinirFloat(dados, campo, novo);
                    }
                    float jogo = LerFloat(dados, "_MatchAttendance_k__BackingField");
                    // Fracao follows the match attendance after the same clamp; when that value is
                    // unreadable or out of range, the ceiling alone is used.
                    Fracao = jogo >= 0f && jogo <= 1.5f ? Math.Min(Math.Max(jogo, PisoLotacao), teto) : teto;
                }
                else
                {
                    DefinirFloat(dados, "_HomeAttendanceScale_k__BackingField", 1f);
                    DefinirFloat(dados, "_AwayAttendanceScale_k__BackingField", 1f);
                    float alvo = Lotacao * TorcidaForcada.Fator;
                    // A stadium attendance above 1.5 is treated as a head count and scaled,
                    // otherwise the target is written as a fraction: with Lotacao 0.5 and a Fator
                    // of 1, 30000 gives 15000 while 0.8 gives 0.5.
                    float valor = estadio > 1.5f ? estadio * alvo : alvo;
                    DefinirFloat(dados, "_ScaledAttendance_k__BackingField", valor);
                    DefinirFloat(dados, "_MatchAttendance_k__BackingField", valor);
                    Fracao = alvo;
                }

                // Read back after writing, so the readout shows what the setters actually stored.
                var depois = new List<string>();
                foreach (string campo in campos)
                    depois.Add($"{campo.Trim('_').Replace("_k__BackingField", "")}={LerFloat(dados, campo)}");

                Plugin.L.LogInfo($"torcida: lotação ({(SeguirJogo ? $"jogo, piso {PisoLotacao:0.00}" : "cheio")}, teto {TorcidaForcada.Fator:0.00}, fração nas tribunas {Fracao:0.00}) antes [{string.Join(", ", antes)}] depois [{string.Join(", ", depois)}]");
                // Kit colours are set only after attendance and only on this path; the cast gives
                // null when the object is not a CrowdMatchData, which Camisa reports and ignores.
                Camisa(dados as CrowdMatchData);
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"torcida: ajustar lotação falhou: {e.Message}");
            }
        }

        /// <summary>
        /// Red, green and blue to two decimals; alpha is left out.
        /// </summary>
        static string Cor(Color c)
        {
            return $"({c.r:0.00},{c.g:0.00},{c.b:0.00})";
        }

        /// <summary>
        /// Formats every kit of an array for the per-match readout, or kits[0] for null or empty.
        /// </summary>
        static string Kits(Il2CppStructArray<CrowdKitSetup> ks)
        {
            if (ks is null || ks.Length == 0)
                return "kits[0]";
            var partes = new List<string>();
            for (int i = 0; i < ks.Length; i++)
                partes.Add($"#{i} fundo={Cor(ks[i].shirtBackgroundColor)} frente={Cor(ks[i].shirtForegroundColor)} estilo={ks[i].shirtStyle}");
            return $"kits[{ks.Length}] " + string.Join(" | ", partes);
        }

        /// <summary>
        /// Runs only with Uniformizada and TorcidaForcada.Forcar both on. FindObjectsOfTypeAll also
        /// returns assets and inactive objects, so colour data loaded but not in the scene is
        /// changed too.
        /// </summary>
        public static void AntesCores()
        {
            if (!Uniformizada || !TorcidaForcada.Forcar)
                return;
            try
            {
                var cores = Resources.FindObjectsOfTypeAll<CrowdColorData>();
                foreach (CrowdColorData c in cores)
                {
                    string antes = $"cor={c.m_supporterColorPercentage:0.00} kitCasa={c.m_supporterHomeKitColorPercentage:0.00} "
                                   + $"kitFora={c.m_supporterAwayKitColorPercentage:0.00} variacao={c.m_enableSupporterColorVariation}";
                    // All three percentages at 1 with variation off leave every supporter in kit
                    // colours.
                    c.m_supporterColorPercentage = 1f;
                    c.m_supporterHomeKitColorPercentage = 1f;
                    c.m_supporterAwayKitColorPercentage = 1f;
                    c.m_enableSupporterColorVariation = false;
                    Plugin.L.LogInfo($"torcida uniformizada: CrowdColorData '{c.name}' antes [{antes}] depois [tudo 1, sem variação]");
                }
                if (cores.Length == 0)
                    Plugin.L.LogInfo("torcida uniformizada: nenhum CrowdColorData carregado");

                // In Leve mode the colour data is still set, but the person models are left
                // untouched.
                if (TorcidaForcada.Leve)
                {
                    Plugin.L.LogInfo("torcida uniformizada: modo leve, modelos como o jogo deixou");
                    return;
                }

                foreach (CrowdPeopleData dados in Resources.FindObjectsOfTypeAll<CrowdPeopleData>())
                {
                    int total = 0;
                    int comReplica = 0;
                    var sets = dados.m_peopleSets;
                    if (sets is null)
                        continue;
                    for (int i = 0; i < sets.Count; i++)
                    {
                        var pessoas = sets[i]?.m_people;
                        if (pessoas is null)
                            continue;
                        for (int j = 0; j < pessoas.Count; j++)
                        {
                            var pessoa = pessoas[j];
                            if (pessoa is null)
                                continue;
                            total++;
                            // Counts models that already supported kits before every one is
                            // switched on, so the readout shows how many were changed.
                            if (pessoa.m_supportsKits)
                                comReplica++;
                            pessoa.m_supportsKits = true;
                        }
                    }
                    Plugin.L.LogInfo($"torcida uniformizada: CrowdPeopleData '{dados.name}' {comReplica} de {total} modelo(s) com réplica; agora todos");
                }
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"torcida uniformizada: falhou: {e.Message}");
            }
        }

        /// <summary>
        /// Later steps overwrite earlier ones: the magenta test, then Uniformizada, then the
        /// test-profile colours when the test is off. The final home colours go to
        /// Faixas.GuardarCores whichever step set them.
        /// </summary>
        static void Camisa(CrowdMatchData d)
        {
            if (d is null)
            {
                Plugin.L.LogInfo("torcida camisa: CrowdMatchData não encontrado");
                return;
            }
            try
            {
                if (TesteCamisa)
                {
                    var magenta = new Color(1f, 0f, 1f, 1f);
                    d.HomeFansKitPercentage = 1f;
                    d.HomePrimaryColor = magenta;
                    d.HomeSecondaryColor = magenta;
                    var kits = d.HomeCrowdKits;
                    if (kits is not null)
                    {
                        for (int i = 0; i < kits.Length; i++)
                        {
                            // CrowdKitSetup is a struct held by value in the array, so the element
                            // is copied, changed and written back; without the assignment the
                            // change would be lost.
                            CrowdKitSetup kit = kits[i];
                            kit.shirtBackgroundColor = magenta;
                            kit.shirtForegroundColor = magenta;
                            kit.shirtOutlineColor = magenta;
                            kits[i] = kit;
                        }
                    }
                }

                if (Uniformizada)
                {
                    d.HomeFansKitPercentage = 1f;
                    d.AwayFansKitPercentage = 1f;
                }

                // Profile colours are skipped while the magenta test is on, so the test colour is
                // not overwritten.
                if (!TesteCamisa && Faixas.CoresDoPerfilTeste(out Color primaria, out Color secundaria))
                {
                    d.HomeFansKitPercentage = 1f;
                    d.HomePrimaryColor = primaria;
                    d.HomeSecondaryColor = secundaria;
                    var kits = d.HomeCrowdKits;
                    if (kits is not null)
                    {
                        for (int i = 0; i < kits.Length; i++)
                        {
                            CrowdKitSetup kit = kits[i];
                            kit.shirtBackgroundColor = primaria;
                            kit.shirtForegroundColor = secundaria;
                            kit.shirtOutlineColor = secundaria;
                            kits[i] = kit;
                        }
                    }
                    Plugin.L.LogInfo($"torcida camisa: cores do perfil de teste {Faixas.PerfilTeste} ({Cor(primaria)}/{Cor(secundaria)})");
                }

                Faixas.GuardarCores(d.HomePrimaryColor, d.HomeSecondaryColor);

                Plugin.L.LogInfo($"torcida camisa: teste={TesteCamisa} uniformizada={Uniformizada} primaria={Cor(d.HomePrimaryColor)} secundaria={Cor(d.HomeSecondaryColor)} estilo={d._HomeShirtStyle_k__BackingField} kitCasa={d.HomeFansKitPercentage:0.00} kitFora={d.AwayFansKitPercentage:0.00} fansCasa={d.HomeFansCount} fansFora={d.AwayFansCount}");
                Plugin.L.LogInfo($"torcida camisa: casa {Kits(d.HomeCrowdKits)}");
                Plugin.L.LogInfo($"torcida camisa: fora {Kits(d.AwayCrowdKits)} primaria={Cor(d.AwayPrimaryColor)} secundaria={Cor(d.AwaySecondaryColor)}");
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"torcida camisa: falhou: {e.Message}");
            }
        }

        /// <summary>
        /// Sets the match head counts and capacities to the number of seats actually placed,
        /// keeping the old away share. Example: total 10000 with 30000 home and 10000 away gives a
        /// share of 0.25, so 2500 away and 7500 home. When the two counts do not sum above zero,
        /// the away share is 0.1. Nothing changes when no seat was placed.
        /// </summary>
        static void EnxerPublico(int total)
        {
            try
            {
                object dados = _ctrl?.GetType().GetProperty("m_crowdMatchData")?.GetValue(_ctrl);
                if (dados == null || total <= 0)
                    return;

                string[] campos =
                {
                    "_StadiumAttendance",
                    "_HomeFansCount",
                    "_AwayFansCount",
                    "_StadiumCapacity",
                    "_StadiumSittingCapacity",
                    "_StadiumStandingCapacity",
                    "_StadiumDisabledCapacity"
                };
                var antes = new List<string>();
                foreach (string campo in campos)
                    antes.Add($"{campo.Trim('_')}={LerInt(dados, campo + "_k__BackingField")}");

                int casa = LerInt(dados, "_HomeFansCount_k__BackingField");
                int fora = LerInt(dados, "_AwayFansCount_k__BackingField");
                float parteFora = casa + fora > 0 ? (float)fora / (casa + fora) : 0.1f;
                int novosFora = (int)Math.Round(total * parteFora);
                int novosCasa = total - novosFora;

                DefinirInt(dados, "_HomeFansCount_k__BackingField", novosCasa);
                DefinirInt(dados, "_AwayFansCount_k__BackingField", novosFora);
                DefinirInt(dados, "_StadiumAttendance_k__BackingField", total);
                // Capacity equals the seated total, and standing and disabled are zeroed, matching
                // the emptied secondary, standing and disabled locators.
                DefinirInt(dados, "_StadiumCapacity_k__BackingField", total);
                DefinirInt(dados, "_StadiumSittingCapacity_k__BackingField", total);
                DefinirInt(dados, "_StadiumStandingCapacity_k__BackingField", 0);
                DefinirInt(dados, "_StadiumDisabledCapacity_k__BackingField", 0);

                Plugin.L.LogInfo($"torcida: público inteiro do jogo antes [{string.Join(", ", antes)}] -> casa={novosCasa} fora={novosFora} total={total}");
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"torcida: EnxerPublico falhou: {e.Message}");
            }
        }

        /// <summary>
        /// Tries a property first, then a field of the same name; -1 means absent or not a float,
        /// and callers test ranges against it.
        /// </summary>
        static float LerFloat(object o, string nome)
        {
            Type tipo = o.GetType();
            object valor = tipo.GetProperty(nome)?.GetValue(o) ?? tipo.GetField(nome)?.GetValue(o);
            return valor is float f ? f : -1f;
        }

        /// <summary>
        /// Writes a writable property if there is one, else a field; when neither exists nothing
        /// happens. Exceptions from SetValue reach the caller's catch.
        /// </summary>
        static void DefinirFloat(object o, string nome, float valor)
        {
            Type tipo = o.GetType();
            PropertyInfo prop = tipo.GetProperty(nome);
            if (prop != null && prop.CanWrite)
            {
                prop.SetValue(o, valor);
                return;
            }
            tipo.GetField(nome)?.SetValue(o, valor);
        }

        /// <summary>
        /// __0 is BuildCrowd's first argument, the stand list. The method returns void, so the
        /// game's BuildCrowd always runs afterwards with the locators and capacities written here.
        /// Stands without a Root GameObject are skipped; a side missing from the seat file gets
        /// zero points, which empties its locators.
        /// </summary>
        public static void AntesBuildCrowd(object __instance, object __0)
        {
            using (Diag.Escopo("CrowdController.BuildCrowd (nosso prefixo)"))
            {
                try
                {
                    var tribunas = __0 as IEnumerable;
                    if (tribunas == null)
                    {
                        Diag.Passo("BuildCrowd: argumento não é lista (" + (__0?.GetType().Name ?? "nulo") + ")");
                        return;
                    }
                    // When JalvizoVizinho.Assume returns something for the last stadium, the method
                    // leaves before _ctrl is set or any data changes.
                    if (JalvizoVizinho.Assume(Ganchos.UltimoEstadio) != null)
                    {
                        Diag.Passo($"BuildCrowd: estádio {Ganchos.UltimoEstadio} é do Stadium Injection; torcida e lotação ficam com ele");
                        return;
                    }

                    // Recorded before the steps below so EnxerPublico can find the match data.
                    _ctrl = __instance;
                    // Attendance is rewritten only for stadiums with a recipe; AntesCores runs
                    // either way.
                    Receita receita = Receitas.Montada(Ganchos.UltimoEstadio);
                    if (receita != null)
                        AjustarLotacao(__instance);
                    else
                        Diag.Passo($"BuildCrowd: estádio {Ganchos.UltimoEstadio} sem receita nossa; lotação do jogo mantida");
                    AntesCores();

                    Diag.Passo($"BuildCrowd: estádio {Ganchos.UltimoEstadio} malha='{receita?.Malha}'; carregando assentos");
                    // An empty or missing mesh name skips loading; a malformed file throws from
                    // Carregar into the catch below before any stand is changed.
                    Dictionary<string, float[][]> assentos = string.IsNullOrWhiteSpace(receita?.Malha) ? null : Carregar(receita.Malha);
                    Diag.Passo("BuildCrowd: assentos " + (assentos != null
                        ? $"{assentos.Count} lado(s), {assentos.Values.Sum(v => v.Length)} ponto(s)"
                        : "ausentes"));
                    // Without seats the method returns before touching any stand, so the game's
                    // own locators stay.
                    if (assentos == null)
                    {
                        Plugin.L.LogInfo($"torcida: estádio {Ganchos.UltimoEstadio} sem assentos do Blender; fica a torcida do jogo (lotada)");
                        return;
                    }

                    int total = 0;
                    foreach (object tribuna in tribunas)
                    {
                        if (tribuna == null)
                            continue;
                        Type tipo = tribuna.GetType();
                        object valorRaiz = tipo.GetProperty("Root")?.GetValue(tribuna) ?? tipo.GetField("Root")?.GetValue(tribuna);
                        GameObject raiz = valorRaiz as GameObject;
                        if (raiz == null)
                            continue;

                        string lado = LadoDe(raiz.name);
                        // A side missing from the file leaves pontos null, handled as an empty
                        // array below.
                        assentos.TryGetValue(lado, out float[][] pontos);
                        bool tunel = LerBool(tribuna, "m_hasTunnel");
                        int disponiveis = pontos != null ? pontos.Length : 0;
                        Diag.Passo($"BuildCrowd: aplicando '{raiz.name}' ({disponiveis} ponto(s), túnel={tunel})");

                        // Density and attendance multiply: Fracao 0.8 with Densidade 0.5 samples
                        // at 0.4; products of 0.999 or more keep every point.
                        float[][] amostra = Amostrar(pontos ?? Array.Empty<float[]>(), Fracao * Densidade);
                        int aplicados = Aplicar(raiz, amostra, tunel);
                        total += aplicados;

                        int capacidadeAntes = LerInt(tribuna, "m_capacity");
                        // Capacity is a truncated share of the seats placed: 1000 seats with
                        // Ocupacao 0.9 gives 900.
                        int capacidade = (int)(aplicados * Ocupacao);
                        bool mudou = DefinirInt(tribuna, "m_capacity", capacidade);
                        Plugin.L.LogInfo($"torcida: '{raiz.name}' ({lado}) tunel={tunel} recebeu {aplicados} de {disponiveis} assento(s) (público {Fracao:P0}) da malha '{receita.Malha}'; capacidade da tribuna {capacidadeAntes} -> {(mudou ? capacidade.ToString() : "não mudou")}");

                        if (tunel && Diag.Ligado)
                            Tunel.Diagnosticar(raiz);
                    }

                    if (Diag.Ligado)
                        Tunel.ProcurarNaCena();
                    // Called once after all stands, with the sum of points placed across them.
                    EnxerPublico(total);
                    Plugin.L.LogInfo($"torcida: {total} assento(s) da malha '{receita.Malha}' no lugar dos locators do jogo");
                }
                catch (Exception e)
                {
                    Plugin.L.LogError($"Torcida.AntesBuildCrowd: {e}");
                }
            }
        }

        /// <summary>
        /// Same lookup as LerFloat for ints; -1 when absent or not an int.
        /// </summary>
        static int LerInt(object item, string campo)
        {
            Type tipo = item.GetType();
            object valor = tipo.GetProperty(campo)?.GetValue(item) ?? tipo.GetField(campo)?.GetValue(item);
            return valor is int i ? i : -1;
        }

        /// <summary>
        /// Returns true only when a property or field was written; a failed write is reported and
        /// returns false, which the stand readout shows as not changed.
        /// </summary>
        static bool DefinirInt(object item, string campo, int valor)
        {
            try
            {
                Type tipo = item.GetType();
                PropertyInfo prop = tipo.GetProperty(campo);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(item, valor);
                    return true;
                }
                FieldInfo field = tipo.GetField(campo);
                if (field != null)
                {
                    field.SetValue(item, valor);
                    return true;
                }
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"torcida: não consegui definir {campo}: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Absent or non-bool members read as false, so a stand without m_hasTunnel counts as
        /// having no tunnel.
        /// </summary>
        static bool LerBool(object item, string campo)
        {
            Type tipo = item.GetType();
            object valor = tipo.GetProperty(campo)?.GetValue(item) ?? tipo.GetField(campo)?.GetValue(item);
            return valor is bool b && b;
        }

        /// <summary>
        /// Turns a stand root name into the seat-file key: every "Stands[Holder]" is removed and
        /// the first letter lowercased, so "LeftStands[Holder]" becomes "left"; a name that is only
        /// that text gives the empty key.
        /// </summary>
        static string LadoDe(string nomeRaiz)
        {
            string lado = nomeRaiz.Replace("Stands[Holder]", "");
            if (lado.Length == 0)
                return lado;
            return char.ToLowerInvariant(lado[0]) + lado.Substring(1);
        }

        /// <summary>
        /// Highest raw y among a side's points, without AjusteY; NaN when the file, side or points
        /// are missing.
        /// </summary>
        internal static float AlturaMaxima(string malha, string lado)
        {
            Dictionary<string, float[][]> lados = Carregar(malha);
            if (lados == null || !lados.TryGetValue(lado, out float[][] pontos) || pontos.Length == 0)
                return float.NaN;
            float maxima = float.MinValue;
            foreach (float[] p in pontos)
                maxima = Math.Max(maxima, p[1]);
            return maxima;
        }

        /// <summary>
        /// Returns the cached array itself, not a copy; null when the file or side is missing.
        /// </summary>
        internal static float[][] Assentos(string malha, string lado)
        {
            Dictionary<string, float[][]> lados = Carregar(malha);
            if (lados == null || !lados.TryGetValue(lado, out float[][] pontos))
                return null;
            return pontos;
        }

        /// <summary>
        /// Point count per side; an empty dictionary when no seat file exists.
        /// </summary>
        internal static Dictionary<string, int> PorLado(string malha)
        {
            Dictionary<string, float[][]> lados = Carregar(malha);
            var contagem = new Dictionary<string, int>();
            if (lados != null)
            {
                foreach (var par in lados)
                    contagem[par.Key] = par.Value.Length;
            }
            return contagem;
        }

        /// <summary>
        /// Drops every parsed file so the next Carregar reads from disk again.
        /// </summary>
        internal static void Esquecer()
        {
            _cache.Clear();
        }

        /// <summary>
        /// CampoDoJogo.Usar must run first: its Chave is part of the cache key, and its X and Z
        /// transform each point. Each point keeps up to five numbers; extra numbers are ignored and
        /// missing ones stay 0.
        /// </summary>
        static Dictionary<string, float[][]> Carregar(string malha)
        {
            CampoDoJogo.Usar(Malha.Arquivo(malha), null);
            string chave = malha + "|" + CampoDoJogo.Chave;
            if (_cache.TryGetValue(chave, out Dictionary<string, float[][]> guardado))
                return guardado;

            string caminho = Path.Combine(PastasEstadio.De(malha), malha + "_assentos.json");
            Dictionary<string, float[][]> lados = null;
            if (File.Exists(caminho))
            {
                lados = new Dictionary<string, float[][]>();
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(caminho)))
                {
                    foreach (JsonProperty lado in doc.RootElement.EnumerateObject())
                    {
                        var pontos = new List<float[]>();
                        foreach (JsonElement ponto in lado.Value.EnumerateArray())
                        {
                            float[] valores = new float[5];
                            int i = 0;
                            foreach (JsonElement numero in ponto.EnumerateArray())
                            {
                                if (i < 5)
                                    valores[i++] = numero.GetSingle();
                            }
                            // Only x and z go through CampoDoJogo; y and the two direction values
                            // are stored as read.
                            valores[0] = CampoDoJogo.X(valores[0]);
                            valores[2] = CampoDoJogo.Z(valores[2]);
                            pontos.Add(valores);
                        }
                        lados[lado.Name] = pontos.ToArray();
                    }
                }
            }
            // Reached only when parsing succeeded or the file is absent, so a parse error caches
            // nothing and the next call tries again.
            _cache[chave] = lados;
            return lados;
        }

        /// <summary>
        /// Finds every StadiumSeats under the stand, inactive ones included, picks one to carry the
        /// points and gives all others empty locators, so only the chosen component seats people.
        /// Unchosen EndCap objects are also deactivated. Returns the number of locators written,
        /// which is below the input when Montar thins it.
        /// </summary>
        static int Aplicar(GameObject root, float[][] pontos, bool tunel)
        {
            var encontrados = root.GetComponentsInChildren<StadiumSeats>(true);
            if (encontrados is null || encontrados.Length == 0)
                return 0;
            StadiumSeats[] todos = encontrados;

            StadiumSeats escolhido = EscolherSeats(todos, tunel);
            if (escolhido == null)
                return 0;

            Vector3 pos = escolhido.transform.position;
            Plugin.L.LogInfo($"torcida: '{root.name}' StadiumSeats='{escolhido.gameObject.name}' ativo={escolhido.gameObject.activeInHierarchy} pos=({pos.x:0.0},{pos.y:0.0},{pos.z:0.0}) opcoes=[{ResumoSeats(todos)}]");

            // These measurements run before the loop below replaces the locators, so they describe
            // the game's own seats.
            if (Diag.Ligado)
            {
                foreach (StadiumSeats s in todos)
                {
                    if (s != null)
                        Plugin.L.LogInfo($"torcida nativa: '{root.name}' '{s.gameObject.name}' ativo={s.gameObject.activeInHierarchy} {MedirNativo(s)}");
                }
            }

            int id = escolhido.GetInstanceID();
            int aplicados = 0;
            var vazio = new Il2CppStructArray<float4>(0);
            foreach (StadiumSeats s in todos)
            {
                if (s == null)
                    continue;
                bool principal = s.GetInstanceID() == id;
                if (!principal && s.gameObject.name.IndexOf("EndCap", StringComparison.Ordinal) >= 0)
                    s.gameObject.SetActive(false);
                // All other components share one empty array.
                Il2CppStructArray<float4> locs = principal ? Montar(s.transform, pontos) : vazio;
                PreencherLocators(s, locs);
                if (principal)
                    aplicados = locs.Length;
            }
            return aplicados;
        }

        /// <summary>
        /// The same array goes into all five end-cap variants of the primary locators, so whatever
        /// end-cap state the stand takes uses these points; secondary, standing and disabled are
        /// emptied. Each locator set is read, filled and assigned back, so the change lands whether
        /// the member returns a copy or a reference.
        /// </summary>
        static void PreencherLocators(StadiumSeats s, Il2CppStructArray<float4> primary)
        {
            void @set(StadiumSeats.SeatLocators loc, Il2CppStructArray<float4> f)
            {
                loc.unvarying = f;
                loc.leftEndCapOff = f;
                loc.rightEndCapOff = f;
                loc.bothEndCapsOff = f;
                loc.bothEndCapsOn = f;
            }

            var noVazio = new Il2CppStructArray<float4>(0);
            var loc = s.m_primary; @set(loc, primary); s.m_primary = loc;
            var sec = s.m_secondary; @set(sec, noVazio); s.m_secondary = sec;
            var sta = s.m_standing;  @set(sta, noVazio); s.m_standing = sta;
            var dis = s.m_disabled;  @set(dis, noVazio); s.m_disabled = dis;
        }

        /// <summary>
        /// With a tunnel: an active BaseTunnel at once, else the first BaseTunnel, another active
        /// non-EndCap, a reserve, the first entry. Without: active Base, active BaseCorpFacilities,
        /// another active non-EndCap, any BaseTunnel, a reserve, the first entry. Reserves are
        /// inactive Base or BaseCorpFacilities, EndCaps and inactive others; only the first of each
        /// kind is kept. If every entry is null, the result is null and Aplicar places nothing.
        /// </summary>
        static StadiumSeats EscolherSeats(StadiumSeats[] todos, bool tunel)
        {
            StadiumSeats comTunel = null;
            StadiumSeats corporativo = null;
            StadiumSeats basico = null;
            StadiumSeats outroAtivo = null;
            StadiumSeats reserva = null;
            foreach (StadiumSeats s in todos)
            {
                if (s == null)
                    continue;
                string nome = s.gameObject.name;
                bool ativo = s.gameObject.activeInHierarchy;
                if (nome == "BaseTunnel")
                {
                    if (ativo && tunel)
                        return s;
                    comTunel ??= s;
                }
                else if (nome == "BaseCorpFacilities")
                {
                    if (ativo)
                        corporativo ??= s;
                    else
                        reserva ??= s;
                }
                else if (nome == "Base")
                {
                    if (ativo)
                        basico ??= s;
                    else
                        reserva ??= s;
                }
                else if (ativo && nome.IndexOf("EndCap", StringComparison.Ordinal) < 0)
                {
                    outroAtivo ??= s;
                }
                else
                {
                    reserva ??= s;
                }
            }
            if (tunel)
                return comTunel ?? outroAtivo ?? reserva ?? todos[0];
            return basico ?? corporativo ?? outroAtivo ?? comTunel ?? reserva ?? todos[0];
        }

        /// <summary>
        /// On at most the first 400 primary locators, finds each point's nearest neighbour in the
        /// x–z plane at the same height (within 0.05) and on a nearby row (height difference below
        /// 1). Distances of 5 or more are dropped, and the middle of each sorted list is reported.
        /// The pairwise loop is n squared, at most 159600 pairs.
        /// </summary>
        static string MedirNativo(StadiumSeats s)
        {
            // Upper middle element for even counts; ? when the list is empty.
            string med(List<float> g) => g.Count != 0 ? g[g.Count / 2].ToString("0.00") : "?";

            try
            {
                var primarios = s.m_primary.unvarying;
                int total = primarios is null ? 0 : primarios.Length;
                int n = Math.Min(total, 400);
                if (n < 2)
                    return $"primary={total}";

                var pts = new float4[n];
                for (int i = 0; i < n; i++)
                    pts[i] = primarios[i];

                var laterais = new List<float>();
                var fileiras = new List<float>();
                for (int i = 0; i < n; i++)
                {
                    float lateral = float.MaxValue;
                    float fileira = float.MaxValue;
                    for (int j = 0; j < n; j++)
                    {
                        if (i == j)
                            continue;
                        float dx = pts[i].x - pts[j].x;
                        float dz = pts[i].z - pts[j].z;
                        float dist = Mathf.Sqrt(dx * dx + dz * dz);
                        float dy = Math.Abs(pts[i].y - pts[j].y);
                        if (dy < 0.05f)
                            lateral = Math.Min(lateral, dist);
                        else if (dy < 1f)
                            fileira = Math.Min(fileira, dist);
                    }
                    if (lateral < 5f)
                        laterais.Add(lateral);
                    if (fileira < 5f)
                        fileiras.Add(fileira);
                }
                laterais.Sort();
                fileiras.Sort();
                return $"primary={total} lateral={med(laterais)} fileira={med(fileiras)} "
                       + $"secondary={s.m_secondary.unvarying?.Length ?? 0} standing={s.m_standing.unvarying?.Length ?? 0}";
            }
            catch (Exception e)
            {
                return "falhou: " + e.Message;
            }
        }

        static string ResumoSeats(StadiumSeats[] todos)
        {
            var partes = new List<string>();
            foreach (StadiumSeats s in todos)
            {
                if (s != null)
                    partes.Add(s.gameObject.name + (s.gameObject.activeInHierarchy ? "+" : "-"));
            }
            return string.Join(", ", partes);
        }

        /// <summary>
        /// Converts world seat points into float4 locators local to the chosen StadiumSeats. The
        /// cap is MaxPorTribuna, lowered to 3000 in Leve mode; above it the points are sampled at
        /// cap over count, so 8000 points with a cap of 6000 are sampled at 0.75, giving about, not
        /// exactly, 6000.
        /// </summary>
        static Il2CppStructArray<float4> Montar(Transform t, float[][] pontos)
        {
            int teto = TorcidaForcada.Leve ? Math.Min(MaxPorTribuna, 3000) : MaxPorTribuna;
            if (pontos.Length > teto)
                pontos = Amostrar(pontos, (float)teto / pontos.Length);

            var locs = new Il2CppStructArray<float4>(pontos.Length);
            for (int i = 0; i < pontos.Length; i++)
            {
                float[] p = pontos[i];
                Vector3 pos = t.InverseTransformPoint(new Vector3(p[0], p[1] + AjusteY, p[2]));
                // The stored pair becomes a horizontal direction with p[3] on x and p[4] on z,
                // turned into the transform's local space.
                Vector3 dir = t.InverseTransformDirection(new Vector3(p[3], 0f, p[4]));
                // w is the local yaw in radians from +z toward +x: with no rotation, a pair (0, 1)
                // gives 0 and (1, 0) gives pi/2.
                locs[i] = new float4(pos.x, pos.y, pos.z, Mathf.Atan2(dir.x, dir.z));
            }
            return locs;
        }
    }
}
