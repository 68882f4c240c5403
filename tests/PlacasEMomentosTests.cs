/*
 * Issue 10 (FM27StadiumMod's LED boards R5, match moments R6, sponsors and flags R9) and issue 4
 * (GdiText): one test per job through the plug-in as the host joins it, then the rules they rest
 * on. Cenario writes the game data (two clubs with players, the home club's logo and adverts, the
 * next match), the config and the files a test needs, and takes them all away again.
 */
using FM27StadiumMod;
using UnityEngine;
using Xunit;

namespace Tests;

internal sealed class Cenario : IDisposable
{
    public const string Partida = "match 512 home=2012 away=2014 home1=#C81E1E home2=#FAC800 away1=#002878 away2=#FFFFFF";
    public static readonly Color32 Casa = new(200, 30, 30, 255);
    private static string Clubes => Path.Combine(SponsorLibrary.Dir, "clubs.txt");
    private readonly List<string> _feitos = new();
    private readonly string? _clubesAntes;
    private readonly bool _jogo;

    public Cenario(string? config = null, bool jogo = true, string clubes = "Aslanspor = Banco Verde; Kartal Su")
    {
        var h = Ambiente.H;
        _jogo = jogo;
        if (jogo)
        {
            var pasta = Path.Combine(h.Jogo, "i10");
            Directory.CreateDirectory(pasta);
            File.WriteAllBytes(Path.Combine(pasta, "12.png"), Png(64, 64, (x, y) => x < 32 ? Casa : new Color32(250, 200, 0, 255)));
            File.WriteAllBytes(Path.Combine(pasta, "12_a.png"), Png(512, 64, (x, y) => new Color32((byte)(x / 2), 100, 180, 255)));
            File.WriteAllBytes(Path.Combine(pasta, "12_b.png"), Png(512, 64, (x, y) => y < 32 ? new Color32(10, 10, 10, 255) : new Color32(240, 240, 240, 255)));
            string Elenco(int id0, string nome) => string.Join(",", Enumerable.Range(0, 12).Select(i =>
                $$"""{"id":{{id0 + i}},"name":"{{(i == 0 ? "Kaleci" : i == 11 ? "Yedek" : nome + i)}}","number":{{(i == 11 ? 20 : i + 1)}},"keeper":{{(i == 0 ? "true" : "false")}},"bench":{{(i == 11 ? "true" : "false")}}}"""));
            File.WriteAllText(Path.Combine(pasta, "dados.json"), $$"""
                {"user":22,"nations":[{"id":90,"name":"Türkiye","continent":"Europe","playable":true}],
                 "competitions":[{"id":300,"name":"Süper Lig","nation":90,"league":true,"teams":[22,24]}],
                 "clubs":[{"id":22,"team":2012,"name":"Aslanspor","short":"Aslan","nation":90,"logo":"12.png","adverts":["12_a.png","12_b.png"],"players":[{{Elenco(7000, "Oyuncu")}}]},
                          {"id":24,"team":2014,"name":"Kartalspor","short":"Kartal","nation":90,"players":[{{Elenco(8000, "Joueur")}}]}],
                 "nextMatch":{"home":24,"away":22,"date":"Sat 18 Oct","competition":300} }
                """);
            SI.Bindable.Loja.Carregar(Path.Combine(pasta, "dados.json"));
            // The studio's club directory reads the new store afresh (Restart waits 2 s between calls).
            Ambiente.H.Esperar(2.1f);
            ClubDirectory.Restart();
        }
        // The home club's sponsors come from clubs.txt unless a test asks otherwise, so no test
        // waits on the network for them.
        _clubesAntes = File.Exists(Clubes) ? File.ReadAllText(Clubes) : null;
        Directory.CreateDirectory(SponsorLibrary.Dir);
        File.WriteAllText(Clubes, clubes + "\n");
        if (config != null) Arquivo(ConfigStore.FilePath, System.Text.Encoding.UTF8.GetBytes(config));
        if (!jogo) return;
        // The club directory reads the new store (Restart waits 2 s between calls).
        h.Esperar(2.1f);
        ClubDirectory.Restart();
        h.Esperar(0.1f);
    }

    /// <summary>A file under the data folder (or at a full path), removed by Dispose.</summary>
    public void Arquivo(string caminho, byte[] bytes)
    {
        var f = Path.Combine(Plugin.DataDir, caminho);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        File.WriteAllBytes(f, bytes);
        _feitos.Add(f);
    }

    /// <summary>Waits (real time) until the library's 5-second rescan lists the file.</summary>
    public static void NaBiblioteca(string rel)
    {
        var ate = DateTime.UtcNow.AddSeconds(7);
        while (!SponsorLibrary.Files().Contains(rel) && DateTime.UtcNow < ate) Thread.Sleep(200);
        Assert.Contains(rel, SponsorLibrary.Files());
    }

    public void Dispose()
    {
        foreach (var f in _feitos) File.Delete(f);
        if (_clubesAntes != null) File.WriteAllText(Clubes, _clubesAntes); else File.Delete(Clubes);
        if (!_jogo) return;
        SI.Bindable.Loja.Descartar();
        Ambiente.H.Esperar(2.1f);
        ClubDirectory.Restart();
    }

    public static byte[] Png(int w, int h, Func<int, int, Color32> cor)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) px[y * w + x] = cor(x, y);
        t.SetPixels32(px);
        t.Apply();
        var png = t.EncodeToPNG();
        UnityEngine.Object.Destroy(t);
        return png;
    }

    /// <summary>A mono 16-bit WAV: a 200 Hz tone beating loud and soft every half second.</summary>
    public static byte[] Wav(int segundos)
    {
        const int taxa = 2000;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        int n = segundos * taxa;
        w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(taxa); w.Write(taxa * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(n * 2);
        for (int i = 0; i < n; i++) w.Write((short)((i % 1000 < 200 ? 20000 : 3000) * Math.Sin(2 * Math.PI * 200 * i / taxa)));
        return ms.ToArray();
    }

    public static IEnumerable<MeshRenderer> Objetos(string nome) =>
        UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.InstanceID).Where(r => r.name == nome);
    public static Texture? Tex(string nome) => Objetos(nome).FirstOrDefault()?.sharedMaterial?.GetTexture("_BaseMap");
    public static Color32[] Px(string nome) => ((Texture2D)Tex(nome)!).GetPixels32();
    public static bool Tem(Color32[] px, Color32 c) => px.Any(p => p.r == c.r && p.g == c.g && p.b == c.b);
    public static double Parte(Color32[] px, Color32 c) =>
        px.Count(p => Math.Abs(p.r - c.r) <= 1 && Math.Abs(p.g - c.g) <= 1 && Math.Abs(p.b - c.b) <= 1) / (double)px.Length;

    /// <summary>Frames until the condition holds (at most max seconds of game time).</summary>
    public static void Ate(Func<bool> cond, float max)
    {
        for (float t = 0; t < max && !cond(); t += 0.25f) Ambiente.H.Esperar(0.25f);
        Assert.True(cond());
    }
}

public class PlacasEMomentosTests
{
    private static readonly Color32 Amarelo = new(250, 200, 0, 255), Verde = new(0, 140, 60, 255);

    // The plug-in's assembly exists once the host has loaded it, before any test body names it.
    public PlacasEMomentosTests() => _ = Ambiente.H;

    [Fact]
    public void R5_AsPlacasLedPintamBeiraDoCampoArquibancadasECentroEMudamEntreQuadros()
    {
        var h = Ambiente.H;
        using var c = new Cenario("""
            {"experimental":true,"stadiums":{"512":{"ads":{"enabled":true,"variety":2,"seconds":2,"transition":"none",
              "texts":["BEM VINDOS"],"logos":["i10_a.png"],"pinned":["i10_p.png"],"library":["i10_Lib.png"],"gameAds":"always"}}}}
            """);
        c.Arquivo("ads/i10_a.png", Cenario.Png(96, 32, (x, y) => y is > 12 and < 20 ? new Color32(255, 255, 255, 255) : Cenario.Casa));
        c.Arquivo("ads/i10_p.png", Cenario.Png(64, 32, (x, y) => Amarelo));
        c.Arquivo("ads/library/i10_Lib.png", Cenario.Png(64, 32, (x, y) => Verde));
        var log = Ambiente.LogDurante(() =>
        {
            h.Executar(Cenario.Partida);
            Cenario.Ate(() => Cenario.Tex("Adboard_0")?.name == "FM27StadiumMod_Led0", 12);
            // Two board groups along the lines and on the stand hoardings; the centre board shows the league.
            var placas = Enumerable.Range(0, 30).Select(i => Cenario.Tex($"Adboard_{i}")!.name).ToList();
            Assert.Equal(new[] { "FM27StadiumMod_Led0", "FM27StadiumMod_Led1" }, placas.Distinct().OrderBy(x => x));
            Assert.All(Cenario.Objetos("StandAdboard"), r => Assert.StartsWith("FM27StadiumMod_Led", r.sharedMaterial!.GetTexture("_BaseMap")!.name));
            Assert.Equal("FM27StadiumMod_LeagueBoard", Cenario.Tex("Adboard_30")!.name);
            // A league name that is not Turkish keeps its plain I in capitals.
            Assert.Equal(LeagueBoard.Texture("PREMIER LEAGUE").GetPixels32(), LeagueBoard.Texture("Premier League").GetPixels32());
            Assert.Equal(new[] { "12_a", "12_b" }, AdBoards.GameAds.Select(t => t.name));
            h.Executar("kickoff");
            h.Esperar(0.5f);
            var antes = Cenario.Px("Adboard_0");
            h.Esperar(2.1f);
            Assert.NotEqual(antes, Cenario.Px("Adboard_0"));
            // Boards switched off (after the light show's re-apply at kick-off): the game's adverts come back.
            File.WriteAllText(ConfigStore.FilePath, File.ReadAllText(ConfigStore.FilePath).Replace("\"enabled\":true", "\"enabled\":false"));
            h.Esperar(2.5f);
            Assert.All(Enumerable.Range(0, 32).Select(i => Cenario.Tex($"Adboard_{i}")!).Concat(Cenario.Objetos("StandAdboard").Select(r => r.sharedMaterial!.GetTexture("_BaseMap")!)),
                t => Assert.StartsWith("12_", t.name));
            h.Executar("end");
        });
        Assert.Contains("1 pinned", log);
        Assert.Contains("Game adverts on LED: mode=always, competition=League, own content=True -> mixed", log);
    }

    [Fact]
    public void R6_OsMomentosDaPartidaPassamPelasPlacasEfeitosLuzesEPlacar()
    {
        var h = Ambiente.H;
        using var c = new Cenario("""
            {"stadiums":{"512":{"ads":{"enabled":true,"seconds":2,"pinned":["i10_p.png"],"goal":{"slogan":"VAMOS","seconds":6}},
              "stands":{"scoreboard":"left"}}}}
            """);
        c.Arquivo("ads/i10_p.png", Cenario.Png(64, 32, (x, y) => Amarelo));
        c.Arquivo("music/i10.wav", Cenario.Wav(16));
        Texture2D Placar() => (Texture2D)UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)
            .Select(r => r.sharedMaterial?.GetTexture("_BaseMap")).First(t => t?.name == "FM27StadiumMod_Scoreboard")!;
        IEnumerable<Light> Refletores() => UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l => l.name == "Floodlight");
        var log = Ambiente.LogDurante(() =>
        {
            h.Executar(Cenario.Partida);
            // Before kick-off: the floodlight show in the home colours, driven by the music.
            Cenario.Ate(() => Effects.ShowActive, 12);
            // The music file loads on a worker thread in real time, as in the game: each step lets some pass.
            Cenario.Ate(() => { Thread.Sleep(100); return GameObject.Find("FM27StadiumMod_Music")?.GetComponent<AudioSource>()?.isPlaying == true; }, 8);
            var brilhos = new HashSet<float>();
            for (int i = 0; i < 8; i++) { h.Esperar(0.15f); foreach (var l in Refletores()) brilhos.Add(l.intensity); }
            Assert.True(brilhos.Count > 4);
            h.Executar("kickoff");
            Assert.All(Refletores(), l => Assert.Equal(8f, l.intensity));
            var placar = Placar().GetPixels32();
            h.Executar("goal home Oyuncu9");
            Assert.True(GameObject.Find("FM27StadiumMod_Effects")!.transform.childCount >= 450);   // confetti
            h.Esperar(3.2f);
            // The scorer part of the goal animation stands on the home colour; the scoreboard shows 1-0.
            Assert.True(Cenario.Parte(Cenario.Px("Adboard_0"), Cenario.Casa) > 0.5);
            Assert.NotEqual(placar, Placar().GetPixels32());
            h.Esperar(3f);
            h.Executar("sub home");
            h.Esperar(1f);
            Assert.True(Cenario.Tem(Cenario.Px("Adboard_0"), new Color32(230, 40, 40, 255)));   // off
            h.Esperar(4f);
            Assert.True(Cenario.Tem(Cenario.Px("Adboard_0"), new Color32(40, 210, 70, 255)));   // on
            h.Executar("var");
            h.Esperar(5.2f);
            h.Executar("minute 85 +4");
            h.Esperar(1f);
            Assert.True(Cenario.Parte(Cenario.Px("Adboard_0"), new Color32(8, 8, 12, 255)) > 0.3);
            h.Esperar(12f);
            Assert.True(Cenario.Tem(Cenario.Px("Adboard_0"), Amarelo));   // the pinned sponsor
            h.Esperar(6.5f);
            h.Executar("final");
            h.Esperar(0.5f);
            h.Executar("end");
        });
        foreach (var linha in new[] { "Light show music: playing 16s", "Line-up on LED: 1 Kaleci, 2 Oyuncu1", "Kick-off",
                     "GOAL detected: home 1-0, scorer=10 Oyuncu9", "EventSubstitution: ids=7011,7010", "VAR check: EventVarPreDecisionWasItAGoal",
                     "VAR result: EventVarResultRefIsGoal", "Added time: +4 (minute 85)", "Sponsors on LED at 85'",
                     "Next match on LED at 85': Kartalspor - Aslanspor", "Final whistle", "Fireworks (1-0)" })
            Assert.Contains(linha, log);
    }

    [Fact]
    public void GoalWatcherContaSoAsSubidasDoPlacarEDisparaCadaEventoUmaVez()
    {
        var h = Ambiente.H;
        using var c = new Cenario();
        var ev = new List<string>();
        Action<bool, string> gol = (casa, quem) => ev.Add($"gol {casa} {quem}");
        Action inicio = () => ev.Add("inicio"), fim = () => ev.Add("fim");
        Action<bool, int, int> troca = (casa, sai, entra) => ev.Add($"troca {casa} {sai}>{entra}");
        Action<string> var = k => ev.Add(k), decisao = k => ev.Add(k);
        Action<int> acrescimo = m => ev.Add($"+{m}");
        GoalWatcher.Goal += gol; GoalWatcher.KickOff += inicio; GoalWatcher.FinalWhistle += fim; GoalWatcher.Substitution += troca;
        GoalWatcher.VarCheck += var; GoalWatcher.VarResult += decisao; GoalWatcher.AddedTime += acrescimo;
        try
        {
            // Straight after the start the controller has not settled and does not poll: the
            // MatchTick hook reports each event in the frame it happens.
            h.Executar(Cenario.Partida);
            h.Executar("kickoff");
            h.Executar("goal home Oyuncu9");
            Assert.Equal(1, GoalWatcher.HomeScore);
            h.Executar("sub home");
            h.Executar("var WasItAGoal RefIsNotGoalOffside");
            h.Esperar(5.2f);
            // The review took the goal back: the score falls without a goal event.
            Assert.Equal(0, GoalWatcher.HomeScore);
            h.Executar("goal away Joueur3");
            h.Executar("minute 45 +2");
            h.Esperar(0.5f);
            h.Executar("final");
        }
        finally
        {
            GoalWatcher.Goal -= gol; GoalWatcher.KickOff -= inicio; GoalWatcher.FinalWhistle -= fim; GoalWatcher.Substitution -= troca;
            GoalWatcher.VarCheck -= var; GoalWatcher.VarResult -= decisao; GoalWatcher.AddedTime -= acrescimo;
            h.Executar("end");
        }
        Assert.Equal(new[] { "inicio", "gol True 10 Oyuncu9", "troca True 7010>7011", "EventVarPreDecisionWasItAGoal",
            "EventVarResultRefIsNotGoalOffside", "gol False 4 Joueur3", "+2", "fim" }, ev);
    }

    [Fact]
    public void LedBoardMontaAListaPoeOFixoEntreOsItensETiraOsDesligados()
    {
        var h = Ambiente.H;
        using var c = new Cenario(jogo: false);
        foreach (var n in new[] { "a", "b", "c" }) c.Arquivo($"ads/i10_{n}.png", Cenario.Png(32, 32, (x, y) => Cenario.Casa));
        c.Arquivo("ads/i10_p.png", Cenario.Png(64, 32, (x, y) => Amarelo));
        var led = new LedBoard(0);
        led.Configure(new AdsConfig
        {
            Order = new[] { "logos", "texts", "clock" }, SideBySide = 2, Texts = new[] { "UM", " ", "DOIS" },
            Logos = new[] { "i10_a.png", "i10_b.png", "i10_c.png", "i10_p.png" }, Pinned = new[] { "i10_p.png" },
        });
        Assert.True(led.HasOwnContent);
        Assert.Equal(new[] { "i10_a.png", "i10_b.png", "i10_c.png", "UM", "DOIS", "clock", "i10_p.png" }, led.ItemNames);
        var fixos = led.PinnedFrames(6f);
        Assert.Equal(6f, Assert.Single(fixos).Seconds);

        // A listed or pinned file that is missing is no content of its own; a good one beside it is.
        led.Configure(new AdsConfig { Logos = new[] { "i10_falta.png" }, Pinned = new[] { "i10_sem.png" } });
        Assert.False(led.HasOwnContent);
        led.Configure(new AdsConfig { Logos = new[] { "i10_falta.png", "i10_a.png" } });
        Assert.True(led.HasOwnContent);

        // With one text, the pinned logo comes after every other item (the built-in sponsor included).
        led.Configure(new AdsConfig { Order = new[] { "texts" }, Texts = new[] { "UM" }, Pinned = new[] { "i10_p.png" }, Seconds = 1, Transition = "none" });
        var cores = new List<Color32>();
        for (int i = 0; i < 24; i++)
        {
            h.Esperar(0.25f);
            led.Render();
            var p = ((Texture2D)led.Texture).GetPixels32()[95 * 768 + 384];   // top LED row, middle
            if (cores.Count == 0 || !cores[^1].Equals(p)) cores.Add(p);
        }
        Assert.True(cores.Count >= 5);
        for (int i = 0; i < cores.Count; i++) Assert.Equal(i % 2 == 1, cores[i].Equals(Amarelo));

        var t = Enumerable.Range(0, 3).Select(i => (Texture)new Texture2D(2, 2) { name = $"t{i}" }).ToList();
        Assert.Equal(new[] { "t0", "t2" }, LedBoard.WithoutOff(t, new[] { 1 }).Select(x => x.name));
        Assert.Equal(3, LedBoard.WithoutOff(t, null).Count);
    }

    [Fact]
    public void AdBoardsAchaAsPlacasOCentroEAsArquibancadasEDevolveOQueEraDoJogo()
    {
        var h = Ambiente.H;
        using var c = new Cenario();
        var log = Ambiente.LogDurante(() => { h.Executar(Cenario.Partida); h.Esperar(2.5f); });
        try
        {
            var jogo = Enumerable.Range(0, 32).Select(i => Cenario.Tex($"Adboard_{i}")!).Concat(Cenario.Objetos("StandAdboard").Select(r => r.sharedMaterial!.GetTexture("_BaseMap")!)).ToList();
            var st = UnityEngine.Object.FindFirstObjectByType<FM.Graphics.StadiumBuilder.Stadium>()!;
            var um = new Texture2D(8, 8) { name = "i10_um" };
            var dois = new Texture2D(8, 8) { name = "i10_dois" };
            log = Ambiente.LogDurante(() => AdBoards.Apply(st, new AdsConfig(), new List<Texture> { um, dois }));
            Assert.Contains("LED targets: 32 pitch-side board materials, 4 stand hoarding materials", log);
            Assert.Contains("Centre board: 2 board(s) on the far touchline (side from dugouts, 2 dugouts)", log);
            Assert.Equal(new[] { "12_a", "12_b" }, AdBoards.GameAds.Select(t => t.name));
            // Bands of neighbours: the first half of the boards carries the first texture; the
            // centre board is left alone; the stand hoardings start one texture further on.
            Assert.Equal("i10_um", Cenario.Tex("Adboard_0")!.name);
            Assert.Equal("i10_dois", Cenario.Tex("Adboard_29")!.name);
            Assert.True(AdBoards.IsCentre(Cenario.Objetos("Adboard_30").First().sharedMaterial));
            Assert.Equal(jogo[30], Cenario.Tex("Adboard_30"));
            Assert.Equal("i10_dois", Cenario.Objetos("StandAdboard").First().sharedMaterial!.GetTexture("_BaseMap")!.name);
            AdBoards.Restore();
            var agora = Enumerable.Range(0, 32).Select(i => Cenario.Tex($"Adboard_{i}")!).Concat(Cenario.Objetos("StandAdboard").Select(r => r.sharedMaterial!.GetTexture("_BaseMap")!)).ToList();
            Assert.Equal(jogo, agora);
        }
        finally { h.Executar("end"); }
    }

    [Fact]
    public void BoardTextEGoalWordsFalamALinguaDoPaisDoClube()
    {
        Assert.Equal("TOR", GoalWords.For("Deutschland"));
        Assert.Equal("GOLO", GoalWords.For("Portugal"));
        Assert.Equal("GOOOOL", GoalWords.For("Türkiye"));
        Assert.Equal("GOOOOL", GoalWords.For("Atlântida"));
        var (pais, copa) = (ClubDirectory.User.Nation, SeatColorOverride.Competition);
        try
        {
            ClubDirectory.User.Nation = "Österreich";
            SeatColorOverride.Competition = SI.Match.CompetitionType.League;
            Assert.Equal("STARTELF", BoardText.T("İLK 11"));
            Assert.Equal("TOR", GoalWords.Auto);
            ClubDirectory.User.Nation = "Türkiye";
            Assert.Equal("İLK 11", BoardText.T("İLK 11"));
            // Branded competitions speak English; unknown captions pass through, formatted.
            SeatColorOverride.Competition = SI.Match.CompetitionType.Cup;
            Assert.Equal("+3 MIN ADDED", BoardText.T("+{0} DK UZATMA", 3));
            Assert.Equal("ABC 7", BoardText.T("ABC {0}", 7));
            Assert.Null(BoardText.T(null));
        }
        finally { (ClubDirectory.User.Nation, SeatColorOverride.Competition) = (pais, copa); }
    }

    [Fact]
    public void GdiTextDaUmaMascaraQueCresceComOTextoEMudaComEle()
    {
        static int Tinta(GdiText.Mask m) => Enumerable.Range(0, m.W).Count(x => Enumerable.Range(0, m.H).Any(y => m.A[y * m.W + x] > 0));
        var um = GdiText.Render("H", "Bahnschrift", 700, 24)!;
        var tres = GdiText.Render("HHH", "Bahnschrift", 700, 24)!;
        Assert.True(Tinta(tres) > 2 * Tinta(um));
        var ab = GdiText.Render("AB", "Bahnschrift", 700, 24)!;
        var cd = GdiText.Render("CD", "Bahnschrift", 700, 24)!;
        Assert.NotEqual(ab.A, cd.A);
        Assert.Null(GdiText.Render("", "Bahnschrift", 700, 24));
    }
}
