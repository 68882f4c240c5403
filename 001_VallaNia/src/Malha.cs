/*
 * Replaces a match stadium's stands with a mesh read from a .glb file, and undoes that on request.
 * Garantir reads the file and builds one Unity mesh per part and one game-style material per
 * distinct material name. It puts everything under a single root beside the game's stadium
 * builder, then hides the game's stands and the surround pieces that fall inside the mesh's
 * footprint. Every asset it creates goes into one list and every object it deactivates into
 * another, so Descarregar can reactivate and destroy exactly those. Static fields remember which
 * stadium instance and which slug|version key is mounted or has failed, so repeated Garantir calls
 * are cheap and a hot swap of the match stadium is detected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using FM.Graphics.StadiumBuilder;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace VallaNia;

/// <summary>
/// A malha do estádio: o .glb inteiro montado no lugar das tribunas do jogo. Cada material
/// do .glb vira um material do jogo (clonado do doador, ou URP/Lit na falta dele) com os dois
/// lados visíveis; as tribunas e o entorno do jogo que caem dentro da malha são escondidos.
/// </summary>
internal static class Malha
{
    /// <summary>
    /// Every mesh, material and texture made for the current mesh, including ones added through
    /// Guardar and by TetoCamera.Separar; Descarregar destroys them all.
    /// </summary>
    static readonly List<UnityEngine.Object> _criados = new();
    /// <summary>
    /// Game objects this class deactivated, recorded only when they were active, so Descarregar
    /// reactivates exactly those and nothing the game had hidden itself.
    /// </summary>
    static readonly List<GameObject> _escondidos = new();
    /// <summary>
    /// Solid-colour texture cache keyed by the packed RGBA32 value plus colour space; it is cleared
    /// together with _criados because its textures are destroyed there.
    /// </summary>
    static readonly Dictionary<(int, bool), Texture2D> _solidas = new();
    static GameObject _raiz;
    /// <summary>
    /// Instance ID of the Stadium the current key belongs to; Descarregar resets it to 0.
    /// </summary>
    static int _instancia;
    /// <summary>
    /// Error message of the last failed mount; it stops Garantir from retrying the same instance
    /// and key.
    /// </summary>
    static string _falhou;
    static string _chave;
    /// <summary>
    /// The first stadium instance seen and the key it was mounted with; TorcidaDaPartida compares
    /// against this key to tell the match's own stadium from a hot-swapped one.
    /// </summary>
    static int _instanciaInicial;
    static string _chaveInicial;
    /// <summary>
    /// Static and never reset by Descarregar, so the shader property list is logged once per
    /// process.
    /// </summary>
    static bool _propsLogadas;

    /// <summary>
    /// Padding in metres added on every side of the mesh's XZ bounds before surround pieces are
    /// tested against it.
    /// </summary>
    const float FolgaEntorno = 15f;
    const float TamanhoMaxEntorno = 60f; // nenhuma peça do entorno passa de 60 m; maior que isso é do tamanho do campo

    /// <summary>Nomes das peças do entorno do jogo que ficam mesmo dentro da caixa da malha
    /// (basta o nome da peça ou do seu holder conter um deles).</summary>
    static readonly string[] EntornoMantem = ["Dugout", "Flag", "Goal", "Net", "Adboard", "Corner", "Pitch", "Ground", "Light", "Score", "Board", "Ball", "Surfer", "Grass", "Floodlight"];

    /// <summary>Há uma malha montada na cena agora.</summary>
    public static bool Ativo => _raiz != null;

    /// <summary>O .glb do estádio está no disco.</summary>
    internal static bool Existe(string slug) => File.Exists(Arquivo(slug));

    /// <summary>Onde o .glb do estádio está: na pasta do estádio e, na falta, em malhas/ da
    /// pasta do plugin.</summary>
    internal static string Arquivo(string slug)
    {
        // Prefers the stadium's own folder; the fallback path is returned even when that file is
        // missing, so Existe is false only when neither file exists.
        var f = Path.Combine(PastasEstadio.De(slug), $"{slug}.glb");
        return File.Exists(f) ? f : Path.Combine(Plugin.Pasta, "malhas", $"{slug}.glb");
    }

    /// <summary>A chave da malha que está na cena agora ("slug|versao"), com "|falhou" no fim
    /// se a montagem falhou, ou null se nenhuma.</summary>
    internal static string Montada { get; private set; }

    /// <summary>A torcida do jogo só fica visível com a malha do estádio da partida aberta;
    /// numa troca a quente ela é do estádio anterior e é escondida.</summary>
    static void TorcidaDaPartida(StadiumBuilder builder, string chave)
    {
        // builder is null when no StadiumBuilder was found; then nothing is toggled.
        var crowd = builder != null ? builder.transform.Find("Crowd") : null;
        // A torcida que as opções da malha esconderam (EsconderTorcida) fica escondida.
        if (crowd == null || _escondidos.Contains(crowd.gameObject)) return;
        // Example: a match opened with "x|1" sets _chaveInicial to "x|1"; a hot swap to "y|1"
        // hides the crowd, and swapping back to "x|1" shows it again.
        var vale = chave == _chaveInicial;
        if (crowd.gameObject.activeSelf != vale)
        {
            crowd.gameObject.SetActive(vale);
            Plugin.L.LogInfo(vale ? "torcida de volta (malha da partida)" : "torcida escondida: ela é do estádio anterior (troca a quente)");
        }
    }

    /// <summary>Põe a malha do estádio do slug em <paramref name="s"/>. Idempotente: só monta a primeira vez por instância.</summary>
    public static void Garantir(Stadium s, Receita r)
    {
        if (s == null || string.IsNullOrWhiteSpace(r?.Malha)) return;
        int instancia = s.GetInstanceID();
        // O slug e a versão entram na chave: outra versão do mesmo estádio monta a malha de novo.
        string chave = $"{r.Malha}|{r.MalhaVersao}";
        // Early exit when the same instance already has this key either mounted or failed, so a
        // failure is not retried until the key or instance changes. If the root was lost without a
        // failure, the call falls through and mounts again.
        if (instancia == _instancia && chave == _chave && (_raiz != null || _falhou != null)) return;

        // Mesma instância com outra chave: o estádio da partida foi trocado a quente.
        if (instancia == _instancia && _chave != null && chave != _chave)
        {
            // Hot swap: what Torcida remembers belongs to the previous stadium. A call with a new
            // instance instead records that instance and key as the match's initial ones.
            Torcida.Esquecer();
            Plugin.L.LogInfo($"malha trocada com a partida aberta: {_chave} -> {chave}");
        }
        else if (instancia != _instanciaInicial) { _instanciaInicial = instancia; _chaveInicial = chave; }

        // Descarregar also resets _instancia, _chave and _falhou, which is why they are set again
        // right after it.
        Descarregar();
        _instancia = instancia; _chave = chave; _falhou = null;

        var arq = Arquivo(r.Malha);
        // The diagnostic scope is disposed when Garantir returns, on success or failure.
        using var t = Diag.Escopo($"Malha.Garantir '{r.Malha}'");
        try
        {
            var sw = Stopwatch.StartNew();
            // A missing file is thrown so it takes the same path as a bad file: logged, rolled
            // back and remembered as failed.
            if (!File.Exists(arq)) throw new FileNotFoundException("arquivo não existe", arq);
            Diag.Passo($"malha: lendo {arq} ({new FileInfo(arq).Length / 1024} KB)");
            var glb = Glb.Ler(File.ReadAllBytes(arq));
            Diag.Passo($"malha: .glb lido, {glb.Partes.Count} parte(s)");

            // A geometria do campo do jogo que o .glb espelha.
            CampoDoJogo.Usar(arq, glb);
            // Both CampoDoJogo calls receive the parsed glb before any Unity mesh is built from
            // its parts.
            CampoDoJogo.Afastar(glb);
            if (CampoDoJogo.Desloca)
                Plugin.L.LogInfo($"malha '{r.Malha}': {CampoDoJogo.Descrever()}");
            // A medida e a ocupação dos perímetros alimentam as placas.
            PlacasAjuste.Medir(glb.Partes.Select(p => p.Posicoes));
            // PlacasAjuste gets the part positions and the glb here; Descarregar undoes its
            // changes through PlacasAjuste.Desfazer.
            PlacasAjuste.Ocupacao(glb);

            // With FindObjectsSortMode.None the order is unspecified, so when there are several
            // builders, which one is used is arbitrary.
            var builder = UnityEngine.Object.FindObjectsByType<StadiumBuilder>(FindObjectsSortMode.None).FirstOrDefault();
            // Without a builder the root hangs under the stadium itself, and nothing of the game
            // is hidden later.
            var pai = builder != null ? builder.transform : s.transform;
            Diag.Passo($"malha: StadiumBuilder={(builder != null ? "achado" : "AUSENTE")}, pai='{pai.name}'");

            // The donor is looked up before the new root exists, so the new mesh cannot supply it.
            var doador = AcharDoador(pai);
            Diag.Passo($"malha: material doador={(doador != null ? $"{doador.name} / {doador.shader?.name}" : "nenhum")}");

            // Os materiais do .glb são montados como materiais do jogo, um por nome.
            var mopcoes = r.MalhaOpcoes ?? new MalhaOpcoes();
            // All parts go under this root; destroying it in Descarregar removes the whole mesh at
            // once.
            _raiz = new GameObject("TaoMalha_" + r.Malha);
            _raiz.transform.SetParent(pai, false);
            var tris = 0; var recortes = 0;
            // Clearing these registries before the part loop means only parts of this mesh get
            // registered.
            Recorte.Limpar();
            TetoCamera.Limpar();
            CameraAcima.Limpar();
            // Materials are shared across all parts by name: two parts naming the same material
            // get one Material instance.
            var mats = new Dictionary<string, Material>();
            foreach (var parte in glb.Partes)
            {
                Diag.Passo($"malha: parte '{parte.Nome}' {parte.Posicoes.Length} vértice(s), {parte.Triangulos.Count} submalha(s)");
                var go = new GameObject(parte.Nome);
                go.transform.SetParent(_raiz.transform, false);

                var mesh = new Mesh { name = "TaoMalha_" + parte.Nome };
                // The default 16-bit indices address at most 65535 vertices, so larger parts
                // switch to 32-bit indices; the threshold stays just below that limit.
                if (parte.Posicoes.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.vertices = parte.Posicoes;
                mesh.normals = parte.Normais;
                // subMeshCount must be set before SetTriangles is called for each submesh index.
                mesh.subMeshCount = parte.Triangulos.Count;
                var mate = new Material[parte.Triangulos.Count];
                for (var i = 0; i < parte.Triangulos.Count; i++)
                {
                    mesh.SetTriangles(parte.Triangulos[i], i);
                    // Each submesh index array holds three entries per triangle, so 300 indices
                    // add 100 triangles.
                    tris += parte.Triangulos[i].Length / 3;
                    var nome = parte.Materiais[i];
                    if (!mats.TryGetValue(nome, out var m))
                    {
                        Diag.Passo($"malha: criando material '{nome}'");
                        mats[nome] = m = CriarMaterial(nome, doador);
                    }
                    mate[i] = m;
                }
                // Bounds are recomputed once all triangles are in; EntornoDentro later reads
                // renderer bounds derived from them.
                mesh.RecalculateBounds();
                _criados.Add(mesh);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = mate;
                mr.shadowCastingMode = ShadowCastingMode.On;
                mr.receiveShadows = true;
                mr.lightProbeUsage = LightProbeUsage.BlendProbes;
                // A parte que o recorte de câmera aceita fica com ele.
                if (Recorte.Ligado && mopcoes.Recorte != false && Recorte.Registrar(go)) { recortes++; continue; }

                // As partes com teto de câmera são separadas logo acima da altura máxima da torcida de cada lado.
                if (TetoCamera.Ligado && TetoCamera.Sinais(parte.Nome).Length > 0)
                    foreach (var sinal in TetoCamera.Sinais(parte.Nome))
                    {
                        // For "lado_teto" a positive sign means the top end and a negative one the
                        // bottom; other names drop their first five characters, so "lado_top"
                        // gives "top".
                        var lado = parte.Nome == "lado_teto" ? (sinal > 0 ? "top" : "bottom") : parte.Nome[5..];
                        var alt = Torcida.AlturaMaxima(r.Malha, lado);
                        // When no crowd height is known for that side, the part is left unsplit
                        // for that sign.
                        if (float.IsNaN(alt)) continue;
                        // Splits 1.5 above the tallest crowd point of that side; the new pieces go
                        // under the root and their assets into _criados.
                        TetoCamera.Separar(go, mesh, mate, alt + 1.5f, _raiz.transform, _criados, sinal);
                    }
            }
            // As câmeras acima dos assentos das duas pontas.
            CameraAcima.Registrar(Torcida.Assentos(r.Malha, "top"), 1f);
            CameraAcima.Registrar(Torcida.Assentos(r.Malha, "bottom"), -1f);
            // Driver components are added to the root only when something was registered, and they
            // are destroyed with it.
            if (TetoCamera.Tem) _raiz.AddComponent<TetoCamera>();
            if (CameraAcima.Tem) _raiz.AddComponent<CameraAcima>();
            Diag.Passo($"malha: {glb.Partes.Count} parte(s) montada(s), {tris} triângulos, {recortes} lado(s) com recorte");
            if (recortes > 0) _raiz.AddComponent<Recorte>();

            // As tribunas do jogo saem de cena: o .glb traz as suas.
            if (builder != null)
            {
                Diag.Passo("malha: escondendo as tribunas do jogo");
                // The stands are handled here by default; the crowd and the whole surround only
                // when the options ask for it.
                Esconder(builder, mopcoes);
            }
            // Sem o entorno inteiro escondido, some só o que cai dentro da caixa da malha.
            if (builder != null && mopcoes.EsconderEntorno != true)
            {
                // When the options hide the whole surround holder, Esconder already did that;
                // otherwise only the pieces inside the mesh box are hidden.
                Diag.Passo("malha: escondendo o entorno do jogo");
                EntornoDentro(builder, _raiz);
            }
            Plugin.L.LogInfo($"malha '{r.Malha}' v{r.MalhaVersao?.ToString() ?? "?"}: {glb.Partes.Count} objeto(s), {recortes} lado(s) com recorte de câmera, {tris} triângulo(s), {mats.Count} material(is) {(doador != null ? $"doado(s) de '{doador.name}' ({doador.shader?.name})" : "URP/Lit (sem doador)")}, {_escondidos.Count} peça(s) do jogo escondida(s), {sw.ElapsedMilliseconds} ms");
            // Montada is set only after everything above succeeded; if Faixas.Montar throws next,
            // the catch rolls back and replaces it with the failure key.
            Montada = chave;
            // Runs after the stands are hidden; unless the options hid the crowd, its visibility
            // depends only on the key.
            TorcidaDaPartida(builder, chave);
            Faixas.Montar(_raiz.transform, doador, r.Malha);
        }
        catch (Exception e)
        {
            _falhou = e.Message;
            Plugin.L.LogError($"malha '{r.Malha}': {e}");
            // A malha parcial não fica: desfaz tudo, mas guarda a chave para não tentar de novo.
            Descarregar();
            // The rollback in Descarregar cleared the instance, key and error, so they are
            // restored here to make the next call with the same instance and key return early.
            _instancia = instancia; _chave = chave; _falhou = e.Message;
            Montada = chave + "|falhou";
        }
    }

    /// <summary>
    /// O material doador: o primeiro das tribunas do jogo (ou, sem elas, de qualquer filho de
    /// <paramref name="raiz"/>) que tem _BaseMap e não é um material da própria malha.
    /// </summary>
    static Material AcharDoador(Transform raiz)
    {
        // Without a "Main Stands" child the whole parent subtree is searched, inactive objects
        // included.
        var partes = raiz.Find("Main Stands") ?? raiz;
        foreach (var mr in partes.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (mr == null) continue;
            // The name check skips this mesh's own materials, which an earlier root may still hold
            // because Object.Destroy only takes effect at the end of the frame.
            foreach (var m in mr.sharedMaterials)
                if (m != null && m.HasProperty("_BaseMap") && !m.name.StartsWith("TaoMalha", StringComparison.Ordinal))
                    return m;
        }
        // null makes CriarMaterial fall back to a new URP/Lit material.
        return null;
    }

    /// <summary>Material de uma peça com textura própria (as placas do patrocínio): a textura
    /// entra como mapa base no lugar da cor.</summary>
    internal static Material MaterialDeTextura(string nome, Material doador, Texture2D textura)
        => CriarMaterial(nome, doador, textura);

    /// <summary>Anota um asset que foi criado fora daqui (as placas do patrocínio) para a
    /// malha destruí-lo quando for descarregada.</summary>
    internal static void Guardar(UnityEngine.Object o) { if (o != null) _criados.Add(o); }

    /// <summary>
    /// Builds one material: clones the donor or creates URP/Lit, puts the colour or the given
    /// texture in the base map, whitens the tints, neutralises the donor's extra maps and
    /// parameters, turns culling off, and switches to transparent for translucent colours. Every
    /// material ends up in _criados.
    /// </summary>
    static Material CriarMaterial(string nome, Material doador, Texture2D textura = null)
    {
        // A cor que o nome pede ("cor:#RRGGBB"); sem ela o material fica cinza.
        var cor = new Color(0.8f, 0.8f, 0.8f);
        // nome[4..] strips the "cor:" prefix, which is matched case-insensitively; a name without
        // it, or one that Cor.Tentar rejects, keeps the 0.8 grey, and the warning is skipped when
        // a texture is given.
        if (nome.StartsWith("cor:", StringComparison.OrdinalIgnoreCase) && Cor.Tentar(nome[4..], out var c)) cor = c;
        else if (textura == null) Plugin.L.LogWarning($"malha: material '{nome}' sem 'cor:#RRGGBB'; fica cinza");

        // Cloning keeps the donor's shader and all its other settings, which is why so many
        // properties are reset below.
        var m = doador != null
            ? new Material(doador)
            : new Material(Shader.Find("Universal Render Pipeline/Lit"));
        // AcharDoador uses the "TaoMalha" prefix to ignore these materials.
        m.name = "TaoMalha_" + nome;

        // A cor entra como textura chapada no mapa base (ou a textura dada, se houver).
        var mapaBase = textura ?? Solida(cor, false);
        foreach (var prop in new[] { "_BaseMap", "_MainTex" })
            if (m.HasProperty(prop))
            {
                m.SetTexture(prop, mapaBase);
                // Scale and offset are reset so the donor's tiling does not repeat or shift the
                // map.
                m.SetTextureScale(prop, Vector2.one);
                m.SetTextureOffset(prop, Vector2.zero);
            }

        // As tintas do shader ficam brancas: a cor já está no mapa base.
        foreach (var prop in new[] { "_BaseColor", "_Color", "_PrimerColor", "_ColorA", "_ColorB", "_ColorC" })
            if (m.HasProperty(prop)) m.SetColor(prop, Color.white);

        // Mapas neutros: AO branco, MOS sem metal (e quase sem brilho) e normal plana.
        Neutro(m, "_AO", Solida(Color.white, true));
        // Weighted luminance of the colour; the default grey of 0.8 gives 0.8.
        var luma = 0.2126f * cor.r + 0.7152f * cor.g + 0.0722f * cor.b;
        // The third channel is 0 for near-black colours (luminance under 0.05) and 0.06 otherwise;
        // these data maps use linear textures so their values are not gamma-converted.
        Neutro(m, "_MOS", Solida(new Color(0f, 1f, luma < 0.05f ? 0f : 0.06f, 1f), true));
        // (0.5, 0.5, 1) encodes an unperturbed tangent-space normal; it is set under both property
        // names the donor's shader might use.
        Neutro(m, "_Normals", Solida(new Color(0.5f, 0.5f, 1f, 1f), true));
        Neutro(m, "_BumpMap", Solida(new Color(0.5f, 0.5f, 1f, 1f), true));

        // Máscaras de recolor, camadas e decalques herdados do doador ficam pretas.
        foreach (var prop in new[] { "_RecolourMask", "_LayerMap", "_Decal" })
            Neutro(m, prop, Texture2D.blackTexture);

        // Os parâmetros do shader em valores neutros.
        foreach (var (prop, valor) in new[]
        {
            ("_DecalOpacity", 0f), ("_PrimerStrength", 0f),
            ("_UVTiling", 1f), ("_UVRotation", 0f), ("_WorldSpaceUV", 0f), ("_SnowIntensity", 0f),
            ("_LUTSaturation", 1f), ("_LUTBrightness", 1f)
            , ("_Emissive_Multiplier", 0f)
            ,("_Smoothness", 0f), ("_Glossiness", 0f), ("_GlossMapScale", 0f),
            ("_Metallic", 0f), ("_Specular", 0f),
            ("_SpecularHighlights", 0f), ("_EnvironmentReflections", 0f),
            ("_ReflectionStrength", 0f), ("_SmoothnessMultiplier", 0f), ("_MetallicMultiplier", 0f)
        })
            if (m.HasProperty(prop)) m.SetFloat(prop, valor);
        // A culling value of 0 is Off in Unity's CullMode, so both faces render; doubleSidedGI
        // does the same for global illumination.
        foreach (var prop in new[] { "_Cull", "_CullMode" })
            if (m.HasProperty(prop)) m.SetFloat(prop, 0f);
        m.doubleSidedGI = true;
        // Only colours with alpha below 0.99 switch to the transparent setup.
        if (cor.a < 0.99f) Transparente(m);
        // Uma vez por sessão: as propriedades do shader que de fato respondeu.
        if (!_propsLogadas && m.shader != null)
        {
            // The flag is set before listing, so a listing that throws is not retried for every
            // later material.
            _propsLogadas = true;
            try
            {
                var props = new List<string>();
                for (var i = 0; i < m.shader.GetPropertyCount(); i++) props.Add(m.shader.GetPropertyName(i));
                Plugin.L.LogInfo($"malha: propriedades do shader '{m.shader.name}': {string.Join(", ", props)}");
            }
            catch (Exception e) { Plugin.L.LogWarning($"malha: listar propriedades do shader: {e.Message}"); }
        }
        if (cor.a >= 0.99f) m.SetOverrideTag("RenderType", "Opaque"); // o transparente já tem a sua
        _criados.Add(m);
        return m;
    }

    /// <summary>Põe a textura no mapa do shader, se o shader tiver essa propriedade.</summary>
    static void Neutro(Material m, string prop, Texture tex)
    {
        if (m.HasProperty(prop)) m.SetTexture(prop, tex);
    }

    /// <summary>Passa o material para o modo transparente do URP (mistura alfa, sem ZWrite,
    /// fila 3000).</summary>
    static void Transparente(Material m)
    {
        // Sets URP's transparent surface with standard alpha blending; properties the shader lacks
        // are skipped, but the keywords, tag and queue are always set.
        foreach (var (prop, valor) in new[]
        {
            ("_Surface", 1f), ("_Blend", 0f),
            ("_SrcBlend", (float)BlendMode.SrcAlpha), ("_DstBlend", (float)BlendMode.OneMinusSrcAlpha),
            ("_SrcBlendAlpha", (float)BlendMode.One), ("_DstBlendAlpha", (float)BlendMode.OneMinusSrcAlpha),
            ("_ZWrite", 0f), ("_AlphaClip", 0f), ("_CastShadows", 0f)
        })
            if (m.HasProperty(prop)) m.SetFloat(prop, valor);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.DisableKeyword("_ALPHATEST_ON");
        m.SetOverrideTag("RenderType", "Transparent");
        // 3000 is Unity's Transparent render queue.
        m.renderQueue = 3000;
        Plugin.L.LogInfo($"malha: material '{m.name}' transparente");
    }

    /// <summary>Textura 4x4 de uma cor chapada, guardada por cor e espaço de cor.</summary>
    static Texture2D Solida(Color c, bool linear)
    {
        // The conversion to Color32 clamps each channel to a byte.
        var cor32 = (Color32)c;
        // Packs the four bytes into one int with red lowest, so opaque white becomes all bits set;
        // the same colour in the two colour spaces gives separate entries.
        var k = cor32.r | cor32.g << 8 | cor32.b << 16 | cor32.a << 24;
        // A cached texture destroyed elsewhere compares equal to null in Unity and is rebuilt.
        if (!_solidas.TryGetValue((k, linear), out var t) || t == null)
        {
            // 4x4 with no mipmaps; the linear flag selects linear data instead of sRGB colour.
            t = new Texture2D(4, 4, TextureFormat.RGBA32, false, linear) { name = "TaoMalha_solida" };
            var px = new Color32[16];
            for (var i = 0; i < px.Length; i++) px[i] = cor32;
            t.SetPixels32(px);
            // Uploads without generating mipmaps and keeps the pixel data readable.
            t.Apply(false, false);
            _solidas[(k, linear)] = t;
            _criados.Add(t);
        }
        return t;
    }

    /// <summary>Antes de as tribunas do jogo sumirem, os props de túnel ativos nelas passam a
    /// ser filhos do StadiumBuilder, na mesma posição no mundo, para continuarem visíveis.</summary>
    static void SalvarTunel(StadiumBuilder builder, Transform tribunas)
    {
        // A failure is only logged as a warning, so hiding the stands still goes ahead.
        try
        {
            // Collects only transforms that are active in the hierarchy and have "StadiumTunnel"
            // anywhere in the name, case-insensitively.
            var props = new List<Transform>();
            foreach (var t in tribunas.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name.IndexOf("StadiumTunnel", StringComparison.OrdinalIgnoreCase) >= 0 && t.gameObject.activeInHierarchy)
                    props.Add(t);
            // Só as raízes importam: o filho vai junto com o pai.
            foreach (var prop in props)
            {
                // A match inside another match is skipped because moving its ancestor moves it
                // too; the check compares every pair of matches.
                var aninhado = false;
                foreach (var outro in props)
                    if (outro != prop && prop.IsChildOf(outro)) { aninhado = true; break; }
                if (aninhado) continue;
                var renderers = prop.GetComponentsInChildren<Renderer>(true);
                var caixa = "sem renderer";
                if (renderers != null && renderers.Length > 0)
                {
                    // The combined world bounds are computed only for the log line.
                    var b = renderers[0].bounds;
                    for (var i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
                    caixa = $"centro={b.center} tamanho={b.size}";
                }
                var pai = prop.parent != null ? prop.parent.name : "-";
                // worldPositionStays true keeps the prop where it was in the world while moving it
                // out of the stands that are about to be deactivated.
                prop.SetParent(builder.transform, true);
                Plugin.L.LogInfo($"tunel: '{prop.name}' (antes filho de '{pai}') agora filho do StadiumBuilder; pos={prop.position} rot={prop.eulerAngles} renderers={(renderers != null ? renderers.Length : 0)} {caixa}");
            }
            if (props.Count == 0) Plugin.L.LogInfo("tunel: nenhum prop de túnel ativo nas tribunas do jogo");
        }
        catch (Exception e) { Plugin.L.LogWarning($"tunel: salvar o prop falhou: {e.Message}"); }
    }

    /// <summary>Esconde (activeSelf) as tribunas do jogo e, se as opções pedirem, a torcida e o
    /// entorno inteiro; o Descarregar as traz de volta.</summary>
    static void Esconder(StadiumBuilder builder, MalhaOpcoes op)
    {
        // childCount is read on each pass; tunnel props moved under the builder are appended at
        // the end and match none of the names below.
        var tr = builder.transform;
        for (var i = 0; i < tr.childCount; i++)
        {
            var c = tr.GetChild(i);
            var nome = c.name;
            // The stands are hidden unless explicitly disabled; the crowd and the surround holder
            // only when explicitly enabled.
            if (nome == "Main Stands" && op.EsconderTribunas != false)
            {
                SalvarTunel(builder, c);
                // The children of Main Stands are hidden one by one instead of the holder, so
                // Ground[Holder] can stay visible.
                for (var j = 0; j < c.childCount; j++)
                {
                    var go = c.GetChild(j).gameObject;
                    if (go.name != "Ground[Holder]" && go.activeSelf)
                    { go.SetActive(false); _escondidos.Add(go); }
                }
            }
            else if (nome == "Crowd" && op.EsconderTorcida == true)
            {
                if (c.gameObject.activeSelf) { c.gameObject.SetActive(false); _escondidos.Add(c.gameObject); }
            }
            else if (nome == "PitchSurrounds[Holder]" && op.EsconderEntorno == true)
            {
                if (c.gameObject.activeSelf) { c.gameObject.SetActive(false); _escondidos.Add(c.gameObject); }
            }
        }
    }

    /// <summary>
    /// Esconde as peças do entorno do jogo (o PitchSurrounds do estádio e o que o gerador de
    /// cidade põe na cena) cujo centro cai dentro da caixa da malha com folga, exceto as
    /// grandes demais e as que o nome manda manter.</summary>
    static void EntornoDentro(StadiumBuilder builder, GameObject raiz)
    {
        // Only active mesh renderers under the new root make up the box.
        var renderers = raiz.GetComponentsInChildren<MeshRenderer>();
        if (renderers.Length == 0) return;
        // Starting from the first renderer's bounds avoids encapsulating an empty box at the
        // origin.
        var janela = renderers[0].bounds;
        foreach (var r in renderers) janela.Encapsulate(r.bounds);
        // Example: a mesh spanning x -100..100 and z -70..70 gives a window of x -115..115 and z
        // -85..85; height is ignored.
        float x0 = janela.min.x - FolgaEntorno, x1 = janela.max.x + FolgaEntorno, z0 = janela.min.z - FolgaEntorno, z1 = janela.max.z + FolgaEntorno;

        // O entorno do estádio e o da cidade.
        var entorno = new List<Transform>();
        // The candidates are the direct children of the stadium's surround holder and of the city
        // generator object, each treated as a holder of pieces.
        var estadio = builder.transform.Find("PitchSurrounds[Holder]");
        if (estadio != null) for (var i = 0; i < estadio.childCount; i++) entorno.Add(estadio.GetChild(i));
        foreach (var nome in new[] { "CityGeneratorComponent" })
        {
            var comp = GameObject.Find($"MatchPlaybackController/MatchComponents/{nome}");
            if (comp != null)
                for (var i = 0; i < comp.transform.childCount; i++)
                    entorno.Add(comp.transform.GetChild(i));
        }
        var pecas = 0;
        var escondidas = 0;
        foreach (var caixa in entorno)
        {
            if (caixa == null) continue;
            // false skips renderers on inactive objects, and the activeSelf check below skips
            // already hidden ones, so those are never recorded or reactivated.
            foreach (var rend in caixa.GetComponentsInChildren<Renderer>(false))
            {
                if (rend == null) continue;
                var go = rend.gameObject;
                if (!go.activeSelf) continue;
                pecas++;
                var b = rend.bounds;
                var sz = b.size;
                bool guarda = false;
                // A keep-name in the piece's or its holder's name, case-insensitively, spares it:
                // for example "CornerFlag_3", or anything under a holder whose name contains
                // "Goal".
                foreach (var f in EntornoMantem)
                    if (go.name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0 || caixa.name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) { guarda = true; break; }
                if (guarda) continue;
                // Pieces wider than 60 m on X or Z are kept.
                if (sz.x > TamanhoMaxEntorno || sz.z > TamanhoMaxEntorno) continue; // largura de campo
                var c = b.center;
                // The test uses the bounds centre, so a piece straddling the window edge is hidden
                // only if its centre lies inside.
                if (c.x < x0 || c.x > x1 || c.z < z0 || c.z > z1) continue; // fora da janela do estádio
                // The renderer's own object is deactivated, not its holder, and recorded for
                // Descarregar.
                go.SetActive(false);
                _escondidos.Add(go);
                escondidas++;
            }
        }
        Plugin.L.LogInfo($"entorno: caixa da malha x[{janela.min.x:F0}..{janela.max.x:F0}] z[{janela.min.z:F0}..{janela.max.z:F0}] + folga {FolgaEntorno} m; {escondidas} de {pecas} peça(s) de entorno dentro escondida(s)");
    }

    /// <summary>Desfaz tudo: sai a malha, volta o que foi escondido do jogo, destrói os assets criados.</summary>
    public static void Descarregar()
    {
        try
        {
            // Objects are reactivated before anything is destroyed, and only those still alive.
            foreach (var go in _escondidos) if (go != null) go.SetActive(true);
            _escondidos.Clear();
            PlacasAjuste.Desfazer();
            Recorte.Limpar();
            TetoCamera.Limpar();
            CameraAcima.Limpar();

            // Object.Destroy is deferred to the end of the frame, so the old root and assets still
            // exist for the rest of this frame.
            if (_raiz != null) UnityEngine.Object.Destroy(_raiz);
            _raiz = null;
            foreach (var o in _criados) if (o != null) UnityEngine.Object.Destroy(o);
            _criados.Clear();
            // The cache must be emptied along with _criados because its textures were just
            // destroyed.
            _solidas.Clear();
        }
        catch (Exception e) { Plugin.L.LogWarning($"malha descarregar: {e.Message}"); }
        // State is reset outside the try, so even a failed unload clears the key and lets the next
        // Garantir mount again.
        _instancia = 0; _chave = null; Montada = null; _falhou = null;
    }
}
