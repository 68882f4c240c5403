/*
 * Hooks the match view's city generator with Harmony. It logs how the surroundings of a stadium
 * are built and, when the switch is on, recolours the generated buildings. Instalar patches
 * CityConfigBuilder.Build with a postfix for the diagnostic, and
 * CityGeneratorComponent.GenerationCompleted with a prefix that serves both switches. Because the
 * prefix paints before the original runs, the city summary it then logs already shows the palette
 * colours. Separately, a caller polls Vigiar with the current stadium id; after a 20 s wait Varrer
 * dumps the city's renderers and materials to a file once per stadium, with _varridoPara and
 * _varrerEm carrying that state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using FM.Graphics.EnvironmentBuilder;
using FM.Match;
using HarmonyLib;
using SI.CityGen;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VallaNia;

// Diagnóstico e abrasileiramento do ENTORNO de um estádio do vanilla.

internal static class EntornoDiag
{
    internal static bool Ligado;            // config [Entorno] diagnostico

    internal static bool Abrasileirar;      // config [Entorno] abrasileirar

    /// <summary>
    /// Scene path handed to GameObject.Find in Varrer, which only finds the object if it is active.
    /// </summary>
    const string CaminhoCidade = "MatchPlaybackController/MatchComponents/CityGeneratorComponent";
    /// <summary>
    /// Id of the stadium already dumped by Varrer; 0 means none, so an id of 0 is always treated as
    /// already dumped.
    /// </summary>
    static int _varridoPara;

    /// <summary>
    /// Invariant culture so every number in the log and the dump uses '.' as the decimal separator
    /// whatever the machine's locale.
    /// </summary>
    static readonly CultureInfo Cultura = CultureInfo.InvariantCulture;

    /// <summary>
    /// Splits a 0xRRGGBB integer into opaque channels; shifts bind tighter than &amp;, so 0x336699
    /// gives r=0x33/255=0.2, g=0x66/255=0.4, b=0x99/255=0.6, a=1.
    /// </summary>
    static Color Hex(int rgb) =>
        new((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f, 1f);

    public static void Instalar(Harmony h)
    {
        // With both switches off, no patch is applied at all.
        if (!Ligado && !Abrasileirar)
        {
            return;
        }

        if (Ligado)
        {
            // The Build postfix only logs, so it is installed only for the diagnostic.
            Ganchar(h, typeof(CityConfigBuilder), "Build", nameof(DepoisConfig), postfix: true);
        }

        // GenerationCompleted is patched whenever either switch is on, because AntesConcluir does
        // both the painting and the generated-city summary.
        Ganchar(h, typeof(CityGeneratorComponent), "GenerationCompleted", nameof(AntesConcluir), postfix: false);

        Plugin.L.LogInfo(
            $"entorno-diag: diagnóstico={Ligado} abrasileirar={Abrasileirar} ([Entorno] na config)");
    }

    // Paleta do abrasileiramento.
    static readonly Color[] Paleta =
    {
        Hex(0xF2EFE6), Hex(0xEADBB5), Hex(0xE9C46A), Hex(0x9EC5E0), Hex(0xE8B4B8),
        Hex(0xA8C99A), Hex(0xE3A07A), Hex(0xC9C6BF),
    };

    /// <summary>
    /// Gives each generated object a palette colour picked from its index and the generation seed,
    /// so the same seed always yields the same colours. Null entries are skipped but still advance
    /// the index.
    /// </summary>
    static void Pintar(Il2CppSystem.Collections.Generic.List<CityObject> lista, long seed)
    {
        if (lista == null)
        {
            return;
        }

        int n = 0;
        string antes = null;
        for (var i = 0; i < lista.Count; i++)
        {
            var o = lista[i];
            if (o == null)
            {
                continue;
            }

            // Remembers the colour of the first non-null object before painting, only for the log
            // line.
            antes ??= Cor(o.Colour);
            // The product is computed in long and cut to its low 32 bits before the XOR. With seed
            // 5: i=0 gives x=5, index 5%8=5; i=1 gives 2654435761^5, whose low bits 001^101=100
            // give index 4.
            uint x = (uint)(i * 2654435761L) ^ (uint)seed;
            o.Colour = Paleta[x % (uint)Paleta.Length];

            lista[i] = o;
            n++;
        }

        // The "after" colour comes from index 0, so if that entry is null it prints "-" even when
        // later objects were painted.
        string depois = lista.Count > 0 && lista[0] != null ? Cor(lista[0].Colour) : "-";
        Plugin.L.LogInfo($"entorno: abrasileirar pintou {n} prédio(s) (1º antes {antes ?? "-"}, depois {depois})");
    }

    /// <summary>
    /// Applies one Harmony patch, taking our method by name from EntornoDiag, as a postfix or
    /// prefix. A missing target only logs a warning, and any exception is caught, so one failed
    /// hook never stops Instalar from trying the other.
    /// </summary>
    static void Ganchar(Harmony h, Type tipo, string metodo, string nosso, bool postfix)
    {
        try
        {
            var original = AccessTools.Method(tipo, metodo);
            if (original == null)
            {
                Plugin.L.LogWarning($"entorno-diag: {tipo.Name}.{metodo} não existe nesta versão");
                return;
            }

            // Harmony fills patch parameters by name, so the patch methods' __instance and
            // argument names must match the original method's parameters.
            var m = new HarmonyMethod(typeof(EntornoDiag), nosso);
            if (postfix)
            {
                h.Patch(original, postfix: m);
            }
            else
            {
                h.Patch(original, prefix: m);
            }

            Plugin.L.LogInfo($"entorno-diag: gancho em {tipo.Name}.{metodo}");
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning($"entorno-diag: gancho {tipo.Name}.{metodo}: {e.Message}");
        }
    }

    // Depois de CityConfigBuilder.Build: a tabela de regiões e as configs do gerador.
    public static void DepoisConfig(CityConfigBuilder __instance, sbyte regionID, int population,
        GeneratorConfigSet configSet)
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append($"entorno-diag: CityConfigBuilder.Build região={regionID} população={population} raio×{__instance.RadiusFactor.ToString("0.##", Cultura)}");

            var entradas = __instance.m_entries;
            if (entradas != null)
            {
                sb.Append($"; {entradas.Length} região(ões) na tabela:");
                // One line per table entry, with the group's rural, suburban and urban config sets
                // and the two population tiers; entries without a group show only id and name.
                foreach (var e in entradas)
                {
                    if (e == null)
                    {
                        continue;
                    }

                    sb.Append($"\n   id={e.m_regionID} '{e.m_name}'");
                    var grupo = e.m_regionConfigSetGroup;
                    if (grupo != null)
                    {
                        sb.Append($" grupo='{grupo.name}' rural='{Nome(grupo.m_ruralConfigSet)}' suburbano='{Nome(grupo.m_suburbanConfigSet)}' " +
                                  $"urbano='{Nome(grupo.m_urbanConfigSet)}' corte-suburbano={grupo.m_suburbanPopulationTier} " +
                                  $"corte-urbano={grupo.m_urbanPopulationTier}");
                    }
                }
            }

            sb.Append($"\n   reserva (fallback)='{Nome(__instance.m_fallback)}'");

            Configs(sb, configSet);

            Plugin.L.LogInfo(sb.ToString());
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"entorno-diag: Build: {e.Message}");
        }
    }

    /// <summary>
    /// Null-safe name for log text; Unity's overloaded == also treats destroyed objects as null, so
    /// those print "-" as well.
    /// </summary>
    static string Nome(Object o) => o == null ? "-" : o.name;

    // As configs que o gerador usa. Os DistrictConfigs não estão na lista: o GenerateDistrictsConfig é QUEM os carrega.
    static void Configs(StringBuilder sb, GeneratorConfigSet set)
    {
        var lista = set?.m_configs;
        if (lista == null)
        {
            return;
        }

        sb.Append($"\n   configs: {lista.Count}");
        // The set is shared across every districts config in this call: a district whose name was
        // already printed is skipped entirely the second time.
        var vistos = new HashSet<string>(); // distritos repetem em varias regioes
        for (var i = 0; i < lista.Count; i++)
        {
            var c = lista[i];
            if (c == null)
            {
                continue;
            }

            var etiqueta = c.TryCast<GeneratorConfigAsset>();
            // The runtime Il2Cpp type name is printed rather than the static type, so the real
            // subclass shows up; "?" when it cannot be read.
            var tipo = c.TryCast<Il2CppSystem.Object>()?.GetIl2CppType()?.Name ?? "?";
            sb.Append($"\n   - {tipo} '{(etiqueta != null ? etiqueta.name : "")}'");

            // A grade de distritos
            var dc = c.TryCast<GenerateDistrictsConfig>();
            if (dc != null && dc.m_table != null)
            {
                // Grid size and granularity go on the config's own line; every district in the
                // table then follows on indented lines.
                sb.Append($" grade {dc.m_columns}x{dc.m_rows} granularidade={dc.m_granularity.ToString("0.##", Cultura)}");
                foreach (var distrito in dc.m_table)
                {
                    if (distrito == null || !vistos.Add(distrito.name))
                    {
                        continue;
                    }

                    Distrito(sb, distrito);
                }
            }

            // Árvores.
            var arvores = c.TryCast<VegetationAssetsConfig>();
            if (arvores?.m_assets != null)
            {
                // Lists asset names of non-null vegetation assets, comma-separated.
                sb.Append(" árvores: " + string.Join(", ", arvores.m_assets.Where(a => a != null).Select(a => a.AssetName)));
            }

            // As camadas de horizonte.
            var vista = c.TryCast<VistaAssetsConfig>();
            if (vista?.Assets != null)
            {
                sb.Append($" camadas de horizonte: {vista.Assets.Count}");
            }

            // Onde o estádio pode ficar: zona livre e distância da rodovia.
            var lugar = c.TryCast<StadiumPlacementConfig>();
            if (lugar != null)
            {
                sb.Append($" zona livre={lugar.m_safeZoneMeters.ToString("0.#", Cultura)} m, rodovia≥{lugar.m_minHighwayDistance.ToString("0.#", Cultura)} m");
            }

            var arborizar = c.TryCast<VegetationConfig>();
            if (arborizar != null)
            {
                // Sampler radius range written as "min..max".
                sb.Append($" raio {arborizar.m_samplerMinRadius.ToString("0.#", Cultura)}..{arborizar.m_samplerMaxRadius.ToString("0.#", Cultura)}");
            }
        }
    }

    // Um distrito e tudo o que ele pode pôr.
    static void Distrito(StringBuilder sb, DistrictConfig dc)
    {
        sb.Append($"\n       distrito '{dc.name}' cor={Cor(dc.m_colour)} peça-máx={dc.m_maxCityObjectSize.ToString("0.#", Cultura)} m");

        // Os prédios que ele dispõe — o nome do asset e o tamanho dele a partir da caixa.
        if (dc.m_buildings != null)
        {
            for (var i = 0; i < dc.m_buildings.Count; i++)
            {
                var opcao = dc.m_buildings[i];
                // Options with no asset are skipped, so the list can be shorter than
                // m_buildings.Count.
                if (opcao?.m_asset == null)
                {
                    continue;
                }

                sb.Append($"\n         prédio '{opcao.m_asset.AssetName}' peso={opcao.m_weight.ToString("0.##", Cultura)} " +
                          $"caixa={opcao.m_asset.Bounds.width.ToString("0.#", Cultura)}x{opcao.m_asset.Bounds.height.ToString("0.#", Cultura)}");
            }
        }

        // O chão do distrito.
        if (dc.m_surfaceSurfaceMaterials != null)
        {
            // Null materials are dropped; a material without a shader prints "name ()".
            sb.Append("\n         chão: " +
                      string.Join(", ", dc.m_surfaceSurfaceMaterials.Where(m => m != null)
                          .Select(m => m.name + " (" + m.shader?.name + ")")));
        }
    }

    /// <summary>
    /// Colour as "#RRGGBBAA", e.g. opaque red gives "#FF0000FF".
    /// </summary>
    static string Cor(Color c) => "#" + ColorUtility.ToHtmlStringRGBA(c);

    // Antes de GenerationCompleted: pinta os prédios e, no diagnóstico, resume a cidade gerada.
    public static void AntesConcluir(CityGeneratorComponent __instance, bool success, GeneratorContext context)
    {
        try
        {
            // Painting needs a successful generation and a context; a failed run is left
            // untouched.
            if (Abrasileirar && success && context != null)
            {
                Pintar(context.Objects, context.Seed);
            }
        }
        catch (System.Exception ex)
        {
            Plugin.L.LogWarning($"entorno: abrasileirar: {ex.Message}");
        }

        if (!Ligado)
        {
            return;
        }
        try
        {
            var sb = new StringBuilder();
            var setup = __instance.m_environmentSetup;
            // Reads setup fields before context, so the setup's seed and region are logged even
            // when context is null.
            sb.Append($"entorno-diag: cidade gerada ok={success} seed-setup={setup.seed} região={setup.regionId} " +
                      $"população={setup.cityPopulation} " +
                      $"seed-estádio={__instance.m_stadiumSeed} limites={__instance.m_worldBounds}");

            if (context != null)
            {
                sb.Append($" seed={context.Seed} raio={context.Radius.ToString("0", Cultura)} " +
                          $"lotes={context.Lots?.Count ?? 0} " +
                          $"segmentos={context.Segments?.Count ?? 0} " +
                          $"prédios={context.Objects?.Count ?? 0} " +
                          $"árvores={context.Vegetation?.Count ?? 0}");
                // Per-asset breakdowns follow the totals, buildings first, then vegetation.
                Contar(sb, "prédio", context.Objects);
                Contar(sb, "árvore", context.Vegetation);
            }

            Plugin.L.LogInfo(sb.ToString());
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"entorno-diag: GenerationCompleted: {e.Message}");
        }
    }

    /// <summary>
    /// Groups objects by asset name ("?" with no asset) and logs, per group, the count, the
    /// smallest distance of a position from the origin, and up to six distinct colours.
    /// </summary>
    static void Contar(StringBuilder sb, string rotulo, Il2CppSystem.Collections.Generic.List<CityObject> lista)
    {
        if (lista == null)
        {
            return;
        }

        // Por tipo de peça: quantas, o quão perto do centro chega e as cores (até 6).
        var grupos = new Dictionary<string, (int qtd, float maisPerto, HashSet<string> cores)>();
        for (var i = 0; i < lista.Count; i++)
        {
            var o = lista[i];
            if (o == null)
            {
                continue;
            }

            var chave = o.Asset != null ? o.Asset.AssetName : "?";
            var dist = o.Position.magnitude;
            if (!grupos.TryGetValue(chave, out var g))
            {
                g = (0, float.MaxValue, new HashSet<string>());
            }
            // The tuple is a value, so the edited copy must be stored back in the dictionary below
            // or the counts are lost.
            g.qtd++;
            g.maisPerto = Math.Min(g.maisPerto, dist);
            // Once six distinct colours are held, further colours are ignored, so a group prints
            // at most six.
            if (g.cores.Count < 6)
            {
                g.cores.Add(Cor(o.Colour));
            }

            grupos[chave] = g;
        }

        // Groups are printed from most to least numerous.
        foreach (var g in grupos.OrderByDescending(k => k.Value.qtd))
        {
            sb.Append($"\n   {rotulo} '{g.Key}' x{g.Value.qtd} mais perto do centro={g.Value.maisPerto.ToString("0", Cultura)} m cores: {string.Join(" ", g.Value.cores)}");
        }
    }

    // Quando varrer (tempo sem escala); -1 = sem espera marcada.
    static float _varrerEm = -1f;

    /// <summary>
    /// Meant to be called repeatedly with the current stadium id. The first call arms a 20 s
    /// deadline in unscaled time, which ignores pauses and speed changes; once it passes, the
    /// stadium is marked as dumped and Varrer runs once. Later calls with the same id return at
    /// once until Esquecer.
    /// </summary>
    public static void Vigiar(int stadiumId)
    {
        if (!Ligado || stadiumId == _varridoPara)
        {
            return;
        }

        // Espera 20 s antes de varrer a cena.
        if (_varrerEm < 0f)
        {
            _varrerEm = UnityEngine.Time.unscaledTime + 20f;
            return;
        }

        if (UnityEngine.Time.unscaledTime < _varrerEm)
        {
            return;
        }

        // Marking the stadium before dumping means a failing dump is not retried on every later
        // call.
        _varridoPara = stadiumId;
        _varrerEm = -1f;

        Diag.Seguro("entorno-diag varredura", () => Varrer(stadiumId));
    }

    /// <summary>
    /// Clears the dumped stadium and any pending deadline, so the next Vigiar call starts a new 20
    /// s wait, even for the same stadium.
    /// </summary>
    public static void Esquecer()
    {
        _varridoPara = 0;
        _varrerEm = -1f;
    }

    /// <summary>
    /// Dumps the city object to dumps/entorno_{id}.txt under the plugin folder, overwriting any
    /// earlier file. It lists a two-level hierarchy, renderer counts by piece, and each distinct
    /// material with its properties and, for the example renderer, its property block.
    /// </summary>
    static void Varrer(int stadiumId)
    {
        var cidade = GameObject.Find(CaminhoCidade);
        if (cidade == null)
        {
            Plugin.L.LogInfo($"entorno-diag: {CaminhoCidade} não está na cena");
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"# entorno do estádio {stadiumId} ({System.DateTime.Now:yyyy-MM-dd HH:mm:ss})");

        // A hierarquia em dois níveis, com os componentes de cada nó.
        sb.AppendLine("## hierarquia (2 níveis) e componentes");
        Hierarquia(sb, cidade.transform, 0, 2);

        // Passing true includes inactive children, so hidden pieces are counted too.
        var renderers = cidade.GetComponentsInChildren<UnityEngine.Renderer>(true);
        var pecas = new Dictionary<string, int>();          // raiz do prefab | malha
        var materiais = new Dictionary<int, (UnityEngine.Material m, UnityEngine.Renderer onde, int usos)>();
        var blocos = 0;
        var bloco = new MaterialPropertyBlock();

        foreach (var r in renderers)
        {
            if (r == null)
            {
                continue;
            }

            var mf = r.GetComponent<MeshFilter>();
            var malha = mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "(sem MeshFilter)";
            // The key joins the first three path levels below the city with the mesh name, so
            // identical pieces under one branch add up to a single count.
            var chave = Prefab(r.transform, cidade.transform) + " | " + malha;
            pecas[chave] = pecas.TryGetValue(chave, out var n) ? n + 1 : 1;

            if (r.HasPropertyBlock())
            {
                blocos++;
            }

            foreach (var m in r.sharedMaterials)
            {
                if (m == null)
                {
                    continue;
                }

                var id = m.GetInstanceID();
                // Materials are keyed by instance id; the first renderer seen is kept as the
                // example, and a material used twice on one renderer counts twice.
                materiais[id] = materiais.TryGetValue(id, out var v)
                    ? (v.m, v.onde, v.usos + 1)
                    : (m, r, 1);
            }
        }

        sb.AppendLine($"## {renderers.Length} renderer(s), {blocos} com MaterialPropertyBlock");

        sb.AppendLine("## peças (prefab raiz | malha) x quantidade");
        foreach (var kv in pecas.OrderByDescending(k => k.Value))
        {
            sb.AppendLine($"{kv.Value,6}  {kv.Key}");
        }

        sb.AppendLine($"## {materiais.Count} material(is) distinto(s)");
        // Materials are listed from most to least used.
        foreach (var (m, onde, usos) in materiais.Values.OrderByDescending(v => v.usos))
        {
            sb.AppendLine($"- '{m.name}' shader='{m.shader?.name}' usos={usos} exemplo='{Caminho(onde.transform, cidade.transform)}'");
            Propriedades(sb, m);

            // As mudanças por renderer ficam no MaterialPropertyBlock, não no material.
            if (onde.HasPropertyBlock())
            {
                // One block instance is reused for every material that needs it.
                onde.GetPropertyBlock(bloco);
                sb.AppendLine("    MaterialPropertyBlock do exemplo:");
                Bloco(sb, m, bloco);
            }
        }

        var pasta = Path.Combine(Plugin.Pasta, "dumps");
        // Creating an existing folder does nothing, so this is safe on every dump.
        Directory.CreateDirectory(pasta);
        var arquivo = Path.Combine(pasta, $"entorno_{stadiumId}.txt");
        File.WriteAllText(arquivo, sb.ToString());

        Plugin.L.LogInfo($"entorno-diag: {renderers.Length} renderer(s), {pecas.Count} peça(s) distintas, " +
                         $"{materiais.Count} material(is), {blocos} com MaterialPropertyBlock; detalhes em {arquivo}");
    }

    // Hierarquia até o nível máximo, no máximo 40 filhos por nó.
    static void Hierarquia(StringBuilder sb, UnityEngine.Transform t, int nivel, int max)
    {
        var componentes = t.GetComponents<Component>();
        var nomes = string.Join(", ", componentes.Where(c => c != null).Select(c => c.GetIl2CppType().Name));
        sb.AppendLine($"{new string(' ', nivel * 2)}{t.name} [{nomes}] filhos={t.childCount} ativo={t.gameObject.activeInHierarchy}");
        if (nivel >= max)
        {
            return;
        }

        for (var i = 0; i < t.childCount && i < 40; i++)
        {
            Hierarquia(sb, t.GetChild(i), nivel + 1, max);
        }

        if (t.childCount > 40)
        {
            sb.AppendLine($"{new string(' ', (nivel + 1) * 2)}... +{t.childCount - 40}");
        }
    }

    // Os três primeiros níveis abaixo da raiz.
    static string Prefab(UnityEngine.Transform t, UnityEngine.Transform raiz)
    {
        var partes = new List<string>();
        for (var p = t; p != null && p != raiz; p = p.parent)
        {
            partes.Add(p.name);
        }
        partes.Reverse();
        return string.Join("/", partes.Take(3));
    }

    /// <summary>
    /// Same upward walk as Prefab but returns the whole path below raiz, used as the example
    /// location in the dump.
    /// </summary>
    static string Caminho(UnityEngine.Transform t, UnityEngine.Transform raiz)
    {
        var p = new List<string>();
        for (var x = t; x != null && x != raiz; x = x.parent)
        {
            p.Add(x.name);
        }
        p.Reverse();
        return string.Join("/", p);
    }

    static void Propriedades(StringBuilder sb, UnityEngine.Material m)
    {
        var shader = m.shader;
        if (shader == null)
        {
            return;
        }

        // Every shader property is read from the material by type; property types not in the
        // switch are printed with an empty value.
        for (var i = 0; i < shader.GetPropertyCount(); i++)
        {
            var nome = shader.GetPropertyName(i);
            var tipo = shader.GetPropertyType(i);
            var valor = tipo switch
            {
                UnityEngine.Rendering.ShaderPropertyType.Color => Cor(m.GetColor(nome)),
                UnityEngine.Rendering.ShaderPropertyType.Vector => m.GetVector(nome).ToString(),
                UnityEngine.Rendering.ShaderPropertyType.Float => m.GetFloat(nome).ToString("0.###", Cultura),
                UnityEngine.Rendering.ShaderPropertyType.Range => m.GetFloat(nome).ToString("0.###", Cultura),
                UnityEngine.Rendering.ShaderPropertyType.Texture => Textura(m.GetTexture(nome)),
                _ => ""
            };
            sb.AppendLine($"    {nome} ({tipo}) = {valor}");
        }

        var keywords = m.shaderKeywords;
        if (keywords != null && keywords.Length > 0)
        {
            sb.AppendLine("    keywords: " + string.Join(" ", keywords));
        }
    }

    static string Textura(UnityEngine.Texture t) =>
        t == null ? "-" : $"'{t.name}' {t.width}x{t.height}";

    // Só as propriedades do shader que o bloco sobrescreve.
    static void Bloco(StringBuilder sb, UnityEngine.Material m, MaterialPropertyBlock b)
    {
        if (b.isEmpty || m.shader == null)
        {
            sb.AppendLine("      (vazio)");
            return;
        }

        var shader = m.shader;
        for (var i = 0; i < shader.GetPropertyCount(); i++)
        {
            var nome = shader.GetPropertyName(i);
            if (!b.HasProperty(nome))
            {
                continue;
            }

            var tipo = shader.GetPropertyType(i);
            // Colour, vector and texture are read as such; every other type, Float and Range
            // included, is read as a float.
            var valor = tipo switch
            {
                UnityEngine.Rendering.ShaderPropertyType.Color => Cor(b.GetColor(nome)),
                UnityEngine.Rendering.ShaderPropertyType.Vector => b.GetVector(nome).ToString(),
                UnityEngine.Rendering.ShaderPropertyType.Texture => Textura(b.GetTexture(nome)),
                _ => b.GetFloat(nome).ToString("0.###", Cultura)
            };
            sb.AppendLine($"      {nome} = {valor}");
        }
    }
}
