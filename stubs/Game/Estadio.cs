/*
 * Stand-in for the game's match interface and stadium builder. The SI.Match structs carry the
 * setup of the match the host starts; the native wrapper answers the plug-in interface calls from
 * it; StadiumBuilder.Setup builds a plain stadium from StadiumSetupInfo: eight stands whose size
 * follows their capacity, with seat locators, roofs and concrete, the pitch, advertising boards,
 * dugouts with chairs and bench people, corner flags, goals, match lights and the crowd holder,
 * named as the game names them. Methods the plug-ins patch are NoInlining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FM.Graphics.StadiumBuilder;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace SI.Match
{
    /// <summary>
    /// Holds the match setup in plain structs and builds a simple stadium scene from it. The
    /// wrapper's getters return whatever was last stored in its four fields, whatever handle is
    /// passed. StadiumBuilder.Setup first copies each of the eight StandSetupInfo values into its
    /// stand attributes, clamping negative capacities to zero. It then sums them, keeping the given
    /// stadium total when that is larger, and only after that calls Construtor.Montar, which reads
    /// PitchSize, GapToStands and those attributes. Montar deletes the builder's existing children
    /// and lays out the pitch, the stands, the crowd holder, the surrounds, the boards, the corner
    /// flags and the lights. Each stand gets the catalogue piece that scores best, and Pecas
    /// registers its seven pieces with Addressables under both their name and a hex key hashed from
    /// that name.
    /// </summary>
    public enum CompetitionType { Unknown = 0, League = 1, Cup = 2, ContinentalClub = 3, SeleccaoInternacional = 4, Friendly = 5, UEFAChampionsLeague = 6, UEFAEuropaLeague = 7, UEFAConferenceLeague = 8, MatchDay = 9, LCD = 10, International = 11, Play_off = 12, ByeLCD = 13, ByeCup = 14 }
    public enum StageType { None = 0, Group = 1, Knockout = 2, Final = 3 }
    public enum EntityKind { None = 0, Team = 1, Player = 2, Official = 3 }

    public struct StandSetupInfo
    {
        public int capacity;
        public int age;
        public sbyte hasRoof;
        public sbyte isUnderRennovation;
    }

    public struct StadiumSetupInfo
    {
        public int stadiumID;
        public int stadiumCapacity;
        public int stadiumAge;
        public int attendance;
        public int HomeFansCount;
        public int AwayFansCount;
        public float HomeFansKitPercentage;
        public float AwayFansKitPercentage;
        public sbyte isEnclosed;
        public float gapToStands;
        public sbyte hasDigitalAdHoardings;
        public sbyte usesSeatsOnly;
        public Color primarySeatColor;
        public Color secondarySeatColor;
        public StandSetupInfo topStandSetupInfo;
        public StandSetupInfo botStandSetupInfo;
        public StandSetupInfo leftStandSetupInfo;
        public StandSetupInfo rightStandSetupInfo;
        public StandSetupInfo topLeftStandSetupInfo;
        public StandSetupInfo topRightStandSetupInfo;
        public StandSetupInfo bottomLeftStandSetupInfo;
        public StandSetupInfo bottomRightStandSetupInfo;
    }

    public struct PitchSetupInfo
    {
        public float pitchLength;
        public float pitchWidth;
        public byte hasUnderSoilHeating;
        public int pitchType;
        public int pitchPattern;
    }

    public struct MatchStadiumSetup
    {
        public StadiumSetupInfo stadiumSetupInfo;
        public PitchSetupInfo pitchSetupInfo;
    }

    public struct StadiumColouringData
    {
        public long HomeTeamUniqueID;
        public long AwayTeamUniqueID;
        public long HomeTeamContainerUniqueID;
        public long AwayTeamContainerUniqueID;
        public int CompetitionID;
        public Color StadiumPrimaryColour;
        public Color StadiumSecondaryColour;
        public Color HomePrimaryColour;
        public Color HomeSecondaryColour;
        public Color AwayPrimaryColour;
        public Color AwaySecondaryColour;
        public Color HomeTeamBackgroundColour;
        public Color HomeTeamForegroundColour;
        public Color AwayTeamBackgroundColour;
        public Color AwayTeamForegroundColour;
    }

    public struct MatchInfo
    {
        public CompetitionType competitionType;
        public int subCompetitionType;
        public StageType stageType;
        public int trophyType;
        public int competitionYear;
        public int viewableMatchType;
        public int matchGender;
        /// <summary>The user's side: 0 home, 1 away, anything else neither.</summary>
        public int userTeamId;
        public int homePreviousLegGoals;
        public int awayPreviousLegGoals;
    }

    public struct MatchHandle
    {
        public long Value;
        public MatchHandle(long v) { Value = v; }
        public override string ToString() => Value.ToString();
    }

    public struct MatchStadiumLocationSetup
    {
        public float latitude;
        public float longitude;
        public float altitude;
        public float timeZone;
        public float orientation;
    }
}

namespace FM.GamePlugin.Bindings.MarshallingWrappers
{
    using SI.Match;

    /// <summary>
    /// The plug-in interface of the match: each getter returns the current match's data, which
    /// the host's match command fills (Jogo.Partida).
    /// </summary>
    public sealed class SI_Match_IPluginMatchInterface_NativeWrapper : Il2CppSystem.Object
    {
        public static SI_Match_IPluginMatchInterface_NativeWrapper Instancia { get; } = new();
        internal MatchStadiumSetup Setup;
        internal StadiumColouringData Cores;
        internal MatchInfo Info;
        internal MatchStadiumLocationSetup Local;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MatchStadiumSetup GetStadiumSetup(MatchHandle handle) => Setup;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public StadiumColouringData GetStadiumColouringData(MatchHandle handle) => Cores;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MatchInfo GetMatchInfo(MatchHandle handle) => Info;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MatchStadiumLocationSetup GetStadiumLocationSetup(MatchHandle handle) => Local;
    }
}

namespace FM.CityGen.StadiumData
{
    /// <summary>A stand piece in the scene: its base, tunnel and tunnel props.</summary>
    public sealed class StadiumStand : MonoBehaviour
    {
        public StadiumStand() { }
        public StadiumStand(IntPtr p) : base(p) { }
        public GameObject? m_standBase { get; set; }
        public GameObject? m_standTunnel { get; set; }
        public GameObject? m_tunnelProps { get; set; }
    }
}

namespace FM.Graphics.StadiumBuilder
{
    using SI.Match;
    using FM.CityGen.StadiumData;

    public enum StandType { Main = 0, End = 1, Corner = 2 }

    /// <summary>A stand piece the builder can choose (served by Addressables under its name).</summary>
    public sealed class StandScriptableObject : ScriptableObject
    {
        public StandScriptableObject() { }
        public StandScriptableObject(IntPtr p) : base(p) { }
        public StandType m_standType { get; set; }
        public int m_minCapacity { get; set; }
        public int m_maxCapacity { get; set; }
        public float m_depthPerThousand { get; set; } = 1.6f;
        public bool m_hasTunnel { get; set; }
    }

    /// <summary>Seat locators of one stand (float4 = local x, y, z, yaw in radians).</summary>
    public sealed class StadiumSeats : MonoBehaviour
    {
        public const string PrimarySeatingLocatorName = "PrimarySeating";
        public const string SecondarySeatingLocatorName = "SecondarySeating";
        public const string StandingSeatingLocatorName = "StandingSeating";
        public const string DisabledSeatingLocatorName = "DisabledSeating";
        public const float PointComparisonTolerance = 0.01f;
        public const float LineNormalRotationTolerance = 5f;

        /// <summary>An IL2CPP struct with array fields: the interop wraps it as a class (a boxed value).</summary>
        public sealed class SeatLocators : Il2CppSystem.Object
        {
            public Il2CppStructArray<float4>? unvarying;
            public Il2CppStructArray<float4>? leftEndCapOff;
            public Il2CppStructArray<float4>? rightEndCapOff;
            public Il2CppStructArray<float4>? bothEndCapsOff;
            public Il2CppStructArray<float4>? bothEndCapsOn;
            internal int Total => (unvarying?.Length ?? 0) + (leftEndCapOff?.Length ?? 0) + (rightEndCapOff?.Length ?? 0) + (bothEndCapsOff?.Length ?? 0) + (bothEndCapsOn?.Length ?? 0);
        }

        public StadiumSeats() { }
        public StadiumSeats(IntPtr p) : base(p) { }
        public SeatLocators m_primary { get; set; } = new();
        public SeatLocators m_secondary { get; set; } = new();
        public SeatLocators m_standing { get; set; } = new();
        public SeatLocators m_disabled { get; set; } = new();
        public SeatLocators Primary => m_primary;
        public SeatLocators Secondary => m_secondary;
        public SeatLocators Standing => m_standing;
        public SeatLocators Disabled => m_disabled;
        /// <summary>Every locator of the four kinds (what the crowd is built on).</summary>
        public int Locais => m_primary.Total + m_secondary.Total + m_standing.Total + m_disabled.Total;
    }

    public sealed class DynamicPitch : MonoBehaviour
    {
        public DynamicPitch() { }
        public DynamicPitch(IntPtr p) : base(p) { }
        public Material? PitchMaterial { get; set; }
    }

    /// <summary>The built stadium: its stands, their data, the pitch and the surrounds.</summary>
    public sealed class Stadium : MonoBehaviour
    {
        public sealed class StandData : Il2CppSystem.Object
        {
            public GameObject? Root { get; set; }
            public Transform? StandInstance { get; set; }
            public StandScriptableObject? Stand { get; set; }
            public int m_capacity { get; set; }
            public bool m_hasTunnel { get; set; }
            public bool HasRoof { get; set; }
            /// <summary>People the crowd controller put on this stand.</summary>
            public int Pessoas { get; set; }
        }

        public Stadium() { }
        public Stadium(IntPtr p) : base(p) { }
        public int StadiumID { get; set; }
        public int PitchType { get; set; }
        public int PitchPattern { get; set; }
        public Transform? TopStand { get; set; }
        public Transform? BottomStand { get; set; }
        public Transform? LeftStand { get; set; }
        public Transform? RightStand { get; set; }
        public Transform? TopLeftStand { get; set; }
        public Transform? TopRightStand { get; set; }
        public Transform? BottomLeftStand { get; set; }
        public Transform? BottomRightStand { get; set; }
        public StandData? TopStandData { get; set; }
        public StandData? BottomStandData { get; set; }
        public StandData? LeftStandData { get; set; }
        public StandData? RightStandData { get; set; }
        public StandData? TopLeftStandData { get; set; }
        public StandData? TopRightStandData { get; set; }
        public StandData? BottomLeftStandData { get; set; }
        public StandData? BottomRightStandData { get; set; }
        public GameObject? Corner { get; set; }
        public GameObject? CornerX { get; set; }
        public GameObject? CornerZ { get; set; }
        public GameObject? CornerXZ { get; set; }
        public GameObject? PitchRoot { get; set; }
        public GameObject? m_surroundsRoot { get; set; }
        public IEnumerable<StandData> Todas => new[] { TopStandData, BottomStandData, LeftStandData, RightStandData, TopLeftStandData, TopRightStandData, BottomLeftStandData, BottomRightStandData }.Where(d => d != null)!;
    }

    /// <summary>Builds the stadium from the setup info (Setup), stand by stand.</summary>
    public sealed class StadiumBuilder : MonoBehaviour
    {
        public sealed class StandAttributes : Il2CppSystem.Object
        {
            public int Capacity { get; set; }
            public int Age { get; set; }
            public bool HasRoof { get; set; }
            public bool UnderRenovation { get; set; }
            public StandType Type { get; set; }
            public StandScriptableObject? _StandOverride_k__BackingField { get; set; }
            public StandScriptableObject? StandOverride { get => _StandOverride_k__BackingField; set => _StandOverride_k__BackingField = value; }
        }

        public StadiumBuilder() { }
        public StadiumBuilder(IntPtr p) : base(p) { }

        public int StadiumID { get; private set; }
        public int StadiumCapacity { get; private set; }
        /// <summary>x = width (touchline to touchline), y = length (goal to goal).</summary>
        public Vector2 PitchSize { get; private set; } = new(68, 105);
        public Vector2 FieldSize { get; private set; } = new(78, 115);
        public float GapToStands { get; private set; } = 6f;
        public StandAttributes m_topStand { get; } = new() { Type = StandType.Main };
        public StandAttributes m_bottomStand { get; } = new() { Type = StandType.Main };
        public StandAttributes m_leftStand { get; } = new() { Type = StandType.End };
        public StandAttributes m_rightStand { get; } = new() { Type = StandType.End };
        public StandAttributes m_topLeftStand { get; } = new() { Type = StandType.Corner };
        public StandAttributes m_topRightStand { get; } = new() { Type = StandType.Corner };
        public StandAttributes m_bottomLeftStand { get; } = new() { Type = StandType.Corner };
        public StandAttributes m_bottomRightStand { get; } = new() { Type = StandType.Corner };
        public StandAttributes TopStandAttributes => m_topStand;
        public StandAttributes BottomStandAttributes => m_bottomStand;
        public StandAttributes LeftStandAttributes => m_leftStand;
        public StandAttributes RightStandAttributes => m_rightStand;
        public StandAttributes TopLeftStandAttributes => m_topLeftStand;
        public StandAttributes TopRightStandAttributes => m_topRightStand;
        public StandAttributes BottomLeftStandAttributes => m_bottomLeftStand;
        public StandAttributes BottomRightStandAttributes => m_bottomRightStand;

        internal IEnumerable<(string lado, StandAttributes a)> Lados() => new[]
        {
            ("top", m_topStand), ("bottom", m_bottomStand), ("left", m_leftStand), ("right", m_rightStand),
            ("topLeft", m_topLeftStand), ("topRight", m_topRightStand), ("bottomLeft", m_bottomLeftStand), ("bottomRight", m_bottomRightStand),
        };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetupTierFromData(StandAttributes a, StandSetupInfo s)
        {
            a.Capacity = Math.Max(0, s.capacity);
            a.Age = s.age;
            a.HasRoof = s.hasRoof != 0;
            a.UnderRenovation = s.isUnderRennovation != 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateTotalCapacity() => StadiumCapacity = Lados().Sum(l => l.a.Capacity);

        /// <summary>The best piece for a stand: its override, else the catalogue piece whose range holds the capacity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public StandScriptableObject? GetBestStand(StandAttributes stand, StandScriptableObject? current)
        {
            if (stand.StandOverride != null) return stand.StandOverride;
            StandScriptableObject? melhor = current;
            float nota = current != null ? EvaluateStandForSide(current, stand.Type, stand, 0f, 0f, false, 0) : float.MinValue;
            foreach (var so in Pecas.Catalogo)
            {
                var n = EvaluateStandForSide(so, stand.Type, stand, 0f, 0f, false, 0);
                if (n > nota) { nota = n; melhor = so; }
            }
            return melhor;
        }

        /// <summary>Scores a piece for a side (higher is better; a wrong type scores lowest; the stand's override beats all).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float EvaluateStandForSide(StandScriptableObject sso, StandType standType, StandAttributes standData, float sideLength, float depth, bool isCorner, int seed)
        {
            if (standData.StandOverride != null) return sso == standData.StandOverride ? 1000f : -1000f;
            if (sso.m_standType != standType) return -1000f;
            if (standData.Capacity < sso.m_minCapacity) return -(sso.m_minCapacity - standData.Capacity) / 1000f;
            if (standData.Capacity > sso.m_maxCapacity) return -(standData.Capacity - sso.m_maxCapacity) / 1000f;
            return 1f - (sso.m_maxCapacity - sso.m_minCapacity) / 100000f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(StadiumSetupInfo info)
        {
            StadiumID = info.stadiumID;
            GapToStands = info.gapToStands > 0 ? info.gapToStands : 6f;
            var campo = Jogo.Partida.Atual?.Campo ?? new PitchSetupInfo { pitchLength = 105, pitchWidth = 68 };
            PitchSize = new Vector2(campo.pitchWidth, campo.pitchLength);
            FieldSize = PitchSize + new Vector2(10, 10);
            SetupTierFromData(m_topStand, info.topStandSetupInfo);
            SetupTierFromData(m_bottomStand, info.botStandSetupInfo);
            SetupTierFromData(m_leftStand, info.leftStandSetupInfo);
            SetupTierFromData(m_rightStand, info.rightStandSetupInfo);
            SetupTierFromData(m_topLeftStand, info.topLeftStandSetupInfo);
            SetupTierFromData(m_topRightStand, info.topRightStandSetupInfo);
            SetupTierFromData(m_bottomLeftStand, info.bottomLeftStandSetupInfo);
            SetupTierFromData(m_bottomRightStand, info.bottomRightStandSetupInfo);
            // The game keeps the total it was given unless the stands add up to more.
            UpdateTotalCapacity();
            if (info.stadiumCapacity > StadiumCapacity) StadiumCapacity = info.stadiumCapacity;
            Construtor.Montar(this, info, campo);
        }
    }

    /// <summary>The stand pieces the game knows (the catalogue the Addressables serve).</summary>
    public static class Pecas
    {
        public static readonly List<StandScriptableObject> Catalogo = new();
        static Pecas()
        {
            void P(string n, StandType t, int min, int max, bool tunel)
            {
                var so = new StandScriptableObject { name = n, m_standType = t, m_minCapacity = min, m_maxCapacity = max, m_hasTunnel = tunel };
                Catalogo.Add(so);
                UnityEngine.AddressableAssets.Addressables.Registrar(n, so);
                UnityEngine.AddressableAssets.Addressables.Registrar(Guid(n), so);
            }
            P("Stand_Main_Small", StandType.Main, 0, 6000, true);
            P("Stand_Main_Medium", StandType.Main, 6000, 15000, true);
            P("Stand_Main_Large", StandType.Main, 15000, 40000, true);
            P("Stand_End_Small", StandType.End, 0, 5000, false);
            P("Stand_End_Large", StandType.End, 5000, 30000, false);
            P("Stand_Corner_Open", StandType.Corner, 0, 1500, false);
            P("Stand_Corner_Closed", StandType.Corner, 1500, 10000, false);
        }
        /// <summary>The addressables GUID of a piece: 32 hex digits from its name.</summary>
        public static string Guid(string nome) =>
            Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(nome))).ToLowerInvariant();
    }

    /// <summary>Lays out the stadium's objects around the pitch (x across, z along, top stand at -x).</summary>
    internal static class Construtor
    {
        internal static readonly Dictionary<string, Color> Cores = new();

        internal static Material Mat(string nome, string shader, Color? baseCor = null)
        {
            var m = new Material(Shader.Find(shader)!) { name = nome };
            if (baseCor is Color c) m.SetColor("_BaseColor", c);
            return m;
        }

        internal static GameObject Caixa(string nome, Transform pai, Vector3 centroLocal, Vector3 tamanho, params Material[] mats)
        {
            var go = new GameObject(nome);
            go.transform.SetParent(pai, false);
            go.transform.localPosition = centroLocal;
            var malha = Mesh.Primitiva(PrimitiveType.Cube);
            malha.name = nome;
            malha.vertices = malha.vertices.Select(v => Vector3.Scale(v, tamanho)).ToArray();
            go.AddComponent<MeshFilter>().sharedMesh = malha;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = mats;
            foreach (var m in mats) m.MarcarOriginal();
            return go;
        }

        private static GameObject Vazio(string nome, Transform? pai)
        {
            var go = new GameObject(nome);
            if (pai != null) go.transform.SetParent(pai, false);
            return go;
        }

        internal static void Montar(StadiumBuilder b, StadiumSetupInfo info, PitchSetupInfo campo)
        {
            var raiz = b.transform;
            foreach (Transform f in raiz) Motor.DestruirAgora(f.gameObject);
            var st = b.GetComponent<Stadium>() ?? b.gameObject.AddComponent<Stadium>();
            st.StadiumID = info.stadiumID;
            st.PitchType = campo.pitchType;
            st.PitchPattern = campo.pitchPattern;
            float meiaL = b.PitchSize.x / 2, meioC = b.PitchSize.y / 2, gap = b.GapToStands;

            // Pitch
            var pitch = Vazio("Pitch", raiz);
            var dp = pitch.AddComponent<DynamicPitch>();
            var matCampo = Mat("T_SDM_GEN_Pitch_Natural_Ryegrass", "FM/Pitch/DynamicPitch", new Color(0.2f, 0.45f, 0.18f));
            dp.PitchMaterial = matCampo;
            // Ryegrass on the base layer, Kentucky grass on the blend layer (shown where the pitch wears).
            foreach (var (props, f) in new[] { (new[] { "_BaseColorized", "_BaseColor_Map", "_BaseMap", "_Normal", "_HAOM" }, "Natural_Ryegrass"), (new[] { "_BlendColorized", "_BaseColorBlend", "_NormalBlend", "_HAOMBlend" }, "Natural_Kentucky") })
                foreach (var p in props) matCampo.SetTexture(p, Jogo.Inicio.Gramados[$"{f}_{(p.Contains("Normal") ? "N" : p.Contains("HAOM") ? "HAOS" : "COL")}"]);
            var quad = Caixa("Quad", pitch.transform, Vector3.zero, new Vector3(b.PitchSize.x + 8, 0.02f, b.PitchSize.y + 8), matCampo);
            st.PitchRoot = pitch;
            Caixa("Goal_Home", pitch.transform, new Vector3(0, 1.2f, -meioC - 1), new Vector3(7.3f, 2.44f, 2), Mat("Goal", "Universal Render Pipeline/Lit", Color.white));
            Caixa("Goal_Away", pitch.transform, new Vector3(0, 1.2f, meioC + 1), new Vector3(7.3f, 2.44f, 2), Mat("Goal", "Universal Render Pipeline/Lit", Color.white));

            // Stands
            var main = Vazio("Main Stands", raiz);
            Caixa("Ground[Holder]", main.transform, new Vector3(0, -0.05f, 0), new Vector3(b.PitchSize.x + 2 * gap + 120, 0.1f, b.PitchSize.y + 2 * gap + 120), Mat("Concrete[c]_Ground", "Universal Render Pipeline/Lit", new Color(0.5f, 0.5f, 0.5f)));
            var assento1 = info.primarySeatColor.a > 0 ? info.primarySeatColor : new Color(0.1f, 0.2f, 0.6f);
            var assento2 = info.secondarySeatColor.a > 0 ? info.secondarySeatColor : Color.white;
            foreach (var (lado, a) in b.Lados())
            {
                var dado = Tribuna(b, st, main.transform, lado, a, meiaL, meioC, gap, assento1, assento2);
                switch (lado)
                {
                    case "top": st.TopStand = dado.StandInstance; st.TopStandData = dado; break;
                    case "bottom": st.BottomStand = dado.StandInstance; st.BottomStandData = dado; break;
                    case "left": st.LeftStand = dado.StandInstance; st.LeftStandData = dado; break;
                    case "right": st.RightStand = dado.StandInstance; st.RightStandData = dado; break;
                    case "topLeft": st.TopLeftStand = dado.StandInstance; st.TopLeftStandData = dado; break;
                    case "topRight": st.TopRightStand = dado.StandInstance; st.TopRightStandData = dado; break;
                    case "bottomLeft": st.BottomLeftStand = dado.StandInstance; st.BottomLeftStandData = dado; break;
                    case "bottomRight": st.BottomRightStand = dado.StandInstance; st.BottomRightStandData = dado; break;
                }
            }

            // Crowd holder (the crowd controller draws into it)
            var crowd = Vazio("Crowd", raiz);
            crowd.AddComponent<FM.Graphics.Crowd.CrowdRenderIndirect>();

            // Surrounds: dugouts on the bottom touchline (+x), side walks.
            var sur = Vazio("PitchSurrounds[Holder]", raiz);
            st.m_surroundsRoot = sur;
            // The substitutes are the match's people, not the dugout's: the game seats them every frame.
            var reservas = Vazio("Substitutes", raiz).AddComponent<Jogo.Reservas>();
            foreach (var (nome, z) in new[] { ("Dugout_Home(Clone)", -8f), ("Dugout_Away(Clone)", 8f) })
            {
                var d = Vazio(nome, sur.transform);
                d.transform.localPosition = new Vector3(meiaL + 3.5f, 0, z);
                Caixa("DugoutBase", d.transform, new Vector3(0, 0.15f, 0), new Vector3(2.5f, 0.3f, 7), Mat("Dugout_Body", "Universal Render Pipeline/Lit", new Color(0.3f, 0.3f, 0.3f)));
                Caixa("DugoutRoof", d.transform, new Vector3(0.3f, 2.3f, 0), new Vector3(2.5f, 0.1f, 7), Mat("Dugout_Shelter", "Universal Render Pipeline/Lit", new Color(0.8f, 0.8f, 0.85f)));
                var chairMat = Mat("DugoutChair_Mat", "FM/Stadium/DugoutChair");
                chairMat.SetColor("_ColorA", new Color(0.1f, 0.1f, 0.4f)); chairMat.SetColor("_ColorB", Color.white); chairMat.SetColor("_ColorC", Color.gray);
                for (int i = 0; i < 6; i++)
                {
                    // Chairs get per-renderer instances of the chair material, as the stands' seats do.
                    _ = Caixa($"DugoutChair_{i}", d.transform, new Vector3(0.2f, 0.55f, -2.5f + i), new Vector3(0.5f, 0.8f, 0.5f), chairMat).GetComponent<MeshRenderer>()!.materials;
                    var lugar = d.transform.localPosition + new Vector3(0.2f, 0.9f, -2.5f + i);
                    var gente = Caixa($"Player_Sub_{i}(Clone)", reservas.transform, lugar, new Vector3(0.45f, 1.2f, 0.3f), Mat("Player_Kit", "Universal Render Pipeline/Lit", Color.red));
                    reservas.Lugares.Add((gente.transform, lugar));
                }
            }
            Caixa("SideWalk_Top", sur.transform, new Vector3(-meiaL - gap / 2, 0.02f, 0), new Vector3(gap - 1, 0.04f, b.PitchSize.y + 2 * gap), Mat("SideWalk_Concrete", "Universal Render Pipeline/Lit", new Color(0.6f, 0.6f, 0.6f)));
            Caixa("Ground_Track", sur.transform, new Vector3(0, 0.01f, 0), new Vector3(b.PitchSize.x + 2 * gap - 1, 0.02f, b.PitchSize.y + 2 * gap - 1), Mat("Ground_Grass", "Universal Render Pipeline/Lit", new Color(0.25f, 0.4f, 0.2f)));
            Caixa("Bench_Kiosk", sur.transform, new Vector3(-meiaL - gap + 0.5f, 1, meioC + gap - 1), new Vector3(2, 2, 2), Mat("Kiosk", "Universal Render Pipeline/Lit", Color.yellow));

            // Advertising boards, the centre board and the stand hoardings (Placas.cs).
            Placas.Montar(raiz, st, meiaL, meioC);

            // Corner flags
            var cantos = Vazio("Corners[Holder]", raiz);
            int k = 0;
            foreach (var (x, z) in new[] { (-1, -1), (-1, 1), (1, -1), (1, 1) })
            {
                var f = Caixa($"CornerFlag_{k}", cantos.transform, new Vector3(x * meiaL, 0.75f, z * meioC), new Vector3(0.05f, 1.5f, 0.05f), Mat("CornerFlag", "Universal Render Pipeline/Lit", Color.yellow));
                switch (k++) { case 0: st.Corner = f; break; case 1: st.CornerZ = f; break; case 2: st.CornerX = f; break; default: st.CornerXZ = f; break; }
            }

            // Match lights: four floodlights; the sun belongs to the preset lighting, not to the rig.
            var luzes = Vazio("MatchLights", raiz);
            foreach (var (x, z) in new[] { (-1, -1), (-1, 1), (1, -1), (1, 1) })
            {
                var l = Vazio("Floodlight", luzes.transform);
                l.transform.localPosition = new Vector3(x * (meiaL + 30), 40, z * (meioC + 30));
                l.transform.LookAt(b.transform.position);
                var luz = l.AddComponent<Light>();
                luz.type = LightType.Spot; luz.intensity = 8; luz.range = 200; luz.spotAngle = 60;
            }
            var sol = Vazio("Sun", Vazio("PresetLighting", raiz).transform);
            sol.transform.rotation = Quaternion.Euler(50, -30, 0);
            var ls = sol.AddComponent<Light>();
            ls.type = LightType.Directional; ls.intensity = 1.2f;
            RenderSettings.sun = ls;
        }

        /// <summary>
        /// One stand: its root "<Side>Stands[Holder]" under Main Stands, a piece instance with a
        /// sloped seating box (seat material), concrete base, roof when it has one, the tunnel
        /// for main stands, and StadiumSeats with one locator per seat.
        /// </summary>
        private static Stadium.StandData Tribuna(StadiumBuilder b, Stadium st, Transform main, string lado, StadiumBuilder.StandAttributes a,
            float meiaL, float meioC, float gap, Color assento1, Color assento2)
        {
            var nomeRaiz = char.ToUpperInvariant(lado[0]) + lado[1..] + "Stands[Holder]";
            var raiz = Vazio(nomeRaiz, main);
            bool canto = lado.Length > 6; // topLeft, bottomRight …
            bool lateral = lado is "top" or "bottom";
            float sx = lado.StartsWith("top") ? -1 : lado.StartsWith("bottom") ? 1 : 0;
            float sz = lado.EndsWith("Left") || lado == "left" ? -1 : lado.EndsWith("Right") || lado == "right" ? 1 : 0;
            // Depth grows with capacity (about 1.6 m per thousand seats per 100 m of stand), at least 6 m.
            float comprimento = canto ? 14f : lateral ? b.PitchSize.y + 2 * gap : b.PitchSize.x + 2 * gap;
            float profundidade = a.Capacity <= 0 ? 0 : Math.Clamp(6f + a.Capacity / 1000f * 1.6f * 100f / comprimento, 6f, 45f);
            float altura = profundidade * 0.55f;
            // Stand centre: behind the touchline (x) or goal line (z), past the gap.
            var centro = new Vector3(
                sx * (meiaL + gap + profundidade / 2 + (canto ? 4 : 0)),
                0,
                sz * (meioC + gap + profundidade / 2 + (canto ? 4 : 0)));
            raiz.transform.localPosition = centro;
            // Each stand faces the pitch: local -z points to the pitch centre.
            raiz.transform.localRotation = Quaternion.LookRotation(new Vector3(sx, 0, sz));
            var dado = new Stadium.StandData { Root = raiz, m_capacity = a.Capacity, HasRoof = a.HasRoof };
            var peca = b.GetBestStand(a, null);
            dado.Stand = peca;
            dado.m_hasTunnel = peca?.m_hasTunnel == true && a.Capacity > 0;
            var inst = Vazio(peca != null ? peca.name : "Stand", raiz.transform);
            dado.StandInstance = inst.transform;
            if (a.Capacity <= 0) { inst.SetActive(false); return dado; }
            var ss = inst.AddComponent<FM.CityGen.StadiumData.StadiumStand>();

            var seatMat = Mat("Seats_Mat", "FM/Stadium/Seats");
            seatMat.SetColor("_ColorA", assento1); seatMat.SetColor("_ColorB", assento2);
            seatMat.SetColor("_PrimerColor", new Color(0.55f, 0.55f, 0.55f)); seatMat.SetFloat("_PrimerStrength", 0.5f);
            var concrete = Mat("Concrete[c]_Stand", "Universal Render Pipeline/Lit", new Color(0.62f, 0.6f, 0.57f));
            float larg = canto ? 14f : comprimento;
            var degraus = Caixa("Chairs_Seating", inst.transform, new Vector3(0, altura / 2, 0), new Vector3(larg, altura, profundidade), seatMat, concrete);
            // Each stand gets its own instances of its materials (its seat and primer colours), named "(Instance)".
            _ = degraus.GetComponent<MeshRenderer>()!.materials;
            // Slope: the back (local +z, away from the pitch) is high.
            var malha = degraus.GetComponent<MeshFilter>()!.sharedMesh!;
            malha.vertices = malha.vertices.Select(v => new Vector3(v.x, v.y < 0 ? v.y : v.y * (0.15f + 0.85f * (v.z / profundidade + 0.5f)), v.z)).ToArray();
            var baseGo = Caixa("Concrete[c]_Base", inst.transform, new Vector3(0, -0.25f, 0), new Vector3(larg + 1, 0.5f, profundidade + 1), concrete);
            ss.m_standBase = baseGo;
            Caixa("SideWalk_Stairs", inst.transform, new Vector3(larg / 2 + 0.6f, altura / 2, 0), new Vector3(1.2f, altura, profundidade), concrete);
            if (a.HasRoof)
            {
                var teto = Vazio("Roof", inst.transform);
                Caixa("Roof_Panel", teto.transform, new Vector3(0, altura + 6, profundidade * 0.1f), new Vector3(larg, 0.4f, profundidade * 1.1f), Mat("Roof_Metal", "Universal Render Pipeline/Lit", new Color(0.75f, 0.75f, 0.78f)));
            }
            if (dado.m_hasTunnel)
            {
                ss.m_standTunnel = Caixa("StadiumTunnel", inst.transform, new Vector3(0, 1.25f, -profundidade / 2 + 1.5f), new Vector3(4, 2.5f, 3), concrete);
                ss.m_tunnelProps = Caixa("Tunnel_Props", inst.transform, new Vector3(0, 0.5f, -profundidade / 2 - 1), new Vector3(5, 1, 1), Mat("Tunnel_Props_Mat", "Universal Render Pipeline/Lit", Color.gray));
            }

            // Seats: one locator per seat on the slope, rows every 0.8 m, 0.5 m apart.
            var seatsGo = Vazio("Seats", inst.transform);
            var seats = seatsGo.AddComponent<StadiumSeats>();
            int fileiras = Math.Max(1, (int)(profundidade / 0.8f));
            int porFileira = Math.Max(1, (int)Math.Ceiling(a.Capacity / (double)fileiras));
            var locs = new float4[a.Capacity];
            for (int i = 0; i < a.Capacity; i++)
            {
                int f = i / porFileira, c = i % porFileira;
                float z = -profundidade / 2 + (f + 0.5f) * profundidade / fileiras;
                float x = -larg / 2 + (c + 0.5f) * larg / porFileira;
                float y = altura * (0.15f + 0.85f * (z / profundidade + 0.5f));
                locs[i] = new float4(x, y, z, MathF.PI);
            }
            seats.m_primary = new StadiumSeats.SeatLocators { unvarying = new Il2CppStructArray<float4>(locs) };
            seats.m_secondary = new StadiumSeats.SeatLocators { unvarying = new Il2CppStructArray<float4>(0) };
            seats.m_standing = new StadiumSeats.SeatLocators { unvarying = new Il2CppStructArray<float4>(0) };
            seats.m_disabled = new StadiumSeats.SeatLocators { unvarying = new Il2CppStructArray<float4>(0) };
            return dado;
        }
    }
}
