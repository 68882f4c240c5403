/*
 * Issue 6, the jobs of VallaNia at match setup (V1-V6, V14, V15, V21), each run in the host from
 * its start: recipes in estadios/, edited settings, a second VallaNia.dll. Jobs decided at load
 * (settings, guard, light mode, stand pieces) run the host as a separate process on a game folder
 * of their own; the rest play matches on the shared host.
 */
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using FM.Graphics.StadiumBuilder;
using HarmonyLib;
using SI.Match;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// The setup jobs run in two ways. Rodar starts a fresh host process on a throwaway game folder for
/// jobs decided at load. Ambiente.H plays matches on the shared host, and each such test ends with
/// "end" and removes its recipe in finally.
/// </summary>
public class SetupTests
{
    // Força o host (e o VallaNia do jogo) antes de qualquer método que cite tipos do plug-in.
    public SetupTests() { _ = Ambiente.H; }

    private static string Estadios => Path.Combine(Ambiente.Pasta, "estadios");
    /// <summary>
    /// The current match. This only holds after a "match" command has run and before "end".
    /// </summary>
    private static global::Jogo.Partida P => global::Jogo.Partida.Atual!;
    /// <summary>
    /// The Stadium component that sits on the current match's builder object.
    /// </summary>
    private static Stadium Estadio => P.Construtor.GetComponent<Stadium>()!;

    /// <summary>Grava estadios/<nome>.json (e a malha, se houver) e devolve o que apagar no fim.</summary>
    internal static string[] Receita(string pasta, string nome, string json, string? malha = null, string? assentos = null)
    {
        var est = Path.Combine(pasta, "estadios");
        Directory.CreateDirectory(est);
        File.WriteAllText(Path.Combine(est, nome + ".json"), json);
        // Without a mesh, only the JSON path is returned for cleanup.
        if (malha == null) return new[] { Path.Combine(est, nome + ".json") };
        var dir = Path.Combine(est, malha);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, malha + ".glb"), "só a existência conta no setup");
        // The seat file sits next to the mesh as <malha>_assentos.json and defaults to an empty
        // object.
        File.WriteAllText(Path.Combine(dir, malha + "_assentos.json"), assentos ?? "{}");
        // The mesh folder is returned whole, so Apagar removes it recursively.
        return new[] { Path.Combine(est, nome + ".json"), dir };
    }

    internal static void Apagar(string[] coisas)
    {
        // Folders are deleted recursively. File.Delete does not throw for a missing file, so
        // Apagar can run again after a test has already deleted its recipe.
        foreach (var c in coisas)
            if (Directory.Exists(c)) Directory.Delete(c, true); else File.Delete(c);
    }

    /// <summary>Assentos de malha: n pontos num lado, em fileiras.</summary>
    internal static string Assentos(string lado, int n) =>
        $"{{\"{lado}\":[" + string.Join(",", Enumerable.Range(0, n).Select(i => FormattableString.Invariant($"[{-45 - i / 200 * 0.8},{1 + i / 200 * 0.4},{-40 + i % 200 * 0.4},1,0]"))) + "]}";

    /// <summary>Uma pasta de jogo só deste teste (limpa).</summary>
    internal static string Jogo(string nome)
    {
        // The process id in the name keeps concurrent test runs apart. Any leftover folder is
        // removed so the game starts clean.
        var j = Path.Combine(Path.GetTempPath(), $"i6-{nome}-{Environment.ProcessId}");
        if (Directory.Exists(j)) Directory.Delete(j, true);
        return j;
    }

    /// <summary>
    /// The plug-in folder inside a game folder, where recipes and extra assemblies are placed for
    /// the separate-process jobs.
    /// </summary>
    internal static string PastaNo(string jogo) => Path.Combine(jogo, "BepInEx", "plugins", "TaoMods", "VallaNia");

    /// <summary>Roda o host num processo novo (um início do jogo) e devolve o que ele escreveu.</summary>
    internal static string Rodar(string jogo, string roteiro, int ram)
    {
        Directory.CreateDirectory(jogo);
        var arq = Path.Combine(jogo, "roteiro.txt");
        // The script is written to a file, and its path is passed to Host.dll together with the
        // game folder.
        File.WriteAllText(arq, roteiro);
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), jogo, arq }) psi.ArgumentList.Add(a);
        // HOST_RAM_MB sets the RAM the host reports. The light-mode and low-RAM messages depend on
        // it.
        psi.Environment["HOST_RAM_MB"] = ram.ToString();
        using var p = Process.Start(psi)!;
        // Stderr is read asynchronously while stdout is read to the end. Reading both pipes at
        // once stops the child from blocking on a full pipe.
        var erro = p.StandardError.ReadToEndAsync();
        var saida = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Stdout comes first and stderr after it, not interleaved, so the tests check with
        // Contains rather than by order.
        return saida + erro.Result;
    }

    /// <summary>Um assembly mínimo: um plug-in tao.stadiummod 9.9.9 e/ou o recurso stand_catalog.json.</summary>
    internal static void Emitir(string arquivo, bool plugin, byte[]? catalogo)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
        // The assembly is built in memory and written with the PE builders below, with no compiler
        // involved.
        var ab = new PersistedAssemblyBuilder(new AssemblyName(Path.GetFileNameWithoutExtension(arquivo)), typeof(object).Assembly);
        var mb = ab.DefineDynamicModule(Path.GetFileName(arquivo));
        if (plugin)
        {
            // A public sealed BasePlugin subclass carrying BepInPlugin with GUID tao.stadiummod
            // and version 9.9.9, so it presents as a copy of VallaNia.
            var tb = mb.DefineType("Falso.Plugin", TypeAttributes.Public | TypeAttributes.Sealed, typeof(BasePlugin));
            tb.SetCustomAttribute(new CustomAttributeBuilder(typeof(BepInPlugin).GetConstructor(new[] { typeof(string), typeof(string), typeof(string) })!,
                new object[] { "tao.stadiummod", "VallaNia", "9.9.9" }));
            // Load only returns.
            tb.DefineMethod("Load", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(void), Type.EmptyTypes)
                .GetILGenerator().Emit(OpCodes.Ret);
            tb.DefineDefaultConstructor(MethodAttributes.Public);
            tb.CreateType();
        }
        // GenerateMetadata yields the metadata, the IL stream and the field data that
        // ManagedPEBuilder needs.
        var md = ab.GenerateMetadata(out var il, out var campos);
        var recursos = new BlobBuilder();
        if (catalogo != null)
        {
            // A single public manifest resource at offset 0 of the resource blob.
            md.AddManifestResource(ManifestResourceAttributes.Public, md.GetOrAddString("stand_catalog.json"), default, 0);
            // Managed resources are stored as a 32-bit length followed by the bytes.
            recursos.WriteInt32(catalogo.Length);
            recursos.WriteBytes(catalogo);
        }
        // A library header. With plugin false, the file holds only the resource, as used for
        // TaoAtmosfera.dat in V15.
        var pe = new ManagedPEBuilder(PEHeaderBuilder.CreateLibraryHeader(), new MetadataRootBuilder(md), il, campos, managedResources: recursos);
        var saida = new BlobBuilder();
        pe.Serialize(saida);
        using var f = File.Create(arquivo);
        saida.WriteContentTo(f);
    }

    [Fact]
    public void V1_ConfigComTodosOsPadroesEEditadaValeNoProximoInicio()
    {
        var jogo = Jogo("v1");
        try
        {
            // The first start creates the config file with its defaults.
            var log = Rodar(jogo, "match 9210\nwait 0.5\nend\n", 16384);
            var cfg = Path.Combine(jogo, "BepInEx", "config", "tao.stadiummod.cfg");
            var lidos = new Dictionary<string, string>();
            string secao = "";
            // A small INI read: "[section]" lines set the prefix, and "key = value" lines outside
            // '#' comments become section.key.
            foreach (var l in File.ReadLines(cfg))
            {
                if (l.StartsWith('[')) secao = l.Trim('[', ']');
                else if (l.Contains(" = ") && !l.StartsWith('#')) lidos[secao + "." + l[..l.IndexOf(" = ")]] = l[(l.IndexOf(" = ") + 3)..];
            }
            // The full set must match exactly, so an added, removed or renamed default fails the
            // test.
            Assert.Equal(new Dictionary<string, string>
            {
                ["Dev.Diagnostico"] = "false", ["Desempenho.ModoLeve"] = "auto", ["Pecas.GanchosDePeca"] = "false",
                ["Compatibilidade.CederAoStadiumInjection"] = "true", ["Compatibilidade.CercaZeca"] = "true",
                ["Malha.RecorteDeCamera"] = "false", ["Malha.EsconderTetoDaCamera"] = "true", ["Malha.CameraAcimaDaMalha"] = "true",
                ["Malha.AjustarPlacas"] = "true", ["Malha.ForcarCampoDaReceita"] = "false", ["Malha.AcompanharCampoDoJogo"] = "true",
                ["Malha.RespeitarPlacasDoJogo"] = "true", ["Torcida.Publico"] = "jogo", ["Torcida.PisoPublico"] = "0.25",
                ["Torcida.MaxPorTribuna"] = "6000", ["Torcida.Densidade"] = "1", ["Torcida.TesteCamisa"] = "false",
                ["Torcida.Uniformizada"] = "true", ["Torcida.SempreNaMalha"] = "true", ["Entorno.Diagnostico"] = "false",
                ["Entorno.Abrasileirar"] = "false", ["Festa.Faixas"] = "true",
            }, lidos);
            foreach (var g in new[] { "gancho em GetStadiumSetup", "gancho em GetStadiumColouringData", "gancho em StadiumBuilder.Setup",
                         "gancho em CrowdController.BuildCrowd", "estádio montado (id 9210)" })
                Assert.Contains(g, log);
            // At 16384 MB there is no low-RAM warning.
            Assert.DoesNotContain("pouca RAM", log);

            // Three edited values must take effect on the next start.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("ModoLeve = auto", "ModoLeve = nao")
                .Replace("CercaZeca = true", "CercaZeca = false").Replace("GanchosDePeca = false", "GanchosDePeca = true"));
            // An empty script only starts the host, now at 8192 MB.
            log = Rodar(jogo, "", 8192);
            Assert.Contains("pouca RAM (8192 MB): o FM27 em partida 3D usa perto de 7 GB. Modo leve desligado", log);
            Assert.Contains("modo leve: desligado (ModoLeve = nao)", log);
            Assert.Contains("cerca do Jalvizo desligada (BepInEx/config/tao.stadiummod.cfg, Compatibilidade.CercaZeca)", log);
            // With GanchosDePeca on, the extra GetBestStand hook is installed.
            Assert.Contains("gancho em GetBestStand", log);
            // The edit is still in the file after the run, so the start did not write the default
            // back.
            Assert.Contains("GanchosDePeca = true", File.ReadAllText(cfg));
        }
        finally { Directory.Delete(jogo, true); }
    }

    [Fact]
    public void V2_GuardaAvisaCopiaExtraEVersaoErrada()
    {
        var jogo = Jogo("v2");
        try
        {
            var velho = Path.Combine(jogo, "BepInEx", "plugins", "Velho");
            Directory.CreateDirectory(velho);
            // A second copy of the game's own VallaNia.dll is placed in another plugin folder.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "plugins", "VallaNia.dll"), Path.Combine(velho, "VallaNia.dll"));
            var log = Rodar(jogo, "", 16384);
            Assert.Contains($"outra cópia do VallaNia em {velho}: apague essa pasta", log);
            // This case must give only the copy warning, not the wrong-version message.
            Assert.DoesNotContain("rodou o VallaNia", log);

            Directory.Delete(velho, true);
            var falso = Path.Combine(jogo, "BepInEx", "plugins", "Falso");
            // The copy is replaced by an emitted assembly with the same GUID but version 9.9.9.
            Emitir(Path.Combine(falso, "Falso.dll"), plugin: true, catalogo: null);
            log = Rodar(jogo, "", 16384);
            Assert.Contains($"rodou o VallaNia 9.9.9 (cópia antiga em {falso}) no lugar do 1.7.2", log);
            Assert.DoesNotContain("outra cópia", log);
        }
        finally { Directory.Delete(jogo, true); }
    }

    [Fact]
    public void V3_ReceitaEditaOSetupQueChegaAoEstadio()
    {
        var apagar = Receita(Ambiente.Pasta, "i6_v3", """
            {"Chave":"9230","Nome":"V3","Malha":"i6v3","Config":{
              "Stands":{"SeatColor":"1E3A8A","Layout":"no-ends","Slots":{"top":{"Capacity":12000,"Roof":false}}},
              "Stadium":{"Age":3,"Enclosed":true,"DigitalBoards":true},"Pitch":{"Heating":true,"Length":110}}}
            """, "i6v3", Assentos("topLeft", 700));
        try
        {
            // The game gives capacity 30000 and an empty topLeft. The recipe's mesh has 700 seats
            // there.
            var log = Ambiente.LogDurante(() => Ambiente.H.Executar("match 9230 capacity=30000 topLeft=0"));
            // The game's own setup line is logged before the recipe's edits.
            Assert.Contains("estádio 9230 (jogo): cap=30000 idade=20 fechado=0 gap=6.0 top=9000/20a/teto", log);
            Assert.Contains("torcida: 'topLeft' tem 700 assento(s) na malha 'i6v3' e o jogo dava 0; capacidade 700", log);
            // no-ends zeroes left and right, and the top slot becomes 12000 without a roof.
            Assert.Contains("estádio 9230 receita 'V3': 10 mudança(s): cap=30000 idade=3 fechado=1 gap=6.0 top=12000/20a/aberto " +
                "bottom=9000/20a/teto left=0/20a/aberto right=0/20a/aberto topLeft=700/20a/aberto", log);
            var s = P.Setup;
            Assert.Equal((12000, 0, 0, 0, 700), (s.topStandSetupInfo.capacity, s.topStandSetupInfo.hasRoof, s.leftStandSetupInfo.capacity, s.rightStandSetupInfo.capacity, s.topLeftStandSetupInfo.capacity));
            Assert.Equal((3, 1, 1), (s.stadiumAge, (int)s.isEnclosed, (int)s.hasDigitalAdHoardings));
            Assert.Equal(new Color(0x1E / 255f, 0x3A / 255f, 0x8A / 255f), s.primarySeatColor);
            // Heating is applied, but length stays at the game's 105 because the game already has
            // a pitch and forcing is off.
            Assert.Equal((1, 105f), (P.Campo.hasUnderSoilHeating, P.Campo.pitchLength));
            // O construtor montou com o setup editado.
            var b = P.Construtor;
            // The builder's stand attributes carry the edited values, so the edit reached
            // construction.
            Assert.Equal((12000, 700, 0), (b.TopStandAttributes.Capacity, b.TopLeftStandAttributes.Capacity, b.LeftStandAttributes.Capacity));
        }
        finally { Ambiente.H.Executar("end"); Apagar(apagar); }
    }

    [Fact]
    public void V4_CoresDaReceitaChegamAoJogoEHexRuimFicaODoJogo()
    {
        // The secondary colour "12345" has five digits and is rejected.
        var apagar = Receita(Ambiente.Pasta, "i6_v4", """{"Chave":"9240","Config":{"Stadium":{"PrimaryColor":"#112233","SecondaryColor":"12345"}}}""");
        try
        {
            // The match sets the game's own secondary colour to green, which must survive.
            Ambiente.H.Executar("match 9240 stadium2=#00FF00");
            Assert.Equal(new Color(0x11 / 255f, 0x22 / 255f, 0x33 / 255f), P.Cores.StadiumPrimaryColour);
            Assert.Equal(Color.green, P.Cores.StadiumSecondaryColour);
        }
        finally { Ambiente.H.Executar("end"); Apagar(apagar); }
    }

    [Fact]
    public void V5_CampoNeutroUsaAReceitaDaCasaDoMandante()
    {
        var apagar = Receita(Ambiente.Pasta, "i6_v5", """{"Chave":"9251","Nome":"Casa","Config":{"Stands":{"Slots":{"top":{"Capacity":15000}}}}}""");
        try
        {
            // Two matches record that team 90002 plays at home in 9251 and that 90001 was seen as
            // home team at 9252.
            foreach (var m in new[] { "match 9251 home=90002", "match 9252 home=90001" }) { Ambiente.H.Executar(m); Ambiente.H.Executar("end"); }
            // 90002 at 9252 is then judged neutral and gets the recipe of its own ground, 9251.
            var log = Ambiente.LogDurante(() => Ambiente.H.Executar("match 9252 home=90002"));
            Assert.Contains("estádio 9252: campo neutro (estádio (cap 30000) visto com o mandante 90001; receita da casa do mandante (estádio 9251); " +
                "League Group, competição 1, mandante 90002) -> '9251'", log);
            Assert.Contains("estádio 9252 (cap 30000): receita 'Casa' (campo neutro)", log);
            // The top slot's 15000 comes from the 9251 recipe.
            Assert.Equal(15000, P.Setup.topStandSetupInfo.capacity);
            // O dono de sempre do 9252 continua o 90001: de volta em casa não é neutro.
            Ambiente.H.Executar("end");
            log = Ambiente.LogDurante(() => Ambiente.H.Executar("match 9252 home=90001"));
            Assert.DoesNotContain("campo neutro", log);
            // 9000 is the game's own top capacity, with no recipe applied.
            Assert.Equal(9000, P.Setup.topStandSetupInfo.capacity);
        }
        finally { Ambiente.H.Executar("end"); Apagar(apagar); }
    }

    /// <summary>Outro plug-in (como a parte 002) que zera a tribuna right no setup depois do VallaNia.</summary>
    private static void ZerarRight(ref MatchStadiumSetup __result)
    {
        // Reads the setup info out of the result, zeroes right, and writes it back so the returned
        // result carries the zeroed stand.
        var s = __result.stadiumSetupInfo;
        s.rightStandSetupInfo.capacity = 0;
        __result.stadiumSetupInfo = s;
    }

    [Fact]
    public void V6_TribunaZeradaNoEstadioDaReceitaVoltaAntesDeMontar()
    {
        // Receita só com malha (sem Config): os assentos da malha também dão capacidade ao left zerado.
        var apagar = Receita(Ambiente.Pasta, "i6_v6", """{"Chave":"9260","Malha":"i6v6"}""", "i6v6", Assentos("left", 900));
        // A separate Harmony id lets finally remove only these patches.
        var h = new Harmony("i6.outro-plugin");
        try
        {
            // Patches the game's GetStadiumSetup with a postfix that zeroes right, standing in for
            // another plug-in.
            h.Patch(AccessTools.Method(typeof(FM.GamePlugin.Bindings.MarshallingWrappers.SI_Match_IPluginMatchInterface_NativeWrapper), "GetStadiumSetup"),
                postfix: new HarmonyMethod(typeof(SetupTests), nameof(ZerarRight)));
            var log = Ambiente.LogDurante(() => Ambiente.H.Executar("match 9260 capacity=30000 left=0"));
            Assert.Contains("torcida: 'left' tem 900 assento(s) na malha 'i6v6' e o jogo dava 0; capacidade 900", log);
            // The zeroed right stand goes back to the game's 4500 before the build. Left keeps the
            // 900 seats taken from the mesh.
            Assert.Contains("tribunas: o Setup recebeu 1 tribuna(s) zerada(s); devolvidas antes de montar: right 0->4500", log);
            Assert.Equal((4500, 900), (P.Construtor.RightStandAttributes.Capacity, P.Construtor.LeftStandAttributes.Capacity));
            // The right stand's object is active in the built stadium.
            Assert.True(Estadio.RightStand!.gameObject.activeSelf);
        }
        finally { h.UnpatchAll("i6.outro-plugin"); Ambiente.H.Executar("end"); Apagar(apagar); }
    }

    [Fact]
    public void V14_RepinturaDoEstadioEDesfeitaQuandoAReceitaMuda()
    {
        // The recipe sets a side colour for top, a concrete colour, a hidden bottom stand and a
        // dugout body colour.
        var apagar = Receita(Ambiente.Pasta, "i6_v14", """
            {"Chave":"9214","Config":{"Stands":{"Sides":{"top":"00FF00"},"ConcreteColor":"FF0000","Slots":{"bottom":{"Hidden":true}}},"Dugouts":{"BodyColor":"222222"}}}
            """);
        try
        {
            Ambiente.H.Executar("match 9214");
            // The repaint is checked only after a 6.5-second wait.
            Ambiente.H.Esperar(6.5f);
            // The first shared material of the top stand's seating and of the home dugout base.
            Material Assento() => Estadio.TopStand!.Find("Chairs_Seating")!.GetComponent<Renderer>()!.sharedMaterials[0]!;
            Material Banco() => Estadio.m_surroundsRoot!.transform.Find("Dugout_Home(Clone)/DugoutBase")!.GetComponent<Renderer>()!.sharedMaterials[0]!;
            Assert.Equal(Color.green, Assento().GetColor("_PrimerColor"));
            Assert.Equal(new Color(0x22 / 255f, 0x22 / 255f, 0x22 / 255f), Banco().GetColor("_BaseColor"));
            Assert.False(Estadio.BottomStand!.gameObject.activeSelf);
            // A cor de concreto vai só no concreto: os adereços do túnel ficam como o jogo fez.
            Color BaseDe(string peca) => Estadio.TopStand!.GetComponentsInChildren<Renderer>().Single(r => r.name == peca).sharedMaterials[0]!.GetColor("_BaseColor");
            Assert.Equal(Color.red, BaseDe("Concrete[c]_Base"));
            // Tunnel_Props keeps gray although it is part of the top stand.
            Assert.Equal(Color.gray, BaseDe("Tunnel_Props"));

            // Deleting the recipe mid-match and waiting 2.5 seconds lets the plug-in notice the
            // change. Apagar in finally then finds nothing to delete.
            var log = Ambiente.LogDurante(() => { Apagar(apagar); Ambiente.H.Esperar(2.5f); });
            Assert.Contains("(arquivos mudaram)", log);
            // Seat, dugout and bottom stand return to the game's values: primer 0.55 gray, base
            // 0.3 gray, and the bottom stand visible.
            Assert.Equal(new Color(0.55f, 0.55f, 0.55f), Assento().GetColor("_PrimerColor"));
            Assert.Equal(new Color(0.3f, 0.3f, 0.3f), Banco().GetColor("_BaseColor"));
            Assert.True(Estadio.BottomStand!.gameObject.activeSelf);
        }
        finally { Ambiente.H.Executar("end"); Apagar(apagar); }
    }

    [Fact]
    public void V15_PecaDaReceitaPorTribuna()
    {
        var jogo = Jogo("v15");
        try
        {
            var pasta = PastaNo(jogo);
            Directory.CreateDirectory(Path.Combine(jogo, "BepInEx", "config"));
            // The config is written before the first start, so the piece hooks are on from load.
            File.WriteAllText(Path.Combine(jogo, "BepInEx", "config", "tao.stadiummod.cfg"), "[Pecas]\nGanchosDePeca = true\n");
            var raiz = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(raiz, "002_FM27StadiumMod"))) raiz = Path.GetDirectoryName(raiz.TrimEnd('/'))!;
            // The stand catalogue is embedded as a resource in an assembly with no plugin, named
            // TaoAtmosfera.dat.
            Emitir(Path.Combine(pasta, "atmosfera", "TaoAtmosfera.dat"), plugin: false,
                File.ReadAllBytes(Path.Combine(raiz, "002_FM27StadiumMod", "res", "stand_catalog.json")));
            // Piece overrides are set for top and left only.
            Receita(pasta, "pecas", """{"Chave":"9215","Config":{"Stands":{"Slots":{"top":{"Peca":"Stand_Main_Large"},"left":{"Peca":"Stand_End_Large"}}}}}""");
            // "scene" dumps the built hierarchy, which the patterns below read.
            var log = Rodar(jogo, "match 9215 capacity=30000\nscene\nend\n", 16384);
            // The catalogue loaded from the embedded resource yields 7 GUIDs.
            Assert.Contains("GUIDs do catálogo FM27: 7", log);
            Assert.Contains("StandOverride tipo 0: Stand_Main_Large", log);
            // Sem receita o jogo daria Stand_Main_Medium (9000) e Stand_End_Small (4500).
            Assert.Matches(new Regex(@"TopStands\[Holder\][^\n]*\n\s*\+ Stand_Main_Large\n"), log);
            Assert.Matches(new Regex(@"LeftStands\[Holder\][^\n]*\n\s*\+ Stand_End_Large\n"), log);
            // topLeft has no override and gets Stand_Corner_Open.
            Assert.Matches(new Regex(@"TopLeftStands\[Holder\][^\n]*\n\s*\+ Stand_Corner_Open\n"), log);
        }
        finally { Directory.Delete(jogo, true); }
    }

    [Fact]
    public void V21_ModoLeveAutoComPoucaRamCortaATorcida()
    {
        var jogo = Jogo("v21");
        try
        {
            // The recipe has an empty Config and a mesh with 8000 seats on top, so the crowd comes
            // from the mesh.
            Receita(PastaNo(jogo), "leve", """{"Chave":"9221","Malha":"leve","Config":{}}""", "leve", Assentos("top", 8000));
            // 8192 MB with ModoLeve left at auto turns light mode on.
            var log = Rodar(jogo, "match 9221 capacity=30000\nwait 0.5\nscene\nend\n", 8192);
            Assert.Contains("modo leve: ligado (auto, RAM 8192 MB)", log);
            Assert.Contains("(regime leve ligado)", log);
            Assert.Contains("(público 50 %) da malha 'leve'", log);
            // Takes the number after "TopStands[Holder]=" in the crowd line.
            var topo = int.Parse(Regex.Match(log, @"torcida: \d+ pessoa\(s\) TopStands\[Holder\]=(\d+)/").Groups[1].Value);
            // The top crowd must land between 1000 and 3000, well below the mesh's 8000 seats.
            Assert.InRange(topo, 1000, 3000);
        }
        finally { Directory.Delete(jogo, true); }
    }
}
