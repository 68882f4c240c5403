/*
 * Stand-in for the game itself around the plug-ins: at start it declares the shaders and assets
 * the game ships (render pipeline asset, crowd colour and people data, city configs); a match
 * (Partida.Iniciar) loads the match scene and makes the game's calls in the game's order: the
 * plug-in interface's stadium setup, colours and match info, the stadium build, the crowd build
 * and the city generation; Encerrar unloads the scene.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FM.GamePlugin.Bindings.MarshallingWrappers;
using FM.Graphics.Crowd;
using FM.Graphics.EnvironmentBuilder;
using FM.Graphics.StadiumBuilder;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.CityGen;
using SI.Core;
using SI.Match;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Jogo
{
    /// <summary>What the game loads at start-up, before any plug-in runs.</summary>
    public static class Inicio
    {
        private static bool _feito;
        public static CityConfigBuilder Cidades { get; private set; } = null!;
        /// <summary>Pitch surface textures by "&lt;surface&gt;_&lt;COL|N|HAOS&gt;".</summary>
        public static readonly Dictionary<string, Texture2D> Gramados = new();

        public static void Preparar()
        {
            if (_feito) return;
            _feito = true;
            var T = ShaderPropertyType.Texture; var C = ShaderPropertyType.Color; var F = ShaderPropertyType.Float;
            (string, ShaderPropertyType, object)[] lit =
            {
                ("_BaseMap", T, Texture2D.whiteTexture), ("_BaseColor", C, Color.white), ("_Cutoff", F, 0.5f), ("_Surface", F, 0f),
                ("_Blend", F, 0f), ("_AlphaClip", F, 0f), ("_SrcBlend", F, 1f), ("_DstBlend", F, 0f), ("_SrcBlendAlpha", F, 1f),
                ("_DstBlendAlpha", F, 0f), ("_ZWrite", F, 1f), ("_Cull", F, 2f), ("_Metallic", F, 0f), ("_Smoothness", F, 0.5f),
                ("_BumpMap", T, Texture2D.grayTexture), ("_EmissionColor", C, Color.black), ("_EmissionMap", T, Texture2D.whiteTexture),
                ("_SpecularHighlights", F, 1f), ("_EnvironmentReflections", F, 1f), ("_MainTex", T, Texture2D.whiteTexture), ("_Color", C, Color.white),
            };
            Shader.Declarar("Universal Render Pipeline/Lit", lit);
            Shader.Declarar("Universal Render Pipeline/Unlit", ("_BaseMap", T, Texture2D.whiteTexture), ("_BaseColor", C, Color.white), ("_Cutoff", F, 0.5f), ("_Surface", F, 0f), ("_Cull", F, 2f));
            Shader.Declarar("FM/Stadium/Seats", lit.Concat(new (string, ShaderPropertyType, object)[] { ("_ColorA", C, Color.blue), ("_ColorB", C, Color.white), ("_PrimerColor", C, Color.gray), ("_PrimerStrength", F, 0.5f) }).ToArray());
            Shader.Declarar("FM/Stadium/DugoutChair", lit.Concat(new (string, ShaderPropertyType, object)[] { ("_ColorA", C, Color.blue), ("_ColorB", C, Color.white), ("_ColorC", C, Color.gray) }).ToArray());
            Shader.Declarar("FM/Adboards/Adboard", ("_BaseMap", T, Texture2D.grayTexture), ("_AdTexture2", T, Texture2D.grayTexture), ("_HasTwoAds", F, 0f), ("_BaseColor", C, Color.white), ("_EmissionColor", C, Color.black));
            Shader.Declarar("FM/City/Building", lit);
            Shader.Declarar("FM/Pitch/DynamicPitch",
                ("_BaseMap", T, Texture2D.whiteTexture), ("_BaseColor", C, new Color(0.2f, 0.45f, 0.18f)), ("_PitchPatternOverlay", T, Texture2D.blackTexture),
                ("_PitchPatternIntensity", F, 1f), ("_LineColor", C, Color.white), ("_LineThickness", F, 1f), ("_LineSharpness", F, 1f),
                ("_SnowIntensity", F, 0f), ("_FrostIntensity", F, 0f), ("_BaseColorBlend", T, Texture2D.whiteTexture), ("_BlendColorized", T, Texture2D.whiteTexture),
                ("_BaseColorized", T, Texture2D.whiteTexture), ("_BaseColor_Map", T, Texture2D.whiteTexture), ("_BlendStrength", F, 0.5f),
                ("_MaskStrength", F, 0.5f), ("_NormalBlend", T, Texture2D.grayTexture), ("_HAOM", T, Texture2D.whiteTexture), ("_HAOMBlend", T, Texture2D.whiteTexture),
                ("_HAOS", T, Texture2D.whiteTexture), ("_COL", T, Texture2D.whiteTexture), ("_N", T, Texture2D.grayTexture),
                ("_Normal", T, Texture2D.grayTexture), ("_Snow", T, Texture2D.whiteTexture), ("_Frost", T, Texture2D.whiteTexture));
            Shader.Declarar("Skybox/Procedural", ("_Tint", C, Color.gray), ("_Exposure", F, 1.3f));
            // Pitch surface textures (colour, normal, height/AO) of the grasses and sand the game ships.
            foreach (var f in new[] { "Natural_Ryegrass", "Natural_Kentucky", "Artificial_Hybrid", "Sand_Compact" })
                foreach (var k in new[] { "COL", "N", "HAOS" })
                    Gramados[$"{f}_{k}"] = new Texture2D(4, 4) { name = $"T_SDM_GEN_Pitch_{f}_{k}", hideFlags = HideFlags.DontUnloadUnusedAsset };
            RenderSettings.skybox = new Material(Shader.Find("Skybox/Procedural")!) { name = "Skybox_Game" };
            // This stub lets the active pipeline asset be assigned directly, unlike URP, where
            // UniversalRenderPipeline.asset only reads the render pipeline asset currently set in
            // the graphics or quality settings.
            UniversalRenderPipeline.asset = new UniversalRenderPipelineAsset { name = "URP_High" };

            // Crowd assets: colour mixes and people models (half of them can wear kits).
            new CrowdColorData { name = "CrowdColorData_Default" };
            var pessoas = Enumerable.Range(0, 8).Select(i => new CrowdPerson { m_name = $"Person_{i}", m_supportsKits = i % 2 == 0 }).ToArray();
            new CrowdPeopleData { name = "CrowdPeopleData_Default", m_peopleSets = new Il2CppReferenceArray<CrowdPeopleSet>(new[] { new CrowdPeopleSet { m_people = new Il2CppReferenceArray<CrowdPerson>(pessoas) } }) };

            // City configs: one region table with rural/suburban/urban sets.
            CityAsset A(string n, float w, float h) => new() { AssetName = n, Bounds = new Rect(0, 0, w, h) };
            GeneratorConfigSet Conjunto(string nome, params (string nome, Color cor, CityAsset[] predios)[] ds)
            {
                var s = new GeneratorConfigSet { name = nome };
                var tabela = ds.Select(d =>
                {
                    var dc = new DistrictConfig { name = d.nome, m_colour = d.cor };
                    foreach (var p in d.predios) dc.m_buildings.Add(new BuildingOption { m_asset = p, m_weight = 1 });
                    dc.m_surfaceSurfaceMaterials = new Il2CppReferenceArray<Material>(new[] { new Material(Shader.Find("Universal Render Pipeline/Lit")!) { name = d.nome + "_Ground" } });
                    return dc;
                }).ToArray();
                s.m_configs.Add(new GenerateDistrictsConfig { name = nome + "_Districts", m_table = new Il2CppReferenceArray<DistrictConfig>(tabela), m_columns = 4, m_rows = 4 });
                var v = new VegetationAssetsConfig { name = nome + "_Trees" };
                v.m_assets.Add(A("Tree_Oak", 6, 6)); v.m_assets.Add(A("Tree_Pine", 4, 4));
                s.m_configs.Add(v);
                s.m_configs.Add(new VegetationConfig { name = nome + "_TreeSampler" });
                s.m_configs.Add(new StadiumPlacementConfig { name = nome + "_Placement" });
                return s;
            }
            var casas = new[] { A("House_Terraced", 8, 10), A("House_Detached", 10, 10) };
            var predios = new[] { A("Office_Block", 25, 25), A("Apartment_Tower", 20, 20) };
            var rural = Conjunto("Rural", ("Farmland", new Color(0.8f, 0.75f, 0.6f), casas));
            var suburbano = Conjunto("Suburban", ("Residential", new Color(0.85f, 0.82f, 0.78f), casas), ("Retail", new Color(0.7f, 0.7f, 0.75f), predios));
            var urbano = Conjunto("Urban", ("Downtown", new Color(0.6f, 0.62f, 0.66f), predios), ("Residential", new Color(0.85f, 0.82f, 0.78f), casas));
            var grupo = new RegionConfigSetGroup { name = "Europe", m_ruralConfigSet = rural, m_suburbanConfigSet = suburbano, m_urbanConfigSet = urbano };
            Cidades = new CityConfigBuilder
            {
                m_entries = new Il2CppReferenceArray<RegionEntry>(new[]
                {
                    new RegionEntry { m_regionID = 1, m_name = "Europe", m_regionConfigSetGroup = grupo },
                    new RegionEntry { m_regionID = 2, m_name = "South America", m_regionConfigSetGroup = grupo },
                }),
                m_fallback = suburbano,
            };
        }
    }

    /// <summary>
    /// One match as the game plays it. Options (key=value): capacity, age, top/bottom/left/right/
    /// topLeft/topRight/bottomLeft/bottomRight (stand capacities), roof (0/1 for all stands),
    /// home, away (team ids), homeclub, awayclub, competition (id), type (CompetitionType),
    /// length, width, seat1, seat2 (#RRGGBB), attendance (0..1), homefans, awayfans, region,
    /// population, seed, gap, enclosed, digital, heating, side (the user's side: 0 home, 1 away), stadium1/2, home1/2, away1/2 (colours).
    /// </summary>
    public sealed class Partida
    {
        public static Partida? Atual { get; private set; }
        private static long _handles;

        public MatchHandle Handle { get; } = new(++_handles);
        public Scene Cena { get; private set; }
        public PitchSetupInfo Campo { get; set; }
        public StadiumSetupInfo Setup { get; private set; }
        public StadiumColouringData Cores { get; private set; }
        public MatchInfo Info { get; private set; }
        public StadiumBuilder Construtor { get; private set; } = null!;
        public CrowdController Torcida { get; private set; } = null!;
        public Camera CameraTv { get; private set; } = null!;
        public IReadOnlyDictionary<string, string> Opcoes { get; }
        /// <summary>Called in the game's order with the match built so far (part 002's calls hook here).</summary>
        public static event Action<Partida, string>? Etapa;

        private Partida(IReadOnlyDictionary<string, string> op) { Opcoes = op; }

        private static string? O(IReadOnlyDictionary<string, string> op, string k) => op.TryGetValue(k, out var v) ? v : null;
        private static int I(IReadOnlyDictionary<string, string> op, string k, int padrao) => int.TryParse(O(op, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : padrao;
        private static long L(IReadOnlyDictionary<string, string> op, string k, long padrao) => long.TryParse(O(op, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : padrao;
        private static float F(IReadOnlyDictionary<string, string> op, string k, float padrao) => float.TryParse(O(op, k), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : padrao;
        private static Color Cor(IReadOnlyDictionary<string, string> op, string k, Color padrao) => ColorUtility.TryParseHtmlString(O(op, k), out var c) ? c : padrao;

        /// <summary>The game's stand capacities when the setup does not give them: shares of the total.</summary>
        private static StandSetupInfo Tribuna(IReadOnlyDictionary<string, string> op, string lado, int total, int idade, sbyte teto)
        {
            double parte = lado switch { "top" or "bottom" => 0.3, "left" or "right" => 0.15, _ => 0.025 };
            return new StandSetupInfo { capacity = I(op, lado, (int)(total * parte)), age = idade, hasRoof = (sbyte)I(op, "roof", teto), isUnderRennovation = 0 };
        }

        public static Partida Iniciar(int estadio, IReadOnlyDictionary<string, string> op)
        {
            Inicio.Preparar();
            if (Atual != null) Atual.Encerrar();
            var p = new Partida(op);
            Atual = p;
            int total = I(op, "capacity", 30000), idade = I(op, "age", 20);
            long casa = L(op, "home", 1001), fora = L(op, "away", 1002);
            var setup = new StadiumSetupInfo
            {
                stadiumID = estadio, stadiumCapacity = total, stadiumAge = idade,
                attendance = (int)(total * F(op, "attendance", 0.8f)),
                HomeFansCount = I(op, "homefans", (int)(total * F(op, "attendance", 0.8f) * 0.85f)),
                AwayFansCount = I(op, "awayfans", (int)(total * F(op, "attendance", 0.8f) * 0.15f)),
                HomeFansKitPercentage = 0.5f, AwayFansKitPercentage = 0.5f,
                isEnclosed = (sbyte)I(op, "enclosed", 0), gapToStands = F(op, "gap", 6f),
                hasDigitalAdHoardings = (sbyte)I(op, "digital", 0), usesSeatsOnly = 1,
                primarySeatColor = Cor(op, "seat1", new Color(0.1f, 0.2f, 0.6f)), secondarySeatColor = Cor(op, "seat2", Color.white),
                topStandSetupInfo = Tribuna(op, "top", total, idade, 1), botStandSetupInfo = Tribuna(op, "bottom", total, idade, 1),
                leftStandSetupInfo = Tribuna(op, "left", total, idade, 0), rightStandSetupInfo = Tribuna(op, "right", total, idade, 0),
                topLeftStandSetupInfo = Tribuna(op, "topLeft", total, idade, 0), topRightStandSetupInfo = Tribuna(op, "topRight", total, idade, 0),
                bottomLeftStandSetupInfo = Tribuna(op, "bottomLeft", total, idade, 0), bottomRightStandSetupInfo = Tribuna(op, "bottomRight", total, idade, 0),
            };
            var campo = new PitchSetupInfo { pitchLength = F(op, "length", 105), pitchWidth = F(op, "width", 68), hasUnderSoilHeating = (byte)I(op, "heating", 0) };
            var cores = new StadiumColouringData
            {
                HomeTeamUniqueID = casa, AwayTeamUniqueID = fora,
                HomeTeamContainerUniqueID = L(op, "homeclub", casa * 10), AwayTeamContainerUniqueID = L(op, "awayclub", fora * 10),
                CompetitionID = I(op, "competition", 1),
                StadiumPrimaryColour = Cor(op, "stadium1", new Color(0.8f, 0.1f, 0.1f)), StadiumSecondaryColour = Cor(op, "stadium2", Color.white),
                HomePrimaryColour = Cor(op, "home1", Color.red), HomeSecondaryColour = Cor(op, "home2", Color.white),
                AwayPrimaryColour = Cor(op, "away1", Color.blue), AwaySecondaryColour = Cor(op, "away2", Color.white),
                HomeTeamBackgroundColour = Cor(op, "home1", Color.red), HomeTeamForegroundColour = Cor(op, "home2", Color.white),
                AwayTeamBackgroundColour = Cor(op, "away1", Color.blue), AwayTeamForegroundColour = Cor(op, "away2", Color.white),
            };
            var info = new MatchInfo
            {
                competitionType = Enum.TryParse<CompetitionType>(O(op, "type"), true, out var ct) ? ct : CompetitionType.League,
                stageType = StageType.Group, competitionYear = 2026, userTeamId = I(op, "side", 0),
            };
            var w = SI_Match_IPluginMatchInterface_NativeWrapper.Instancia;
            w.Setup = new MatchStadiumSetup { stadiumSetupInfo = setup, pitchSetupInfo = campo };
            w.Cores = cores; w.Info = info;
            w.Local = new MatchStadiumLocationSetup { latitude = 51.5f, longitude = -0.1f, altitude = 20, timeZone = 0, orientation = 0 };

            LoadingScreenManager.Instance.Carregando = true;
            p.Cena = SceneManager.Carregar("Match", _ => p.MontarCena());
            Etapa?.Invoke(p, "cena");

            // The game reads the plug-in interface: the setup (plug-ins may change it), colours, info.
            var montagem = w.GetStadiumSetup(p.Handle);
            p.Setup = montagem.stadiumSetupInfo;
            p.Campo = montagem.pitchSetupInfo;
            p.Cores = w.GetStadiumColouringData(p.Handle);
            p.Info = w.GetMatchInfo(p.Handle);
            Etapa?.Invoke(p, "setup");

            // The 3D builder initialises the match (the stadium API and the builder's Setup).
            FM.Match.MotorDaPartida.Iniciar(new MatchStadiumSetup { stadiumSetupInfo = p.Setup, pitchSetupInfo = p.Campo }, p.Cores, p.Info);
            Etapa?.Invoke(p, "estadio");

            p.MontarTorcida(op);
            Etapa?.Invoke(p, "torcida");

            var set = new GeneratorConfigSet { name = "CitySet" };
            var cg = p.Construtor.transform.root.GetComponentInChildren<CityGeneratorComponent>()!;
            cg.m_environmentSetup = new FM.Match.EnvironmentSetup { seed = I(op, "seed", estadio), regionId = (sbyte)I(op, "region", 1), cityPopulation = I(op, "population", 400000) };
            cg.m_stadiumSeed = estadio;
            Inicio.Cidades.Build(cg.m_environmentSetup.regionId, cg.m_environmentSetup.cityPopulation, set);
            cg.Gerar(set, Math.Max(p.Construtor.FieldSize.x, p.Construtor.FieldSize.y) / 2 + 60);
            Etapa?.Invoke(p, "cidade");
            LoadingScreenManager.Instance.Carregando = false;
            return p;
        }

        /// <summary>MatchPlaybackController/MatchComponents with the stadium, the city and the TV camera.</summary>
        private void MontarCena()
        {
            var raiz = new GameObject("MatchPlaybackController");
            var comps = new GameObject("MatchComponents"); comps.transform.SetParent(raiz.transform, false);
            var stadium = new GameObject("Stadium"); stadium.transform.SetParent(comps.transform, false);
            var gen = new GameObject("StadiumGenerator"); gen.transform.SetParent(stadium.transform, false);
            Construtor = gen.AddComponent<StadiumBuilder>();
            gen.AddComponent<FM.Graphics.StadiumBuilder.Stadium>();
            Torcida = gen.AddComponent<CrowdController>();
            var cidade = new GameObject("CityGeneratorComponent"); cidade.transform.SetParent(comps.transform, false);
            cidade.AddComponent<CityGeneratorComponent>();
            var luz = new GameObject("PresetLightingSystem"); luz.transform.SetParent(comps.transform, false);
            luz.AddComponent<FM.Graphics.Lighting.PresetLightingSystem>();
            var pp = new GameObject("CrowdPeopleController"); pp.transform.SetParent(comps.transform, false);
            pp.AddComponent<CrowdPeopleController>();
            var cam = new GameObject("MatchCamera") { tag = "MainCamera" };
            cam.transform.SetParent(comps.transform, false);
            cam.transform.position = new Vector3(-70, 18, 0);
            cam.transform.LookAt(Vector3.zero);
            CameraTv = cam.AddComponent<Camera>();
            CameraTv.fieldOfView = 30; CameraTv.farClipPlane = 800;
            cam.AddComponent<UniversalAdditionalCameraData>();
        }

        private void MontarTorcida(IReadOnlyDictionary<string, string> op)
        {
            Torcida.transform.root.GetComponentInChildren<CrowdPeopleController>()!.LoadPeopleAndPropSets();
            var kit = new FM.Graphics.Crowd.CrowdKitSetup { shirtBackgroundColor = Cores.HomePrimaryColour, shirtForegroundColor = Cores.HomeSecondaryColour, shirtOutlineColor = Cores.HomeSecondaryColour };
            var kitFora = new FM.Graphics.Crowd.CrowdKitSetup { shirtBackgroundColor = Cores.AwayPrimaryColour, shirtForegroundColor = Cores.AwaySecondaryColour, shirtOutlineColor = Cores.AwaySecondaryColour };
            float fracao = Setup.stadiumCapacity > 0 ? Math.Clamp(Setup.attendance / (float)Setup.stadiumCapacity, 0f, 1f) : 0f;
            Torcida.m_crowdMatchData = new CrowdMatchData
            {
                _ScaledAttendance_k__BackingField = fracao, _MatchAttendance_k__BackingField = fracao,
                _StadiumAttendance_k__BackingField = Setup.attendance,
                HomeFansCount = Setup.HomeFansCount, AwayFansCount = Setup.AwayFansCount,
                _StadiumCapacity_k__BackingField = Construtor.StadiumCapacity, _StadiumSittingCapacity_k__BackingField = Construtor.StadiumCapacity,
                HomeFansKitPercentage = Setup.HomeFansKitPercentage, AwayFansKitPercentage = Setup.AwayFansKitPercentage,
                HomePrimaryColor = Cores.HomePrimaryColour, HomeSecondaryColor = Cores.HomeSecondaryColour,
                AwayPrimaryColor = Cores.AwayPrimaryColour, AwaySecondaryColor = Cores.AwaySecondaryColour,
                HomeCrowdKits = new Il2CppStructArray<FM.Graphics.Crowd.CrowdKitSetup>(new[] { kit, kit }),
                AwayCrowdKits = new Il2CppStructArray<FM.Graphics.Crowd.CrowdKitSetup>(new[] { kitFora }),
                Camera = CameraTv,
            };
            Torcida.m_crowdRender = Construtor.transform.Find("Crowd")?.GetComponent<CrowdRenderIndirect>();
            var cache = Torcida.LoadConfigCache();
            Torcida.SetTeamAttendanceScale(1f, 1f);
            var lista = new Il2CppSystem.Collections.Generic.List<FM.Graphics.StadiumBuilder.Stadium.StandData>();
            foreach (var d in Construtor.GetComponent<FM.Graphics.StadiumBuilder.Stadium>()!.Todas) lista.Add(d);
            Torcida.BuildCrowd(lista);
            Torcida.BuildBuffers(cache.AllowHighFidelityCrowd);
        }

        /// <summary>The match ends: its scene unloads with everything in it.</summary>
        public void Encerrar()
        {
            Etapa?.Invoke(this, "fim");
            FM.Match.MotorDaPartida.Encerrar();
            SceneManager.Descarregar(Cena);
            if (Atual == this) Atual = null;
        }
    }
}
