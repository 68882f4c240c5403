/*
 * Stand-in for the game's city generator around the stadium: the region table and config sets
 * (CityConfigBuilder.Build), the district, vegetation and placement configs, and the generator
 * component that lays out buildings and trees as city objects, calls GenerationCompleted and then
 * gives each building's renderer the colour its city object ended with.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Lista = Il2CppSystem.Collections.Generic.List<SI.CityGen.CityObject>;

namespace SI.CityGen
{
    /// <summary>A placeable city piece (building or tree) and its footprint.</summary>
    public sealed class CityAsset : Il2CppSystem.Object
    {
        public string AssetName { get; set; } = "";
        public Rect Bounds { get; set; }
    }

    public sealed class CityObject : Il2CppSystem.Object
    {
        public CityAsset? Asset { get; set; }
        public Vector3 Position { get; set; }
        public Color Colour { get; set; }
        public GameObject? Instancia { get; set; }
    }
}

namespace FM.Match
{
    public struct EnvironmentSetup
    {
        public int seed;
        public sbyte regionId;
        public int cityPopulation;
    }
}

namespace FM.Graphics.EnvironmentBuilder
{
    using SI.CityGen;

    public class GeneratorConfigAsset : ScriptableObject { }

    public sealed class GeneratorConfigSet : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<ScriptableObject> m_configs { get; set; } = new();
    }

    public sealed class BuildingOption : Il2CppSystem.Object
    {
        public CityAsset? m_asset { get; set; }
        public float m_weight { get; set; } = 1f;
    }

    public sealed class DistrictConfig : ScriptableObject
    {
        public Color m_colour { get; set; }
        public float m_maxCityObjectSize { get; set; } = 40f;
        public Il2CppSystem.Collections.Generic.List<BuildingOption> m_buildings { get; set; } = new();
        public Il2CppReferenceArray<Material>? m_surfaceSurfaceMaterials { get; set; }
    }

    public sealed class GenerateDistrictsConfig : GeneratorConfigAsset
    {
        public Il2CppReferenceArray<DistrictConfig>? m_table { get; set; }
        public int m_columns { get; set; }
        public int m_rows { get; set; }
        public float m_granularity { get; set; } = 1f;
    }

    public sealed class VegetationAssetsConfig : GeneratorConfigAsset
    {
        public Il2CppSystem.Collections.Generic.List<CityAsset> m_assets { get; set; } = new();
    }

    public sealed class VegetationConfig : GeneratorConfigAsset
    {
        public float m_samplerMinRadius { get; set; } = 4f;
        public float m_samplerMaxRadius { get; set; } = 12f;
    }

    public sealed class VistaAssetsConfig : GeneratorConfigAsset
    {
        public Il2CppSystem.Collections.Generic.List<CityAsset> Assets { get; set; } = new();
    }

    public sealed class StadiumPlacementConfig : GeneratorConfigAsset
    {
        public float m_safeZoneMeters { get; set; } = 60f;
        public float m_minHighwayDistance { get; set; } = 150f;
    }

    public sealed class RegionConfigSetGroup : ScriptableObject
    {
        public GeneratorConfigSet? m_ruralConfigSet { get; set; }
        public GeneratorConfigSet? m_suburbanConfigSet { get; set; }
        public GeneratorConfigSet? m_urbanConfigSet { get; set; }
        public int m_suburbanPopulationTier { get; set; } = 50000;
        public int m_urbanPopulationTier { get; set; } = 500000;
    }

    public sealed class RegionEntry : Il2CppSystem.Object
    {
        public sbyte m_regionID { get; set; }
        public string m_name { get; set; } = "";
        public RegionConfigSetGroup? m_regionConfigSetGroup { get; set; }
    }

    /// <summary>Chooses the config set for a region and population.</summary>
    public sealed class CityConfigBuilder : Il2CppSystem.Object
    {
        public float RadiusFactor { get; set; } = 1f;
        public Il2CppReferenceArray<RegionEntry>? m_entries { get; set; }
        public GeneratorConfigSet? m_fallback { get; set; }

        /// <summary>Copies the region's set (rural, suburban or urban by population) into configSet.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Build(sbyte regionID, int population, GeneratorConfigSet configSet)
        {
            var grupo = m_entries?.FirstOrDefault(e => e.m_regionID == regionID)?.m_regionConfigSetGroup;
            var origem = grupo == null ? m_fallback
                : population >= grupo.m_urbanPopulationTier ? grupo.m_urbanConfigSet
                : population >= grupo.m_suburbanPopulationTier ? grupo.m_suburbanConfigSet
                : grupo.m_ruralConfigSet;
            configSet.m_configs.Clear();
            if (origem != null) foreach (var c in origem.m_configs) configSet.m_configs.Add(c);
            RadiusFactor = 1f + MathF.Log10(Math.Max(10, population)) / 10f;
        }
    }

    public sealed class GeneratorContext : Il2CppSystem.Object
    {
        public long Seed { get; set; }
        public float Radius { get; set; }
        public Lista Objects { get; set; } = new();
        public Lista Vegetation { get; set; } = new();
        public Il2CppSystem.Collections.Generic.List<Vector3> Lots { get; set; } = new();
        public Il2CppSystem.Collections.Generic.List<Vector3> Segments { get; set; } = new();
    }

    /// <summary>Lays out the city around the stadium as children of its own object.</summary>
    public sealed class CityGeneratorComponent : MonoBehaviour
    {
        public CityGeneratorComponent() { }
        public CityGeneratorComponent(IntPtr p) : base(p) { }
        public FM.Match.EnvironmentSetup m_environmentSetup { get; set; }
        public int m_stadiumSeed { get; set; }
        public Bounds m_worldBounds { get; set; }

        /// <summary>Builds a ring of districts: buildings from the district configs, trees between them.</summary>
        public void Gerar(GeneratorConfigSet set, float raioEstadio)
        {
            var r = new System.Random(m_environmentSetup.seed);
            var ctx = new GeneratorContext { Seed = m_environmentSetup.seed, Radius = raioEstadio + 250f };
            var distritos = set.m_configs.OfType<GenerateDistrictsConfig>().SelectMany(d => d.m_table ?? new Il2CppReferenceArray<DistrictConfig>(0)).ToArray();
            var arvores = set.m_configs.OfType<VegetationAssetsConfig>().SelectMany(v => v.m_assets).ToArray();
            int n = Math.Clamp(m_environmentSetup.cityPopulation / 20000, 8, 60);
            for (int i = 0; i < n && distritos.Length > 0; i++)
            {
                var d = distritos[i % distritos.Length];
                var op = d.m_buildings.Count > 0 ? d.m_buildings[r.Next(d.m_buildings.Count)] : null;
                float ang = (float)(r.NextDouble() * Math.PI * 2), dist = raioEstadio + 40f + (float)r.NextDouble() * 200f;
                var pos = new Vector3(MathF.Cos(ang) * dist, 0, MathF.Sin(ang) * dist);
                ctx.Lots.Add(pos);
                ctx.Objects.Add(new CityObject { Asset = op?.m_asset, Position = pos, Colour = d.m_colour });
            }
            for (int i = 0; i < n && arvores.Length > 0; i++)
            {
                float ang = (float)(r.NextDouble() * Math.PI * 2), dist = raioEstadio + 20f + (float)r.NextDouble() * 220f;
                ctx.Vegetation.Add(new CityObject { Asset = arvores[i % arvores.Length], Position = new Vector3(MathF.Cos(ang) * dist, 0, MathF.Sin(ang) * dist), Colour = new Color(0.2f, 0.5f, 0.2f) });
            }
            ctx.Segments.Add(new Vector3(-ctx.Radius, 0, 0)); ctx.Segments.Add(new Vector3(ctx.Radius, 0, 0));
            var mb = new Bounds(transform.position, Vector3.zero);
            foreach (var o in ctx.Objects.Concat(ctx.Vegetation))
            {
                var tam = o.Asset != null ? new Vector3(o.Asset.Bounds.width, Math.Max(4f, o.Asset.Bounds.height), o.Asset.Bounds.height) : new Vector3(10, 10, 10);
                var go = FM.Graphics.StadiumBuilder.Construtor.Caixa(o.Asset?.AssetName ?? "CityObject", transform, o.Position + new Vector3(0, tam.y / 2, 0), tam,
                    FM.Graphics.StadiumBuilder.Construtor.Mat(o.Asset?.AssetName ?? "CityObject", "FM/City/Building"));
                o.Instancia = go;
                mb.Encapsulate(go.GetComponent<Renderer>()!.bounds);
            }
            m_worldBounds = mb;
            GenerationCompleted(true, ctx);
        }

        /// <summary>The objects are done: each building's renderer takes its object's colour.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerationCompleted(bool success, GeneratorContext context)
        {
            if (!success || context == null) return;
            foreach (var o in context.Objects.Concat(context.Vegetation))
            {
                var r = o.Instancia != null ? o.Instancia.GetComponent<Renderer>() : null;
                if (r == null) continue;
                var bloco = new MaterialPropertyBlock();
                bloco.SetColor("_BaseColor", o.Colour);
                r.SetPropertyBlock(bloco);
            }
        }
    }
}
