/*
 * Replaces the generated stadium with a prefab loaded from a bundle. The StadiumBuilder Setup hook
 * calls Tentar, which picks the recipe for the stadium id and, if that recipe names a model file
 * that exists, starts the Carregar coroutine on the builder. Carregar opens the bundle, hides
 * generated parts, instantiates the first prefab under the builder, rescales the pitch pieces and
 * turns on the game's lighting. It applies baked lightmaps when a json sits beside the bundle, and
 * after two seconds it re-enables corners and adboards. The static fields hold the one loaded
 * bundle and instance, and Descarregar releases both and resets the request state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using FM.Graphics.StadiumBuilder;
using SI.Core;
using UnityEngine;

namespace VallaNia;

/// Coloca um estádio 3D pronto no lugar do estádio gerado pelo jogo.
///
/// O modelo chega como um AssetBundle na pasta estadios3d. Quase tudo que o
/// gerador montou é escondido, o gramado do modelo é escalado para o tamanho
/// do campo do jogo e, quando há um json de lightmaps ao lado do bundle, as
/// texturas de luz do modelo são aplicadas aos renderers dele.
internal static class Modelo3D {
    private const string Raiz = "MatchPlaybackController/MatchComponents";
    /// <summary>
    /// Shape of the _lightmaps.json file. System.Text.Json matches property names case-sensitively
    /// by default, so these lowercase names must equal the json keys.
    /// </summary>
    private sealed class Lm { public int lightmapCount { get; set; } public List<LmR> renderers { get; set; } }
    /// <summary>
    /// One renderer entry. path is resolved under the instance root, lightmapIndex selects a slot
    /// of LightmapSettings.lightmaps, and the four scaleOffset values become lightmapScaleOffset,
    /// with x and y as scale and z and w as offset.
    /// </summary>
    private sealed class LmR { public string path { get; set; } public int lightmapIndex { get; set; }
        public float scaleOffsetX { get; set; }
        public float scaleOffsetY { get; set; }
        public float scaleOffsetZ { get; set; }
        public float scaleOffsetW { get; set; }
    }
    /// <summary>
    /// Owner object passed to ExtendLoading; the same static instance is used both when extending
    /// and when releasing the loading screen.
    /// </summary>
    private static readonly Il2CppSystem.Object Dono = (Il2CppSystem.String)"VallaNia";
    private static AssetBundle _bundle;
    private static GameObject _instancia;
    private static bool _carregando;
    /// <summary>
    /// Stadium id of the last started load, with zero meaning none. Falhou, Descarregar and an
    /// exception in Tentar reset it, so the same id can be tried again.
    /// </summary>
    private static int _pedidoId;

    /// <summary>
    /// True from the start of Carregar until the instance is destroyed, so Tentar starts at most
    /// one load at a time.
    /// </summary>
    public static bool Ativo => _instancia != null || _carregando;

    private static string Pasta => Path.Combine(Plugin.Pasta, "estadios3d");

    public static void DepoisSetup(StadiumBuilder __instance)
    {
        Plugin.L.LogInfo($"StadiumBuilder.Setup id={__instance.StadiumID}");
        Diag.Passo($"StadiumBuilder.Setup: id={__instance.StadiumID} cap={__instance.StadiumCapacity} campo={__instance.PitchSize}");
        TribunasZeradas.Restaurar(__instance);
        Tentar(__instance);
        Diag.Passo("StadiumBuilder.Setup: fim do nosso gancho");
    }

    public static void Tentar(StadiumBuilder builder)
    {
        try
        {
            if (builder == null || Ativo) return;
            var id = builder.StadiumID != 0 ? builder.StadiumID : Ganchos.UltimoEstadio;

            // Receitas.Para is consulted only when Montada returns null. A null recipe or a blank
            // Modelo3d leaves the game's stadium untouched.
            var r = Receitas.Montada(id) ?? Receitas.Para(id, builder.StadiumCapacity);
            if (string.IsNullOrWhiteSpace(r?.Modelo3d)) return;
            if (_pedidoId == id) return;                    // Setup pode rodar 2 vezes

            var arquivo = Path.Combine(Pasta, r.Modelo3d + ".bundle");
            if (!File.Exists(arquivo)) { Plugin.L.LogWarning($"modelo 3D '{r.Modelo3d}' não encontrado em {arquivo}"); return; }

            // The id is recorded only after the file is found, so a missing bundle is warned about
            // again on every Setup.
            _pedidoId = id;
            Plugin.L.LogInfo($"estádio {id}: carregando modelo 3D '{r.Modelo3d}'");
            // WrapToIl2Cpp turns the managed iterator into an enumerator that the IL2CPP
            // StartCoroutine accepts.
            builder.StartCoroutine(Carregar(builder, arquivo, r.Modelo3d).WrapToIl2Cpp());
        }
        catch (Exception e) { _pedidoId = 0; Plugin.L.LogError($"Modelo3D.Tentar: {e}"); }
    }

    private static IEnumerator Carregar(StadiumBuilder builder, string arquivo, string nome)
    {
        // Second guard besides Tentar's check: a coroutine started while another one runs ends at
        // once without changing any state.
        if (_carregando || _instancia != null) yield break;
        _carregando = true;

        var relogio = Stopwatch.StartNew();

        Loading(true);                                      // a tela de loading não pode sumir enquanto o estádio é montado
        yield return null;

        var req = AssetBundle.LoadFromFileAsync(arquivo);
        yield return req;
        _bundle = req.assetBundle;
        // Every failure path goes through Falhou, which releases the loading screen, clears
        // _carregando and unloads whatever was loaded, so the generated stadium stays.
        if (_bundle == null) { Falhou($"não abriu {arquivo}"); yield break; }

        // Only the first name ending in .prefab, in the order GetAllAssetNames returns, is used.
        var nomePrefab = _bundle.GetAllAssetNames().FirstOrDefault(n => n.EndsWith(".prefab", System.StringComparison.OrdinalIgnoreCase));
        if (nomePrefab == null) { Falhou("bundle sem prefab"); yield break; }

        var reqPrefab = _bundle.LoadAssetAsync<GameObject>(nomePrefab);
        yield return reqPrefab;
        var prefab = reqPrefab.asset?.TryCast<GameObject>();
        // Unity's overloaded null test also catches a builder destroyed during the asynchronous
        // waits.
        if (prefab == null || builder == null) { Falhou("prefab não carregou"); yield break; }

        // Hiding runs before Instantiate: the instance becomes a builder child whose name matches
        // none of the kept names, so it would be deactivated too.
        EsconderProcedural(builder);

        _instancia = UnityEngine.Object.Instantiate(prefab,
            builder.transform.position, builder.transform.rotation, builder.transform);
        _instancia.name = $"TaoStadium3D_{nome}";

        AjustarGramado(_instancia, builder.PitchSize);

        // O gerador desenha o próprio gramado: sem isso ele aparece embaixo do gramado novo
        Desligar($"{Raiz}/Stadium/StadiumGenerator/Pitch/Quad");
        // A cidade em volta ficaria colada no modelo
        Desligar($"{Raiz}/CityGeneratorComponent");

        LigarLuzDoJogo();

        Plugin.L.LogInfo($"modelo 3D '{nome}' montado em {relogio.ElapsedMilliseconds} ms");

        // Lightmaps do modelo, quando há o json deles ao lado do bundle
        var json = Path.Combine(Pasta, nome + "_lightmaps.json");
        if (File.Exists(json))
        {
            var reqTex = _bundle.LoadAllAssetsAsync<Texture2D>();
            yield return reqTex;
            AplicarLightmaps(reqTex.allAssets, json);
        }

        // Religa os corners e os outdoors do gerador depois de um tempo.
        yield return new WaitForSeconds(2f);
        LigarTudo($"{Raiz}/Stadium/StadiumGenerator/Corners[Holder]");
        LigarTudo($"{Raiz}/Stadium/StadiumGenerator/Adboards");

        // The loading screen is released only here on success; _instancia stays set, so Ativo
        // remains true after _carregando goes false.
        Loading(false);
        _carregando = false;
        Plugin.L.LogInfo($"modelo 3D '{nome}' pronto em {relogio.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Descarregar also zeroes _pedidoId, so the next Setup retries the same stadium.
    /// </summary>
    private static void Falhou(string motivo) { Plugin.L.LogError($"modelo 3D: {motivo}; fica o estádio do jogo"); Loading(false); _carregando = false; Descarregar(); }

    /// <summary>Esconde o estádio gerado por código, deixando de pé os outdoors, corners, gols, bandeiras, luzes e o Ground[Holder] das tribunas.</summary>
    private static void EsconderProcedural(StadiumBuilder builder)
    {
        var tr = builder.transform;
        for (var i = 0; i < tr.childCount; i++)
        {
            var filho = tr.GetChild(i);
            if (filho.name == "Pitch")
            {
                // Renderers are switched off while the Pitch subtree stays active; the true
                // argument also reaches renderers under inactive children.
                foreach (var r in filho.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            }
            else if (filho.name == "Main Stands")
            {
                for (var j = 0; j < filho.childCount; j++)
                {
                    // Ground[Holder] is the only Main Stands child left active; the name tests
                    // here are exact and case-sensitive.
                    if (filho.GetChild(j).name != "Ground[Holder]")
                        filho.GetChild(j).gameObject.SetActive(false);
                }
            }
            else if (filho.name != "Adboards"
                && !filho.name.Contains("Corner") && !filho.name.Contains("Goal") && !filho.name.Contains("Flag") && !filho.name.Contains("Light"))
            {
                // Any other child stays active only if it is Adboards or its name contains Corner,
                // Goal, Flag or Light; the test is case-sensitive, so a lowercase "goal" is
                // hidden.
                filho.gameObject.SetActive(false);
            }
        }

        var std = builder.GetComponentInChildren<Stadium>();
        // Lowers the surrounds root by 0.10 on each call; this step is skipped when Stadium or its
        // m_surroundsRoot is missing.
        if (std != null && std.m_surroundsRoot != null) std.m_surroundsRoot.transform.position += new Vector3(0, -0.10f, 0);
    }

    /// <summary>
    /// O modelo veio de um estádio com gramado de outro tamanho: mede a malha do gramado
    /// do modelo e escala as peças do gramado para o tamanho do campo do jogo.
    /// </summary>
    private static void AjustarGramado(GameObject estadio, Vector2 campoJogo)
    {
        // All transforms of the instance, inactive ones and the root included, used both for the
        // pitch search and for the scaling loop.
        var pecas = estadio.GetComponentsInChildren<Transform>(true);

        // An exact MESH_Pitch wins; otherwise the first name that starts with "st" and contains
        // "_pitch" is taken, in hierarchy order.
        var pitch = pecas.FirstOrDefault(x => x.name == "MESH_Pitch")
                 ?? pecas.FirstOrDefault(x => x.name.StartsWith("st") && x.name.Contains("_pitch"));
        Vector3 escala = Vector3.one;
        if (pitch != null)
        {
            Renderer mesh = null; var menor = float.MaxValue;
            // The grass is taken to be the renderer with the smallest x·y + x·z + y·z of its
            // bounds. Without the true argument, renderers on inactive objects are not considered.
            foreach (var r in pitch.GetComponentsInChildren<Renderer>())
            {
                var area = r.bounds.size.x*r.bounds.size.y + r.bounds.size.x*r.bounds.size.z + r.bounds.size.y*r.bounds.size.z;
                if (area < menor) { menor = area; mesh = r; }
            }
            if (mesh != null)
            {
                var b = mesh.bounds;
                // World bounds are axis-aligned, so Eixo maps each local axis of the pitch to the
                // world size it points along most; the escala indices therefore refer to the
                // pitch's local axes.
                float[] ext = { Eixo(b, pitch.TransformDirection(Vector3.right)), Eixo(b, pitch.TransformDirection(Vector3.up)), Eixo(b, pitch.TransformDirection(Vector3.forward)) };
                // O eixo mais fino é a espessura do gramado; os outros dois são comprimento e largura
                var fino = Array.IndexOf(ext, ext.Min());
                var dois = Enumerable.Range(0, 3).Where(i => i != fino).OrderByDescending(i => ext[i]).ToArray();
                // Example: ext = [105.16, 0.1, 68.16] with PitchSize (68, 105) gives fino = 1,
                // dois = [0, 2] and escala ≈ (0.9985, 1, 0.9977), so the thickness axis keeps
                // scale 1; a grass measured at 100 x 64 gets (1.05, 1, 1.0625).
                escala[dois[0]] = campoJogo.y / ext[dois[0]];
                escala[dois[1]] = campoJogo.x / ext[dois[1]];
            }
        }
        else escala = new Vector3(campoJogo.y / 105f, campoJogo.x / 68f, 1f);  // sem gramado no modelo: supõe o campo padrão de 105x68

        var ajustados = 0;
        foreach (var t in pecas)
        {
            // The pitch, any SCARECROW and any "st…_pitch" transform outside the pitch get scaled;
            // those inside the pitch already inherit its scale. With no pitch found no such
            // transform exists, so only SCARECROW receives the fallback scale.
            if (t == pitch || t.name.Equals("SCARECROW", System.StringComparison.OrdinalIgnoreCase)
                || (t.name.StartsWith("st") && t.name.Contains("_pitch") && (pitch == null || !t.IsChildOf(pitch))))
            { t.localScale = Vector3.Scale(t.localScale, escala); ajustados++; }
        }
        Plugin.L.LogInfo($"gramado ajustado ao campo do jogo {campoJogo.y:0.0}x{campoJogo.x:0.0} (escala {escala}, {ajustados} peça(s))");
    }

    private static float Eixo(Bounds b, Vector3 dir)
    {
        var a = new Vector3(Mathf.Abs(dir.x), Mathf.Abs(dir.y), Mathf.Abs(dir.z));
        // Ties prefer x, then y: dir (0.6, 0.6, 0.1) returns b.size.x, and (0.2, 0.9, 0.1) returns
        // b.size.y.
        return a.x >= a.y && a.x >= a.z ? b.size.x : a.y >= a.z ? b.size.y : b.size.z;
    }

    private static void AplicarLightmaps(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Object> assets, string json)
    {
        try
        {
            // Cada textura traz o número no nome: ele diz qual slot ela enche.
            var colors = new Dictionary<int, Texture2D>();
            var dirs = new Dictionary<int, Texture2D>();
            var shadows = new Dictionary<int, Texture2D>();
            foreach (var a in assets)
            {
                var t = a?.TryCast<Texture2D>(); if (t == null) continue;
                var name = t.name.ToLowerInvariant();
                // Names are lowercased first, so "Lightmap-2_comp_light" fills colors[2],
                // "Lightmap-0_comp_dir" fills dirs[0], and a name without lightmap-digits is
                // skipped.
                var m = Regex.Match(name, @"lightmap-(\d+)");
                if (!m.Success) continue;
                var idx = int.Parse(m.Groups[1].Value);
                // The direction test comes first. A name with "_dir" that also contains "_light"
                // goes on to the shadowmask or color test, and a later texture for the same slot
                // overwrites an earlier one.
                if (name.Contains("_comp_dir") || (name.Contains("_dir") && !name.Contains("_light"))) dirs[idx] = t;
                else if (name.Contains("shadowmask")) shadows[idx] = t;
                else if (name.Contains("_light")) colors[idx] = t;
            }
            if (colors.Count == 0) { Plugin.L.LogInfo("bundle sem lightmaps"); return; }

            // The array size follows the highest color index only: colors at 0 and 2 give three
            // slots with slot 1 empty, and a dir or shadowmask above that index is dropped.
            var maiorIdx = colors.Keys.Max();
            var map = new LightmapData[maiorIdx + 1];
            for (var i = 0; i <= maiorIdx; i++)
            {
                map[i] = new LightmapData();
                if (colors.TryGetValue(i, out var c)) map[i].lightmapColor = c;
                if (dirs.TryGetValue(i, out var d)) map[i].lightmapDir = d;
                if (shadows.TryGetValue(i, out var s)) map[i].shadowMask = s;
            }
            LightmapSettings.lightmapsMode = dirs.Count > 0 ? LightmapsMode.CombinedDirectional : LightmapsMode.NonDirectional;
            // Replaces the scene-wide lightmap array, which Descarregar later empties.
            LightmapSettings.lightmaps = map;

            // O json diz, para cada renderer do modelo, qual lightmap ele usa e com que escala/offset.
            var lm = JsonSerializer.Deserialize<Lm>(File.ReadAllText(json));
            var porNome = new Dictionary<string, List<Renderer>>();
            foreach (var r in _instancia.GetComponentsInChildren<Renderer>(true))
            {
                if (!porNome.TryGetValue(r.gameObject.name, out var lista)) porNome[r.gameObject.name] = lista = new List<Renderer>();
                lista.Add(r);
            }
            var ligados = 0; var semPar = 0;
            foreach (var item in lm?.renderers ?? new List<LmR>())
            {
                var t = _instancia.transform.Find(item.path);
                var r = t != null ? t.GetComponent<Renderer>() : null;
                if (r == null)
                {
                    // Caminho direto falhou: busca pelo nome e escolhe o que ainda não tem lightmap (lightmapIndex < 0).
                    var nomeExato = item.path.Contains('/') ? item.path[(item.path.LastIndexOf('/') + 1)..] : item.path;
                    if (porNome.TryGetValue(nomeExato, out var mesmoNome))
                        r = mesmoNome.FirstOrDefault(x => x.lightmapIndex < 0);
                }
                // Each match sets lightmapIndex, so with a non-negative index the next entry of
                // the same name takes a different renderer.
                if (r == null) { semPar++; continue; }
                r.lightmapIndex = item.lightmapIndex;
                r.lightmapScaleOffset = new Vector4(item.scaleOffsetX, item.scaleOffsetY, item.scaleOffsetZ, item.scaleOffsetW);
                ligados++;
            }
            Plugin.L.LogInfo($"lightmaps: {colors.Count} textura(s), {ligados} renderer(s) ligados, {semPar} sem par");
        }
        catch (Exception e) { Plugin.L.LogError($"lightmaps: {e.Message}"); }
    }

    private static void LigarLuzDoJogo()
    {
        // Liga a iluminação do gerador: sol, luz secundária, sistema de luz e reflection probes.
        var preset = GameObject.Find($"{Raiz}/Stadium/StadiumGenerator/PresetLighting");
        if (preset == null) return;

        // Children stay invisible while their parent is inactive, so PresetLighting is turned on
        // first; missing children are skipped.
        preset.SetActive(true);
        foreach (var nome in new[] { "Sun", "Second Light", "Lighting System", "PresetLightingReflectionProbes" })
        {
            var t = preset.transform.Find(nome);
            if (t != null) t.gameObject.SetActive(true);
        }
        try
        {
            // Exceptions here are swallowed so that lighting never stops Carregar.
            var sistema = FM.Graphics.Lighting.PresetLightingSystem.Instance;
            if (sistema != null) sistema.IsEnabled = true;
        }
        catch { }
    }

    private static void Desligar(string caminho)
    {
        // GameObject.Find returns only active objects, so a path that is already inactive or
        // missing does nothing.
        var go = GameObject.Find(caminho);
        if (go != null) go.SetActive(false);
    }

    private static void LigarTudo(string caminho)
    {
        var go = GameObject.Find(caminho);
        if (go == null) return;
        go.SetActive(true);
        foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.SetActive(true);
    }

    private static void Loading(bool estender)
    {
        // Failures only log a warning, so they cannot interrupt the coroutine or Falhou.
        try { if (LoadingScreenManager.Exists()) LoadingScreenManager.Instance.ExtendLoading(Dono, estender); }
        catch (Exception e) { Plugin.L.LogWarning($"tela de loading: {e.Message}"); }
    }

    public static void Descarregar()
    {
        _pedidoId = 0;
        // Uma carga que parou no meio (o construtor sumiu com a coroutine) ainda segura a tela de loading.
        if (_carregando) Loading(false);
        _carregando = false;
        // Request state is reset even when nothing is loaded, so a later Setup can try the same
        // stadium again.
        if (_bundle == null && _instancia == null) return;
        try
        {
            if (_instancia != null) UnityEngine.Object.Destroy(_instancia);
            _instancia = null;
            if (_bundle != null) _bundle.Unload(true);   // descarrega as texturas também
            _bundle = null;
            LightmapSettings.lightmaps = Array.Empty<LightmapData>();
            Plugin.L.LogInfo("modelo 3D descarregado");
        }
        catch (Exception e) { Plugin.L.LogWarning($"descarregar modelo 3D: {e.Message}"); }
    }
}
