/*
 * Issue 7, the stadium replacement: jobs V7–V12 and V20 run in the host on the arena of
 * SubstituicaoEntrada (stadium 7701 with a mesh, 7702 with a 3D model), each read back from the
 * scene, the log and the plug-in's state; then the rules they rest on: Glb's reading and errors,
 * CampoDoJogo's offsets, TetoCamera's split, Torcida's floor and cap, PlacasAjuste's measurement.
 */
using FM.Graphics.Crowd;
using FM.Graphics.StadiumBuilder;
using Host;
using UnityEngine;
using UnityEngine.Rendering;
using VallaNia;
using Xunit;

namespace Tests;

public class SubstituicaoTests : IDisposable
{
    static Hospedeiro H => Ambiente.H;
    static Transform Gerador => Jogo.Partida.Atual!.Construtor.transform;
    static Transform Raiz => Gerador.Find("TaoMalha_" + Arena.Slug)!;

    public SubstituicaoTests() { _ = Ambiente.H; Arena.Escrever(); }
    public void Dispose() => Arena.Apagar();

    /// <summary>Joga a partida, espera e confere; no fim encerra e dá ao Vigia tempo de descarregar.</summary>
    static void Jogar(string partida, float espera, Action<string> conferir)
    {
        try { conferir(Ambiente.LogDurante(() => { H.Executar(partida); H.Esperar(espera); })); }
        finally { H.Executar("end"); H.Esperar(3); }
    }

    static ShadowCastingMode Sombra(string parte) => Raiz.Find(parte)!.GetComponent<Renderer>()!.shadowCastingMode;

    [Fact]
    public void V7_ModeloDoBundleNoLugarDoEstadioGerado()
    {
        Jogar($"match {Arena.IdModelo} length=110 width=70", 0.5f, log =>
        {
            // A tela de carregamento espera o modelo; o estádio gerado sai e o prefab entra.
            Assert.Contains(SI.Core.LoadingScreenManager.Instance.Donos, d => d.ToString() == "VallaNia");
            var modelo = Gerador.Find("TaoStadium3D_modelo7")!;
            Assert.False(Gerador.Find("Main Stands/TopStands[Holder]")!.gameObject.activeSelf);
            Assert.True(Gerador.Find("Main Stands/Ground[Holder]")!.gameObject.activeSelf);
            Assert.False(Gerador.Find("Pitch/Quad")!.gameObject.activeSelf);
            Assert.False(Gerador.Find("PitchSurrounds[Holder]")!.gameObject.activeSelf);
            // O gramado do modelo mede 100 x 64: a escala leva a medida ao campo do jogo.
            var escala = modelo.Find("MESH_Pitch")!.localScale;
            Assert.Equal(70 / 64f, escala.x, 3);
            Assert.Equal(110 / 100f, escala.z, 3);
            var r = modelo.Find("Arquibancada")!.GetComponent<Renderer>()!;
            Assert.Equal(0, r.lightmapIndex);
            Assert.Equal(new Vector4(0.5f, 0.5f, 0.25f, 0), r.lightmapScaleOffset);
            Assert.Equal("Lightmap-0_comp_light", Assert.Single(LightmapSettings.lightmaps).lightmapColor!.name);
            H.Esperar(2.5f);
            Assert.Empty(SI.Core.LoadingScreenManager.Instance.Donos);
            Assert.True(Gerador.Find("Adboards/Adboard_0")!.gameObject.activeInHierarchy);
        });
        // Fim da partida: bundle e lightmaps descarregados.
        Assert.False(Modelo3D.Ativo);
        Assert.Empty(LightmapSettings.lightmaps);
        Assert.DoesNotContain(AssetBundle.GetAllLoadedAssetBundles(), b => b.name == "modelo7.bundle");
        // A partida que acaba no meio da carga (a coroutine some com o construtor) também solta a tela de carregamento.
        Jogar($"match {Arena.IdModelo}", 0.5f, _ => { });
        Assert.Empty(SI.Core.LoadingScreenManager.Instance.Donos);
    }

    [Fact]
    public void V8_MalhaDoGlbNoLugarDasTribunasEAjustadaAoCampo()
    {
        File.WriteAllText(Arena.Receita(Arena.Id), $"{{\"Chave\":\"{Arena.Id}\",\"Malha\":\"{Arena.Slug}\",\"MalhaOpcoes\":{{\"EsconderTorcida\":true}}}}");
        Jogar(Arena.Partida + " length=110 width=70", 8.5f, log =>
        {
            var partes = Enumerable.Range(0, Raiz.childCount).Select(i => Raiz.GetChild(i).name).ToList();
            Assert.Subset(partes.ToHashSet(), new HashSet<string> { "lado_top", "lado_bottom", "lado_left", "lado_right", "muros" });
            // Um material por nome, na cor do nome.
            var mats = Raiz.GetComponentsInChildren<MeshRenderer>().SelectMany(r => r.sharedMaterials).Where(m => m.name.StartsWith("TaoMalha_cor")).Distinct().ToList();
            Assert.Equal(3, mats.Count);
            var azul = mats.Single(m => m.name == "TaoMalha_cor:#1E3A8A");
            Assert.Equal("1E3A8AFF", ColorUtility.ToHtmlStringRGBA(((Texture2D)azul.GetTexture("_BaseMap")!).GetPixel(0, 0)));
            // As tribunas do jogo, o entorno dentro da malha e (pelas opções) a torcida do jogo somem; o chão e os bancos ficam.
            var main = Gerador.Find("Main Stands")!;
            Assert.All(Enumerable.Range(0, main.childCount).Select(main.GetChild), t => Assert.Equal(t.name == "Ground[Holder]", t.gameObject.activeSelf));
            Assert.False(Gerador.Find("PitchSurrounds[Holder]/Bench_Kiosk")!.gameObject.activeSelf);
            Assert.True(Gerador.Find("PitchSurrounds[Holder]/Dugout_Home(Clone)")!.gameObject.activeSelf);
            Assert.False(Gerador.Find("Crowd")!.gameObject.activeSelf);
            // Campo 110 x 70 e espaço das placas: a frente do top sai de 36 para 36 + 1 + 1,8 m, a do left de 55 para 55 + 2,5 + 2,3.
            Assert.Contains("espaço das placas top=1.8 bottom=1.8 left=2.3 right=2.3 m", log);
            Assert.Equal(-38.8f, Raiz.Find("lado_top")!.GetComponent<MeshFilter>()!.sharedMesh!.vertices.Max(v => v.x), 3);
            Assert.Equal(-59.8f, Raiz.Find("lado_left")!.GetComponent<MeshFilter>()!.sharedMesh!.vertices.Max(v => v.z), 3);
        });
        Assert.False(Malha.Ativo);
        Assert.Null(Malha.Montada);
    }

    [Fact]
    public void V9_TetoSomeComACameraEmbaixoERecorteEscondeOLadoDaFrente()
    {
        Jogar(Arena.Partida, 8.5f, log =>
        {
            // A câmera da TV (-70, 18, 0) está embaixo do teto do top (18,5 m): ele só projeta sombra.
            Assert.Contains("teto da câmera: tetocam_top separado (2 triângulo(s) acima de 16.7 m", log);
            Assert.Equal(ShadowCastingMode.ShadowsOnly, Sombra("tetocam_top"));
            Assert.Equal(ShadowCastingMode.On, Sombra("lado_top"));
            H.Executar("camera -20 30 0");
            H.Esperar(0.1f);
            Assert.Equal(ShadowCastingMode.On, Sombra("tetocam_top"));
        });
        Recorte.Ligado = true;
        try
        {
            Jogar(Arena.Partida, 8.5f, log =>
            {
                Assert.Null(Raiz.Find("tetocam_top"));
                Assert.Equal(ShadowCastingMode.ShadowsOnly, Sombra("lado_top"));
                Assert.Equal(ShadowCastingMode.On, Sombra("lado_left"));
                H.Executar("camera 0 30 -90");
                H.Esperar(0.1f);
                Assert.Equal(ShadowCastingMode.On, Sombra("lado_top"));
                Assert.Equal(ShadowCastingMode.ShadowsOnly, Sombra("lado_left"));
            });
        }
        finally { Recorte.Ligado = false; }
    }

    [Fact]
    public void V10_CameraDaTvSobeSoEnquantoEDesenhada()
    {
        var alturas = new List<float>();
        var gancho = new Il2CppSystem.Action<ScriptableRenderContext, Camera>(
            (Action<ScriptableRenderContext, Camera>)((_, c) => { if (c == Camera.main) alturas.Add(c.transform.position.y); }));
        RenderPipelineManager.beginCameraRendering += gancho;
        try
        {
            Jogar(Arena.Partida, 8.5f, log =>
            {
                Assert.Contains("câmera acima da malha: câmera da TV em (-70.0, 18.0, 0.0) dentro da arquibancada top: sobe para 24.0 m", log);
                alturas.Clear();
                H.Esperar(0.2f);
                Assert.Equal(new[] { 24f, 24f, 24f, 24f }, alturas);
                Assert.Equal(18f, Camera.main!.transform.position.y);
                // Sobre o campo a câmera já vê por cima da arquibancada.
                H.Executar("camera -20 30 0");
                alturas.Clear();
                H.Esperar(0.1f);
                Assert.Equal(new[] { 30f, 30f }, alturas);
            });
        }
        finally { RenderPipelineManager.beginCameraRendering -= gancho; }
        Assert.False(CameraAcima.Tem);
    }

    [Fact]
    public void V11_PlacasEBancosVemParaAFrenteDaMalha()
    {
        Jogar(Arena.Partida, 8.5f, log =>
        {
            var ads = Gerador.Find("Adboards")!;
            // Lateral: de x = −38 para a frente da arquibancada (37,8 − 0,6 − 1,2 = 36, mais meia espessura).
            Assert.Equal(-36.05f, ads.Find("Adboard_0")!.localPosition.x, 3);
            // Fundo direito: o muro tapa a placa 29 inteira (afunda 5 m) e parte da 27 (encurta).
            Assert.Equal(-4.5f, ads.Find("Adboard_29")!.localPosition.y, 3);
            Assert.InRange(ads.Find("Adboard_27")!.localScale.x, 0.35f, 0.99f);
            Assert.Equal(1f, ads.Find("Adboard_25")!.localScale.x);
            Assert.Contains("1 escondida(s) por falta de espaço", log);
            // Os bancos vêm 0,25 m para o campo, com a capa da festa, e os reservas vão junto.
            var banco = Gerador.Find("PitchSurrounds[Holder]/Dugout_Home(Clone)")!;
            Assert.Equal(37.25f, banco.localPosition.x, 3);
            Assert.All(Gerador.Find("Substitutes")!.GetComponentsInChildren<Transform>().Skip(1), t => Assert.Equal(37.45f, t.localPosition.x, 3));
        });
        Assert.Empty(BancoGente.Zonas);
    }

    [Fact]
    public void V12_TorcidaNosAssentosDaMalhaUniformizadaEComCamisaDeTeste()
    {
        Torcida.TesteCamisa = true;
        try
        {
            Jogar(Arena.Partida, 0.1f, log =>
            {
                var ctrl = Jogo.Partida.Atual!.Torcida;
                int Locais(string raiz, out Stadium.StandData s)
                {
                    s = ctrl.Tribunas.Single(t => t.Root!.name == raiz);
                    return s.Root!.GetComponentInChildren<StadiumSeats>()!.m_primary.unvarying!.Length;
                }
                // 80% do público do jogo sobre os 320 assentos do top; os cantos sem assentos ficam vazios.
                float fracao = Math.Min(0.8f, TorcidaForcada.Fator);
                int top = Locais("TopStands[Holder]", out var sTop);
                Assert.InRange(top, 320 * fracao - 3, 320 * fracao + 3);
                Assert.Equal((int)(top * 0.9f), sTop.m_capacity);
                Assert.Equal(0, Locais("TopLeftStands[Holder]", out _));
                // Um locator é um assento do arquivo, no espaço da tribuna, virado para o campo (+x); o espaço
                // das placas leva x 1,8 m para fora e estica z em 2,3 / 52,5.
                var seats = sTop.Root!.GetComponentInChildren<StadiumSeats>()!;
                var l = seats.m_primary.unvarying![0];
                var p = seats.transform.TransformPoint(new Vector3(l.x, l.y, l.z));
                Assert.Equal(-38.8f - 2 * MathF.Round((p.y - 1.7f) / 1.5f), p.x, 3);
                Assert.Equal(0f, (p.z / (1 + 2.3f / 52.5f) + 38.75f) % 2.5f, 3);
                Assert.True(Vector3.Distance(Vector3.right, seats.transform.TransformDirection(new Vector3(MathF.Sin(l.w), 0, MathF.Cos(l.w)))) < 0.001f);
                var total = ctrl.Tribunas.Sum(t => t.Root!.GetComponentInChildren<StadiumSeats>(true)?.m_primary.unvarying?.Length ?? 0);
                var d = ctrl.m_crowdMatchData!;
                Assert.Equal(total, d.HomeFansCount + d.AwayFansCount);
                Assert.Equal(total, d._StadiumCapacity_k__BackingField);
                Assert.Contains($"torcida: {total} assento(s) da malha '{Arena.Slug}'", log);
                // Camisa de teste magenta no mandante e toda a torcida com as cores dos times.
                Assert.Equal(Color.magenta, d.HomePrimaryColor);
                Assert.All(d.HomeCrowdKits!, k => Assert.Equal(Color.magenta, k.shirtBackgroundColor));
                Assert.Equal(1f, d.AwayFansKitPercentage);
                Assert.All(Resources.FindObjectsOfTypeAll<CrowdColorData>(), c => Assert.False(c.m_enableSupporterColorVariation));
                if (!TorcidaForcada.Leve)
                    Assert.All(Resources.FindObjectsOfTypeAll<CrowdPeopleData>().SelectMany(p => p.m_peopleSets!).SelectMany(s => s.m_people!), p => Assert.True(p.m_supportsKits));
            });
        }
        finally { Torcida.TesteCamisa = false; }
    }

    [Fact]
    public void V20_FestaDaTorcidaComFaixasBandeirasBandeiraoECapas()
    {
        Faixas.Animar = true;
        try
        {
            Jogar(Arena.Partida, 8.5f, log =>
            {
                Assert.Contains($"festa: perfil '{Arena.Perfil}' para o mandante {Arena.Mandante} (cores #000000/#FFFFFF)", log);
                Assert.Contains("linha 7 ignorada: 'bola 1 2 3'", log);
                Assert.Contains($"festa: 2 faixa(s), 2 bandeira(s) de mastro, 1 bandeirão(ões) na malha '{Arena.Slug}' (perfil {Arena.Perfil}, com vento)", log);
                var festa = Raiz.Find("TaoFesta")!;
                // A faixa usa a imagem do perfil e vai para o campo do jogo com a malha (−36,5 − 1,8).
                var faixa = festa.Find("faixa_0")!;
                Assert.True(Vector3.Distance(new Vector3(-38.3f, 2f, 0f), faixa.localPosition) < 0.001f);
                Assert.Equal("TaoFesta_faixa_1", faixa.GetComponent<Renderer>()!.sharedMaterials[0].GetTexture("_BaseMap")!.name);
                // Sem imagem de bandeirão, ele é desenhado nas cores do perfil: preto no meio, branco nas pontas.
                var pano = (Texture2D)festa.Find("bandeirao_0")!.GetComponent<Renderer>()!.sharedMaterials[0].GetTexture("_BaseMap")!;
                Assert.Equal(Color.black, pano.GetPixel(0, 16));
                Assert.Equal(Color.white, pano.GetPixel(0, 0));
                Assert.NotNull(Gerador.Find("PitchSurrounds[Holder]/Dugout_Home(Clone)/TaoCapa_Dugout_Home(Clone)"));
                // As bandeiras de mastro balançam no pivô.
                var pivo = festa.Find("mastro_0/pivo")!;
                var antes = pivo.localRotation;
                Thread.Sleep(50);
                H.Esperar(0.05f);
                Assert.True(Quaternion.Angle(antes, pivo.localRotation) > 0.01f);
            });
        }
        finally { Faixas.Animar = false; }
    }

    // ---------- regras ----------

    static readonly Vector3[] Tri = { new(0, 0, 1), new(1, 0, 1), new(0, 1, 1) };

    [Fact]
    public void GlbLePartesMateriaisENosEEspelhaZ()
    {
        var bytes = GlbEscritor.Escrever(new[]
        {
            new GlbEscritor.Parte("lado_teto", Tri, new[] { ("cor:#FF0000", new[] { 0, 1, 2 }), ("linhas", new[] { 0, 1, 2 }) }, ",\"translation\":[10,0,-5]"),
        }, j => j.Replace("\"material\":1", "\"material\":1,\"mode\":1"));
        var parte = Assert.Single(Glb.Ler(bytes).Partes);
        Assert.Equal("lado_teto", parte.Nome);
        // O z do glTF (−5) vem espelhado; a primitiva de linhas fica de fora.
        Assert.Equal(new[] { new Vector3(10, 0, 6), new Vector3(11, 0, 6), new Vector3(10, 1, 6) }, parte.Posicoes);
        Assert.Equal(new[] { 0, 1, 2 }, Assert.Single(parte.Triangulos));
        Assert.Equal("cor:#FF0000", Assert.Single(parte.Materiais));
        Assert.All(parte.Normais, n => Assert.Equal(Vector3.up, n));
        // Escala diferente por eixo: a normal da face inclinada (no vértice 0, lida do acessor das posições) segue perpendicular a ela.
        var face = Glb.Ler(GlbEscritor.Escrever(new[] { new GlbEscritor.Parte("f", new[] { new Vector3(1, 0, 1), new Vector3(2, 0, 0), new Vector3(1, 1, 1) },
            new[] { ("m", new[] { 0, 1, 2 }) }, ",\"scale\":[2,1,1]") }, j => j.Replace("{\"POSITION\":0}", "{\"POSITION\":0,\"NORMAL\":0}"))).Partes[0];
        Assert.Equal(0f, Vector3.Dot(face.Normais[0], face.Posicoes[1] - face.Posicoes[0]), 4);
    }

    [Fact]
    public void GlbRecusaTamanhoDeslocamentoEIndiceForaDoArquivo()
    {
        var partes = new[] { new GlbEscritor.Parte("a", Tri, new[] { ("m", new[] { 0, 1, 2 }) }) };
        string Erro(byte[] b) => Assert.Throws<InvalidDataException>(() => Glb.Ler(b)).Message;
        var comprido = GlbEscritor.Escrever(partes);
        BitConverter.GetBytes(int.MaxValue - 4).CopyTo(comprido, 12);
        Assert.Contains("tamanho inválido", Erro(comprido));
        Assert.Contains("acessor fora do bloco binário", Erro(GlbEscritor.Escrever(partes, j => j.Replace("\"byteOffset\":36", "\"byteOffset\":4000"))));
        Assert.Contains("índice de vértice fora do intervalo", Erro(GlbEscritor.Escrever(new[] { partes[0] with { Prims = new[] { ("m", new[] { 0, 1, 3 }) } } })));
        Assert.Contains("não é .glb", Erro(new byte[40]));
    }

    [Fact]
    public void CampoDoJogoDeslocaDaLinhaParaForaEAfastaAMalhaDasPlacas()
    {
        var pasta = Path.Combine(Ambiente.Pasta, "estadios", Arena.Slug);
        var canto = GlbEscritor.Grade(4, 5, (r, c) => new Vector3(-35 - 0.1f * c, 1, -53 - 0.1f * r));
        File.WriteAllBytes(Path.Combine(pasta, "canto.glb"), GlbEscritor.Escrever(new[] { new GlbEscritor.Parte("canto", canto.V, new[] { ("m", canto.T) }) }));
        try
        {
            // Campo 110 x 70: dentro das linhas o deslocamento é proporcional; fora, inteiro.
            CampoDoJogo.Novo(110, 70);
            CampoDoJogo.Usar(null);
            Assert.Equal(17.5f, CampoDoJogo.X(17), 4);
            Assert.Equal(-51f, CampoDoJogo.X(-50), 4);
            Assert.Equal(62.5f, CampoDoJogo.Z(60), 4);
            CampoDoJogo.Novo(130, 70);
            Assert.Equal(0f, CampoDoJogo.DX + CampoDoJogo.DZ);
            // Medir: as tribunas da arena começam 2 m além das laterais (faltam 1,8 de 3,8) e 2,5 m além dos fundos (faltam 2,3 de 4,8).
            CampoDoJogo.Novo(105, 68);
            CampoDoJogo.Usar(Malha.Arquivo(Arena.Slug));
            Assert.Equal("0.00|0.00|1.80|1.80|2.30|2.30", CampoDoJogo.Chave);
            Assert.Equal(-37.8f, CampoDoJogo.X(-36), 4);
            Assert.Equal(-1.8f * 17 / 34, CampoDoJogo.X(-17) + 17, 4);
            // Canto: 20 pontos a 1 m da lateral e 0,5 m do fundo pedem 2 m de cada linha.
            CampoDoJogo.Usar(Path.Combine(pasta, "canto.glb"));
            Assert.Equal("0.00|0.00|1.00|0.00|1.50|0.00", CampoDoJogo.Chave);
            CampoDoJogo.RespeitarPlacas = false;
            CampoDoJogo.Usar(Malha.Arquivo(Arena.Slug));
            Assert.False(CampoDoJogo.Desloca);
        }
        finally { CampoDoJogo.RespeitarPlacas = true; CampoDoJogo.Novo(105, 68); CampoDoJogo.Usar(null); }
    }

    [Fact]
    public void TetoCameraSeparaSoOTetoAltoAlemDoLimiteDoLado()
    {
        Mesh Malha3(float sx)
        {
            var m = new Mesh
            {
                // Teto alto além do limite, teto alto que passa do limite, arquibancada baixa.
                vertices = new[] { new Vector3(-40, 20, 0), new Vector3(-50, 20, 0), new Vector3(-40, 20, 5), new Vector3(-25, 20, 0), new Vector3(-35, 20, 0), new Vector3(-25, 20, 5),
                                   new Vector3(-40, 5, 0), new Vector3(-50, 5, 0), new Vector3(-40, 5, 5) }.Select(v => new Vector3(sx * v.x, v.y, v.z)).ToArray(),
            };
            m.SetTriangles(Enumerable.Range(0, 9).ToArray(), 0);
            return m;
        }
        var go = new GameObject("lado_top");
        var pai = new GameObject("pai");
        var criados = new List<UnityEngine.Object>();
        try
        {
            var m = Malha3(1);
            m.uv = m.vertices.Select(v => new Vector2(v.x, v.z)).ToArray();
            var bloco = TetoCamera.Separar(go, m, new Material[1], 10f, pai.transform, criados)!;
            Assert.Equal("tetocam_top", bloco.name);
            Assert.Equal(new[] { 0, 1, 2 }, bloco.GetComponent<MeshFilter>()!.sharedMesh!.GetTriangles(0));
            // O bloco leva as coordenadas de textura dos vértices.
            Assert.Equal(m.uv, bloco.GetComponent<MeshFilter>()!.sharedMesh!.uv);
            Assert.Equal(new[] { 3, 4, 5, 6, 7, 8 }, m.GetTriangles(0));
            Assert.True(TetoCamera.Tem);
            // O lado bottom (sinal −1) espelha x: o mesmo teto em +x separa; em −x, não.
            Assert.Null(TetoCamera.Separar(go, Malha3(1), new Material[1], 10f, pai.transform, criados, -1f));
            Assert.NotNull(TetoCamera.Separar(go, Malha3(-1), new Material[1], 10f, pai.transform, criados, -1f));
        }
        finally { TetoCamera.Limpar(); UnityEngine.Object.Destroy(go); UnityEngine.Object.Destroy(pai); H.Esperar(0.05f); }
    }

    [Fact]
    public void TorcidaSobeAoPisoDePublicoEParaNoTetoPorTribuna()
    {
        int teto = Torcida.MaxPorTribuna;
        Torcida.MaxPorTribuna = 60;
        try
        {
            Jogar(Arena.Partida + " attendance=0.1", 0.1f, log =>
            {
                var ctrl = Jogo.Partida.Atual!.Torcida;
                int Locais(string raiz) => ctrl.Tribunas.Single(t => t.Root!.name == raiz).Root!.GetComponentInChildren<StadiumSeats>()!.m_primary.unvarying!.Length;
                // Público de 10% sobe ao piso de 25%: 180 assentos do left dão uns 45; os 320 do top dariam 80, mas o teto é 60.
                float piso = Math.Min(Torcida.PisoLotacao, TorcidaForcada.Fator);
                Assert.Equal(piso, ctrl.m_crowdMatchData!._MatchAttendance_k__BackingField, 4);
                Assert.InRange(Locais("LeftStands[Holder]"), 180 * piso - 3, 180 * piso + 3);
                Assert.InRange(Locais("TopStands[Holder]"), 57, 63);
            });
        }
        finally { Torcida.MaxPorTribuna = teto; }
    }

    [Fact]
    public void PlacasMedemAFrenteDaMalhaSoNaFaixaBaixa()
    {
        // 100 pontos do top a 40 m (2 soltos a 30 m ficam abaixo dos 2%), o teto a 35 m não conta, o bottom tem poucos.
        var top = Enumerable.Range(0, 100).Select(i => new Vector3(i < 2 ? -30 : -40, 1, i * 0.4f - 20));
        var alto = Enumerable.Range(0, 50).Select(i => new Vector3(-35, 10, i - 25f));
        var bottom = Enumerable.Range(0, 10).Select(i => new Vector3(38, 2, i));
        try
        {
            var log = Ambiente.LogDurante(() => PlacasAjuste.Medir(new[] { top.ToArray(), alto.ToArray(), bottom.ToArray() }));
            Assert.Contains("placas: frente da malha top=40.0 bottom=- left=- right=-", log);
        }
        finally { PlacasAjuste.Desfazer(); }
    }
}
