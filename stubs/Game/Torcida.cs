/*
 * Stand-in for the game's crowd and graphics quality: the quality manager whose getters decide
 * whether people and seats are drawn, the crowd controller that reads the config cache and the
 * match data (attendance, fans, kits), builds one crowd member per seat locator it fills and
 * keeps the head count per stand, the GPU crowd renderer's LOD thresholds, the colour and people
 * data assets, the lighting preset system and the loading screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FM.Graphics.StadiumBuilder;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace FM.Graphics
{
    public interface IURPQualityManager
    {
        public enum CrowdQuality { Off = 0, Low = 1, Default = 2, High = 3 }
        public enum QualityTier { VeryLow = 0, Low = 1, Medium = 2, High = 3, Ultra = 4 }
        public enum CapabilityRating { Potato = 0, Weak = 1, Average = 2, Strong = 3 }
    }

    /// <summary>The graphics options; the host sets them (e.g. crowd Off).</summary>
    public sealed class URPQualityManager : Il2CppSystem.Object
    {
        public static URPQualityManager Instance { get; } = new();
        public IURPQualityManager.CrowdQuality OpcaoTorcida { get; set; } = IURPQualityManager.CrowdQuality.Default;
        public IURPQualityManager.QualityTier CurrentQualityTier { get; set; } = IURPQualityManager.QualityTier.High;
        public IURPQualityManager.CapabilityRating DeviceCapabilityRating { get; set; } = IURPQualityManager.CapabilityRating.Strong;

        public IURPQualityManager.CrowdQuality Crowd { [MethodImpl(MethodImplOptions.NoInlining)] get => OpcaoTorcida; }
        public bool AllowCrowdPeople { [MethodImpl(MethodImplOptions.NoInlining)] get => OpcaoTorcida != IURPQualityManager.CrowdQuality.Off; }
        public float CrowdAttendanceScalar
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => OpcaoTorcida switch { IURPQualityManager.CrowdQuality.Off => 0f, IURPQualityManager.CrowdQuality.Low => 0.5f, _ => 1f };
        }
        public bool AllowHighFidelityCrowd { [MethodImpl(MethodImplOptions.NoInlining)] get => OpcaoTorcida == IURPQualityManager.CrowdQuality.High; }
    }
}

namespace FM.Graphics.Lighting
{
    public sealed class PresetLightingSystem : MonoBehaviour
    {
        public PresetLightingSystem() { }
        public PresetLightingSystem(IntPtr p) : base(p) { }
        public static PresetLightingSystem? Instance => UnityEngine.Object.FindFirstObjectByType<PresetLightingSystem>();
        public string Preset { get; set; } = "Night";
        public bool IsEnabled { get; set; } = true;
    }
}

namespace FM.Graphics.Crowd
{
    using FM.Graphics;

    public struct CrowdKitSetup
    {
        public Color shirtBackgroundColor;
        public Color shirtForegroundColor;
        public Color shirtOutlineColor;
        public int shirtStyle;
    }

    /// <summary>The match's crowd data; IL2CPP exposes the backing fields as properties.</summary>
    public sealed class CrowdMatchData : Il2CppSystem.Object
    {
        public sealed class CrowdConfigCache : Il2CppSystem.Object
        {
            public bool AllowCrowdPeople { get; set; }
            public bool AllowCrowdSeats { get; set; }
            public float CrowdAttendanceScalar { get; set; }
            public bool AllowHighFidelityCrowd { get; set; }
            public bool AllowCrowdReceiveShadows { get; set; }
        }

        public float _ScaledAttendance_k__BackingField { get; set; }
        public float _MatchAttendance_k__BackingField { get; set; }
        public int _StadiumAttendance_k__BackingField { get; set; }
        public float _HomeAttendanceScale_k__BackingField { get; set; } = 1f;
        public float _AwayAttendanceScale_k__BackingField { get; set; } = 1f;
        public int _HomeFansCount_k__BackingField { get; set; }
        public int _AwayFansCount_k__BackingField { get; set; }
        public int _StadiumCapacity_k__BackingField { get; set; }
        public int _StadiumSittingCapacity_k__BackingField { get; set; }
        public int _StadiumStandingCapacity_k__BackingField { get; set; }
        public int _StadiumDisabledCapacity_k__BackingField { get; set; }
        public int _HomeShirtStyle_k__BackingField { get; set; }
        public int HomeFansCount { get => _HomeFansCount_k__BackingField; set => _HomeFansCount_k__BackingField = value; }
        public int AwayFansCount { get => _AwayFansCount_k__BackingField; set => _AwayFansCount_k__BackingField = value; }
        public float HomeFansKitPercentage { get; set; } = 0.5f;
        public float AwayFansKitPercentage { get; set; } = 0.5f;
        public Color HomePrimaryColor { get; set; }
        public Color HomeSecondaryColor { get; set; }
        public Color AwayPrimaryColor { get; set; }
        public Color AwaySecondaryColor { get; set; }
        public Il2CppStructArray<CrowdKitSetup>? HomeCrowdKits { get; set; }
        public Il2CppStructArray<CrowdKitSetup>? AwayCrowdKits { get; set; }
        public Camera? Camera { get; set; }
    }

    public sealed class CrowdColorData : ScriptableObject
    {
        public CrowdColorData() { }
        public CrowdColorData(IntPtr p) : base(p) { }
        public float m_supporterColorPercentage { get; set; } = 0.6f;
        public float m_supporterHomeKitColorPercentage { get; set; } = 0.4f;
        public float m_supporterAwayKitColorPercentage { get; set; } = 0.4f;
        public bool m_enableSupporterColorVariation { get; set; } = true;
    }

    public sealed class CrowdPerson : Il2CppSystem.Object
    {
        public bool m_supportsKits { get; set; }
        public string m_name { get; set; } = "";
    }

    public sealed class CrowdPeopleSet : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<CrowdPerson>? m_people { get; set; }
    }

    public sealed class CrowdPeopleData : ScriptableObject
    {
        public CrowdPeopleData() { }
        public CrowdPeopleData(IntPtr p) : base(p) { }
        public Il2CppReferenceArray<CrowdPeopleSet>? m_peopleSets { get; set; }
    }

    public sealed class CrowdPeopleController : MonoBehaviour
    {
        public CrowdPeopleController() { }
        public CrowdPeopleController(IntPtr p) : base(p) { }
        public int Modelos { get; private set; }
        public int ComReplica { get; private set; }

        /// <summary>Loads the people models: the kit-capable ones can wear the team shirts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadPeopleAndPropSets()
        {
            var dados = Resources.FindObjectsOfTypeAll<CrowdPeopleData>();
            Modelos = dados.Sum(d => d.m_peopleSets?.Sum(s => s.m_people?.Length ?? 0) ?? 0);
            ComReplica = dados.Sum(d => d.m_peopleSets?.Sum(s => s.m_people?.Count(p => p.m_supportsKits) ?? 0) ?? 0);
        }
    }

    /// <summary>The GPU crowd: LOD thresholds and what it draws (people per stand).</summary>
    public sealed class CrowdRenderIndirect : MonoBehaviour
    {
        public CrowdRenderIndirect() { }
        public CrowdRenderIndirect(IntPtr p) : base(p) { }
        public Vector4 m_lodThresholds { get; set; } = new(150, 300, 600, 0.01f);
        public int Pessoas { get; internal set; }
        public bool AltaFidelidade { get; internal set; }
        public bool Sombras { get; internal set; }
        public int Atualizacoes { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { Atualizacoes++; UpdateRenderBuffers(false); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateRenderBuffers(bool hasCameraMoved) { }
    }

    /// <summary>The seats part of the crowd: how many seat instances it placed.</summary>
    public sealed class CrowdSeatsController : Il2CppSystem.Object
    {
        public int TotalSeatInstances { get; internal set; }
        public bool IsBuilding { get; internal set; }
    }

    /// <summary>Builds the crowd on the seat locators from the config cache and the match data.</summary>
    public sealed class CrowdController : MonoBehaviour
    {
        public CrowdController() { }
        public CrowdController(IntPtr p) : base(p) { }
        public CrowdMatchData? m_crowdMatchData { get; set; }
        public Il2CppSystem.Object? m_crowdRender { get; set; }
        public bool m_isBuilding { get; set; }
        public CrowdSeatsController m_crowdSeatsController { get; } = new();
        public CrowdMatchData.CrowdConfigCache? Cache { get; private set; }
        public List<Stadium.StandData> Tribunas { get; } = new();
        public int Pessoas { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CrowdMatchData.CrowdConfigCache LoadConfigCache()
        {
            var q = URPQualityManager.Instance;
            return Cache = new CrowdMatchData.CrowdConfigCache
            {
                AllowCrowdPeople = q.AllowCrowdPeople,
                AllowCrowdSeats = q.Crowd != IURPQualityManager.CrowdQuality.Off,
                CrowdAttendanceScalar = q.CrowdAttendanceScalar,
                AllowHighFidelityCrowd = q.AllowHighFidelityCrowd,
                AllowCrowdReceiveShadows = q.Crowd != IURPQualityManager.CrowdQuality.Low,
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTeamAttendanceScale(float casa, float fora)
        {
            if (m_crowdMatchData == null) return;
            m_crowdMatchData._HomeAttendanceScale_k__BackingField = casa;
            m_crowdMatchData._AwayAttendanceScale_k__BackingField = fora;
        }

        /// <summary>
        /// Fills each stand's locators with people: attendance (a fraction) × the quality's
        /// attendance scalar × the locators, at most the stand's capacity.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildCrowd(Il2CppSystem.Collections.Generic.List<Stadium.StandData> stands)
        {
            m_isBuilding = true;
            var cache = Cache ?? LoadConfigCache();
            var d = m_crowdMatchData!;
            float fracao = Math.Clamp(d._MatchAttendance_k__BackingField, 0f, 1f) * cache.CrowdAttendanceScalar;
            Tribunas.Clear();
            Pessoas = 0;
            m_crowdSeatsController.IsBuilding = true;
            foreach (var s in stands)
            {
                Tribunas.Add(s);
                var seats = s.Root != null ? s.Root.GetComponentsInChildren<StadiumSeats>(true).Where(x => x.gameObject.activeInHierarchy).ToArray() : Array.Empty<StadiumSeats>();
                int locais = seats.Sum(x => x.Locais);
                s.Pessoas = cache.AllowCrowdPeople ? Math.Min(s.m_capacity, (int)(locais * fracao)) : 0;
                Pessoas += s.Pessoas;
            }
            if (m_crowdRender is CrowdRenderIndirect r)
            {
                r.Pessoas = Pessoas;
                r.AltaFidelidade = cache.AllowHighFidelityCrowd;
                r.Sombras = cache.AllowCrowdReceiveShadows;
            }
            m_crowdSeatsController.TotalSeatInstances = Tribunas.Sum(s => s.Pessoas);
            m_crowdSeatsController.IsBuilding = false;
            m_isBuilding = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildBuffers(bool altaFidelidade)
        {
            if (m_crowdRender is CrowdRenderIndirect r) r.AltaFidelidade &= altaFidelidade;
        }
    }
}

namespace SI.Core
{
    /// <summary>A handle on a resource list the game loads (the stand catalogue).</summary>
    public sealed class ResourceHandle<T> : Il2CppSystem.Object
    {
        public ResourceHandle(T? resultado, bool completo) { Result = resultado; IsCompleted = completo; }
        public T? Result { get; }
        public bool IsCompleted { get; }
        public bool IsValid => Result != null;
    }

    /// <summary>The loading screen: owners keep it up while they work.</summary>
    public sealed class LoadingScreenManager : MonoBehaviour
    {
        public LoadingScreenManager() { }
        public LoadingScreenManager(IntPtr p) : base(p) { }
        private static LoadingScreenManager? _instancia;
        private readonly HashSet<Il2CppSystem.Object> _donos = new();
        public static bool Exists() => _instancia != null;
        public static LoadingScreenManager Instance
        {
            get
            {
                if (_instancia == null)
                {
                    var go = new GameObject("LoadingScreenManager");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _instancia = go.AddComponent<LoadingScreenManager>();
                }
                return _instancia;
            }
        }
        /// <summary>Whether the loading screen shows (a match is loading or an owner extends it).</summary>
        public bool Visivel => Carregando || _donos.Count > 0;
        public bool Carregando { get; set; }
        public IReadOnlyCollection<Il2CppSystem.Object> Donos => _donos;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExtendLoading(Il2CppSystem.Object dono, bool estender)
        {
            if (estender) _donos.Add(dono); else _donos.Remove(dono);
        }
    }
}
