/*
 * Issue 9, the stadium studio config in the match (part 002, jobs R1-R4), each through the plug-in
 * as the host loads it: the config file in the data folder, a match, the log, the built scene and
 * the files the plug-in writes. Every test ends its match and removes its config file.
 */
using System.Text.Json;
using FM.Graphics.StadiumBuilder;
using FM27StadiumMod;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The studio's data folder, its config file and waiting on the log.</summary>
public static class Estudio
{
    /// <summary>
    /// Both paths come from the loaded plug-in itself, so the tests use whatever folder it chose;
    /// R1 checks that this folder ends in SyveRia/VallaNia/atmosfera.
    /// </summary>
    public static string Dados => Plugin.DataDir;
    public static string Arquivo => ConfigStore.FilePath;
    /// <summary>
    /// The time starts at class load and moves forward one second on each Gravar. Each written file
    /// therefore gets a later write time than the one before, even when two writes fall within the
    /// same real second.
    /// </summary>
    private static DateTime _hora = DateTime.UtcNow;

    /// <summary>Writes the config file with a write time of its own, so Poll sees every edit.</summary>
    public static void Gravar(string json)
    {
        // Test strings use single quotes for readability, and every ' becomes " here, so no value
        // written through Gravar may contain an apostrophe.
        File.WriteAllText(Arquivo, json.Replace('\'', '"'));
        File.SetLastWriteTimeUtc(Arquivo, _hora = _hora.AddSeconds(1));
    }

    /// <summary>
    /// Poll runs right after the delete, so the store takes in the removal before the next test
    /// writes its own file.
    /// </summary>
    public static void Apagar() { File.Delete(Arquivo); ConfigStore.Poll(); }

    /// <summary>Runs frames (at most max seconds) until the log shows the text; the log meanwhile.</summary>
    public static string Ate(string trecho, float max)
    {
        // Only text past this length counts, so a matching line from an earlier match cannot end
        // the wait early.
        var antes = Ambiente.Log.Length;
        // Frames run in half-second steps: with max 12 that is at most 24 waits. The loop stops as
        // soon as the text shows; if it never does, Ate just returns the log without failing.
        for (float t = 0; t < max && !Ambiente.Log[antes..].Contains(trecho); t += 0.5f) Ambiente.H.Esperar(0.5f);
        return Ambiente.Log[antes..];
    }

    /// <summary>
    /// The Stadium component sits on the current match's builder, so this is usable only between a
    /// test's match command and its end.
    /// </summary>
    public static Stadium Estadio => global::Jogo.Partida.Atual!.Construtor.GetComponent<Stadium>()!;
    /// <summary>
    /// A missing child path or renderer ends in a NullReferenceException rather than a null result,
    /// because the ! operators only silence the compiler.
    /// </summary>
    public static Material Mat(Transform t, string caminho, int i = 0) => t.Find(caminho)!.GetComponent<MeshRenderer>()!.sharedMaterials[i]!;
}

public class EstudioConfigTests
{
    /// <summary>
    /// Touching Ambiente.H starts the shared host on whichever test runs first, so every test finds
    /// the plug-ins loaded.
    /// </summary>
    public EstudioConfigTests() { _ = Ambiente.H; }

    [Fact]
    public void R1_CarregaPastaConfigGanchosEControladorOculto()
    {
        // The whole log since load is read, because these lines are written once when the plug-in
        // loads.
        var log = Ambiente.Log;
        Assert.True(Directory.Exists(Estudio.Dados));
        Assert.EndsWith(Path.Combine("SyveRia", "VallaNia", "atmosfera"), Estudio.Dados);
        Assert.Contains($"Stadium config: {Estudio.Arquivo} (", log);
        foreach (var g in new[] { "Match3DBuilder.Initialise", "StadiumAPI.Initialise", "GetStadiumSetup", "GetStadiumColouringData" })
            Assert.Contains("Hooked " + g, log);
        // The controller's object must be named FM27StadiumMod and flagged HideAndDontSave: hidden
        // from the hierarchy and never saved.
        var c = UnityEngine.Object.FindFirstObjectByType<StadiumController>()!;
        Assert.Equal("FM27StadiumMod", c.gameObject.name);
        Assert.Equal(HideFlags.HideAndDontSave, c.gameObject.hideFlags);
    }

    [Fact]
    public void R2_CoresETribunasDaConfigChegamAoSetupEORegistroAnota()
    {
        // Stadium 9201 gets a scale of 36000 against the game's total, the no-ends layout, and a
        // top slot with its own capacity, age and roof. The bottom slot only flags renovation.
        Estudio.Gravar("{'stadiums':{'9201':{'stands':{'seatColor':'#FFD700','seatSecondaryColor':'#000080','layout':'no-ends','scale':36000,'seatsOnly':true," +
            "'slots':{'top':{'capacity':15000,'age':3,'roof':false},'bottom':{'renovation':true}}}}}}");
        try
        {
            // capacity=30000 is the game's own total that the scale is measured against; home=7201
            // must reach the registry as HomeTeamId.
            var log = Ambiente.LogDurante(() => Ambiente.H.Executar("match 9201 capacity=30000 home=7201"));
            Assert.Contains("Stand layout 'no-ends'", log);
            var b = global::Jogo.Partida.Atual!.Construtor;
            // The builder got the edited setup: scaled, ends emptied, the top slot's own values.
            Assert.Equal((15000, 3, false), (b.m_topStand.Capacity, b.m_topStand.Age, b.m_topStand.HasRoof));
            // The no-ends layout leaves the left and right slots at zero capacity.
            Assert.Equal((0, 0), (b.m_leftStand.Capacity, b.m_rightStand.Capacity));
            Assert.True(b.m_bottomStand.UnderRenovation);
            // Bottom has no capacity of its own in the entry, so it takes the game's 9000 scaled
            // by 36000/30000 = 1.2. Top's own 15000 is left unscaled.
            Assert.Equal(10800, b.m_bottomStand.Capacity);   // 9000 × 36000/30000
            var assentos = Estudio.Mat(Estudio.Estadio.BottomStand!, "Chairs_Seating");
            // #FFD700 is (255, 215, 0)/255, and 215/255 ≈ 0.8431, so CorIgual's 0.002 tolerance is
            // needed against 0.843.
            Assert.Equal(new Color(1, 0.843f, 0), assentos.GetColor("_ColorA"), new CorIgual());
            Assert.Equal(new Color(0, 0, 0.502f), assentos.GetColor("_ColorB"), new CorIgual());
            // The registry keeps the game's own setup and the home team.
            using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(Estudio.Dados, "stadiums_seen.json")));
            // Single fails if the registry holds 9201 twice or not at all.
            var r = j.RootElement.EnumerateArray().Single(e => e.GetProperty("Id").GetInt32() == 9201);
            // The registry keeps the game's 30000 and 9000, not the edited 36000 or 15000.
            Assert.Equal(30000, r.GetProperty("Capacity").GetInt32());
            Assert.Equal(9000, r.GetProperty("Stands").GetProperty("top").GetProperty("Capacity").GetInt32());
            Assert.Equal(7201, r.GetProperty("HomeTeamId").GetInt32());
            Assert.True(r.GetProperty("IsUserHome").GetBoolean());
        }
        finally { Ambiente.H.Executar("end"); Estudio.Apagar(); }

        // A registry file with one entry the plug-in cannot read is kept as it is, not written over.
        const string registro = """[{"Id":9299,"Name":"Eski Ev","Seen":40},{"Id":9298,"Capacity":"42,785"}]""";
        // Set inside the setup lambda, which knows the separate host's game folder, and read after
        // the run.
        string arquivo = "";
        using var h = new HostSeparado("registro", "", j =>
        {
            arquivo = Path.Combine(j.Jogo, "BepInEx", "plugins", "SyveRia", "VallaNia", "atmosfera", "stadiums_seen.json");
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
            // The second entry holds Capacity as the string "42,785" where the registry has a
            // number, which is the read error expected below.
            File.WriteAllText(arquivo, registro);
        });
        h.Executar("match 9201 home=7201", "end");
        // The error is logged, and the file still holds exactly the text laid down.
        Assert.Contains("stadiums_seen.json: The JSON value could not be converted", h.Saida);
        Assert.Equal(registro, File.ReadAllText(arquivo));
    }

    [Fact]
    public void R3_ConfigVaiAoEstadioVivoEVoltaNaEdicao()
    {
        // The club entry is written first beside the stadium's own entry and then alone, so it
        // shows what applies once the stadium entry is gone.
        const string clube = "'club:93010/9301':{'stands':{'roofText':'CLUBE','roofTextMode':'front'},'effects':{'lightShow':false}}";
        const string estadio = "'9301':{" +
            "'pitch':{'pattern':'stripes','count':10,'intensity':3,'lineColor':'#FF0000','surface':'artificial','surround':'track'}," +
            "'stands':{'color':'#FF0000','concreteColor':'#00FF00','roofColor':'#0000FF','roofText':'ARENA','roofTextMode':'roof','seatText':'GOL'," +
            "'flags':'team','flagPoles':true,'bigFlag':true,'scoreboard':'left','slots':{'topLeft':{'hidden':true},'left':{'renovation':true}}}," +
            "'dugouts':{'seatColors':['#FFFF00'],'style':'box'},'lighting':{'kelvin':3000,'intensity':150,'sun':50},'effects':{'lightShow':false}}";
        // '*' sets roofColor #010203 for every stadium. The roof checked below is the stadium
        // entry's blue, so the stadium's own entry wins over '*'.
        Estudio.Gravar("{'stadiums':{'*':{'stands':{'roofColor':'#010203'}}," + clube + "," + estadio + "}}");
        // A light show an earlier match left running owns the lamps until it ends.
        Effects.StopLightShow();
        try
        {
            Ambiente.H.Executar("match 9301 capacity=30000 home=9301");
            // Waits up to 12 s for the config to reach the live stadium; the returned log holds
            // the lines asserted next.
            var log = Estudio.Ate("Applied config to stadium 9301", 12);
            Assert.Contains("Roofs: tint/sign applied", log);
            Assert.Contains("Seat text 'GOL' on top", log);
            var s = Estudio.Estadio;
            // The pitch material is read once and kept, so the later checks see restores made to
            // this same material.
            var campo = s.GetComponentInChildren<DynamicPitch>()!.PitchMaterial!;
            Assert.Equal("FM27StadiumMod_Pattern_stripes", campo.GetTexture("_PitchPatternOverlay")!.name);
            Assert.Equal(3f, campo.GetFloat("_PitchPatternIntensity"));
            Assert.Equal(Color.red, campo.GetColor("_LineColor"));
            // Surface 'artificial' swaps the base map; after restore the natural ryegrass map is
            // back.
            Assert.Equal("T_SDM_GEN_Pitch_Artificial_Hybrid_COL", campo.GetTexture("_BaseMap")!.name);
            Assert.Equal(Color.red, Estudio.Mat(s.TopStand!, "Chairs_Seating").GetColor("_PrimerColor"));
            // concreteColor lands on the seat renderer's second material slot, and roofColor on
            // the roof panel.
            Assert.Equal(Color.green, Estudio.Mat(s.TopStand!, "Chairs_Seating", 1).GetColor("_BaseColor"));
            Assert.Equal(Color.blue, Estudio.Mat(s.TopStand!, "Roof/Roof_Panel").GetColor("_BaseColor"));
            // 'hidden' on the topLeft slot deactivates that stand's object; restore turns it back
            // on.
            Assert.False(s.TopLeftStand!.gameObject.activeSelf);
            // Cadeira's material _ColorA takes the first of dugouts.seatColors.
            var cadeira = Cadeira(s);
            Assert.Equal(new Color(1, 1, 0), cadeira.GetColor("_ColorA"));
            // roofText builds a mesh child under the top stand; a vertex count above zero shows
            // letters were made.
            var letras = s.TopStand!.Find("FM27StadiumMod_RoofText")!.GetComponent<MeshFilter>()!.sharedMesh!;
            Assert.True(letras.vertexCount > 0);
            // Parts the plug-in adds carry the FM27StadiumMod_ prefix, and more than ten of them
            // sit under the left stand.
            Assert.True(s.LeftStand!.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("FM27StadiumMod_")) > 10);
            // With intensity 150 and sun 50 the pair is (12, 0.6), i.e. 8 × 1.5 and 1.2 × 0.5
            // against the (8, 1.2) checked after restore.
            Assert.Equal((12f, 0.6f), Luzes(s));

            // The stadium's own entry goes: everything comes back, and the club's entry applies.
            Estudio.Gravar("{'stadiums':{" + clube + "}}");
            // Three seconds of frames let the plug-in see the new write time, restore, and apply
            // the club entry.
            log = Ambiente.LogDurante(() => Ambiente.H.Esperar(3));
            Assert.Contains("Restored", log);
            Assert.Contains("Applied config to stadium 9301", log);
            Assert.True(s.TopLeftStand!.gameObject.activeSelf);
            // These are the game's own values, which come back once the stadium entry is removed.
            Assert.Equal(new Color(0.55f, 0.55f, 0.55f), Estudio.Mat(s.TopStand!, "Chairs_Seating").GetColor("_PrimerColor"));
            Assert.Equal(new Color(0.75f, 0.75f, 0.78f), Estudio.Mat(s.TopStand!, "Roof/Roof_Panel").GetColor("_BaseColor"));
            Assert.Equal("T_SDM_GEN_Pitch_Natural_Ryegrass_COL", campo.GetTexture("_BaseMap")!.name);
            // Only the yellow's absence is checked; the chair's default colour is not pinned.
            Assert.NotEqual(new Color(1, 1, 0), cadeira.GetColor("_ColorA"));
            Assert.Equal((8f, 1.2f), Luzes(s));
            // Single: applying the club's roofText leaves one roof text object, not a second
            // beside the first.
            Assert.Single(s.TopStand!.GetComponentsInChildren<Transform>(), t => t.name == "FM27StadiumMod_RoofText");
            // Under the club entry, no prefixed part stays on the left stand.
            Assert.DoesNotContain(s.LeftStand!.GetComponentsInChildren<Transform>(), t => t.name.StartsWith("FM27StadiumMod_"));

            // The entry comes back and builds again; removed with no other entry left, all it built goes.
            Estudio.Gravar("{'stadiums':{" + estadio + "}}");
            // Ate does not assert, so if the text never shows within 6 s, the checks after it fail
            // instead.
            Estudio.Ate("Applied config to stadium 9301", 6);
            Assert.Equal(Color.green, Estudio.Mat(s.TopStand!, "Chairs_Seating", 1).GetColor("_BaseColor"));
            // Vestidos counts across the whole scene, inactive objects included, so hidden
            // dressing parts still count.
            Assert.True(Vestidos() > 10);
            // An empty stadiums object leaves no entry at all, not even the club's.
            Estudio.Gravar("{'stadiums':{}}");
            Assert.Contains("Restored", Ambiente.LogDurante(() => Ambiente.H.Esperar(3)));
            Assert.NotEqual(Color.green, Estudio.Mat(s.TopStand!, "Chairs_Seating", 1).GetColor("_BaseColor"));
            Assert.Equal(0, Vestidos());
        }
        finally { Ambiente.H.Executar("end"); Estudio.Apagar(); }
    }

    private static Material Cadeira(Stadium s)
    {
        // Children are taken in order: the first whose name starts with Dugout, then its first
        // child starting DugoutChair. First throws if either is missing.
        var banco = s.transform.Find("PitchSurrounds[Holder]")!.Cast<Transform>().First(t => t.name.StartsWith("Dugout"));
        return banco.Cast<Transform>().First(t => t.name.StartsWith("DugoutChair")).GetComponent<MeshRenderer>()!.sharedMaterials[0]!;
    }

    /// <summary>The dressing parts in the scene.</summary>
    private static int Vestidos() => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
        .Count(t => t.name == "FM27StadiumMod_Dress");

    /// <summary>A floodlight's intensity and the sun's.</summary>
    private static (float, float) Luzes(Stadium s)
    {
        // Passing true includes inactive lights. The first Spot light stands for the floodlights,
        // and the sun is found by the name Sun.
        var l = s.GetComponentsInChildren<Light>(true);
        // Rounding to two places lets the callers compare exactly with literals such as 12f and
        // 0.6f.
        return ((float)Math.Round(l.First(x => x.type == LightType.Spot).intensity, 2), (float)Math.Round(l.First(x => x.name == "Sun").intensity, 2));
    }

    [Fact]
    public void R4_DumpsAutomaticosEPesquisaDoEstadio()
    {
        // The test relies on AutoDumpStadium being on in the host's config file for the studio
        // plug-in.
        Assert.Contains("AutoDumpStadium = true", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "fm27.stadiummod.cfg")));
        // Going one second back keeps a dump written in the same second as the start. DateTime.Now
        // is local time, as GetLastWriteTime returns.
        var inicio = DateTime.Now.AddSeconds(-1);
        try
        {
            Ambiente.H.Executar("match 9401 capacity=20000");
            // Waits up to 24 s for the research dump; the stadium and seats dump lines are
            // expected in the same stretch of log.
            var log = Estudio.Ate("Research dump written", 24);
            Assert.Contains("Stadium dump written", log);
            Assert.Contains("[seats] data dump written", log);
            // The newest stadium_*.txt by write time is taken, so older dumps from earlier matches
            // are passed over; the next assert checks it belongs to this test.
            var dump = Directory.GetFiles(Path.Combine(Estudio.Dados, "dumps"), "stadium_*.txt").MaxBy(File.GetLastWriteTime)!;
            Assert.True(File.GetLastWriteTime(dump) >= inicio);
            Assert.Contains("hierarchy dump (auto-settled)", File.ReadAllText(dump));
            var pesquisa = File.ReadAllText(Path.Combine(Estudio.Dados, "research_9401.txt"));
            Assert.Contains("# research dump stadium 9401", pesquisa);
            Assert.Contains("MatchLights/Floodlight type=Spot", pesquisa);
            Assert.NotEmpty(Directory.GetFiles(Estudio.Dados, "research_seats_*.txt"));
        }
        finally { Ambiente.H.Executar("end"); }
    }
}

/// <summary>Colours equal to three decimals.</summary>
public sealed class CorIgual : IEqualityComparer<Color>
{
    /// <summary>
    /// Each of the four channels must lie within 0.002, so 0.502 matches 128/255 ≈ 0.50196.
    /// </summary>
    public bool Equals(Color a, Color b) => Math.Abs(a.r - b.r) < 2e-3f && Math.Abs(a.g - b.g) < 2e-3f && Math.Abs(a.b - b.b) < 2e-3f && Math.Abs(a.a - b.a) < 2e-3f;
    /// <summary>
    /// Every colour hashes to 0, so a hash never separates two colours that Equals calls close; any
    /// hashed lookup falls through to Equals.
    /// </summary>
    public int GetHashCode(Color c) => 0;
}
