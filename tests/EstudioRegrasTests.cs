/*
 * Issue 9, the rules the studio config jobs rest on: ConfigStore's lookup order, colour parsing and
 * reload on change; StandLayout's stages; the pitch pattern texture and the pitch plan; the
 * registry's choice of the user's home ground. They call the plug-in's classes as the shared host
 * loaded them.
 */
using FM27StadiumMod;
using SI.Match;
using UnityEngine;
using Xunit;

namespace Tests;

public class EstudioRegrasTests
{
    // The host (and the studio's DLL as the chainloader loads it) before any method names its types.
    public EstudioRegrasTests() { _ = Ambiente.H; }

    [Fact]
    public void ConfigStore_ProcuraOProprioIdDepoisOClubeDepoisAEstrela()
    {
        Estudio.Gravar("{'stadiums':{'*':{'lighting':{'kelvin':1}},'9501':{'lighting':{'kelvin':2}},'club:95020/9502':{'lighting':{'kelvin':3}}}}");
        try
        {
            Assert.True(ConfigStore.Poll());
            StadiumRegistry.NoteHomeTeam(9501, 9502);   // its own entry beats its club's
            StadiumRegistry.NoteHomeTeam(9502, 9502);   // the club key's team
            StadiumRegistry.NoteHomeTeam(9503, 95020);  // the club key's club
            StadiumRegistry.NoteHomeTeam(9504, 4444);   // a club without an entry
            var ids = new[] { 9501, 9502, 9503, 9504, 9505 };
            Assert.Equal(new int?[] { 2, 3, 3, 1, 1 }, ids.Select(i => ConfigStore.For(i)?.Lighting?.Kelvin));
            Assert.Equal(new[] { true, true, true, false, false }, ids.Select(ConfigStore.HasOwn));
            Estudio.Gravar("{'stadiums':{'9501':{}}}");
            ConfigStore.Poll();
            Assert.NotNull(ConfigStore.For(9501));
            Assert.Null(ConfigStore.For(9504));   // no "*": the game's own stadium
        }
        finally { Estudio.Apagar(); }
    }

    [Theory]
    [InlineData("#FF8000", true, 1, 0.502, 0, 1)]
    [InlineData(" 80ff8000 ", true, 1, 0.502, 0, 0.502)]
    [InlineData("00FF00", true, 0, 1, 0, 1)]
    [InlineData("#FF800", false, 0, 0, 0, 0)]
    [InlineData("#GG0000", false, 0, 0, 0, 0)]
    [InlineData("", false, 0, 0, 0, 0)]
    [InlineData(null, false, 0, 0, 0, 0)]
    public void ConfigStore_LeCoresRGBeARGB(string? hex, bool ok, double r, double g, double b, double a)
    {
        Assert.Equal(ok, ConfigStore.TryColor(hex!, out var c));
        Assert.Equal(new Color((float)r, (float)g, (float)b, (float)a), c, new CorIgual());
    }

    [Fact]
    public void ConfigStore_RecarregaSoQuandoOArquivoMuda()
    {
        Estudio.Gravar("{'stadiums':{'9601':{}}}");
        try
        {
            Assert.True(ConfigStore.Poll());
            int v = ConfigStore.Version;
            Assert.False(ConfigStore.Poll());
            // A half-written file is logged and the config in force stays.
            var log = Ambiente.LogDurante(() => { Estudio.Gravar("{'stadiums':{"); Assert.False(ConfigStore.Poll()); });
            Assert.Contains("not read", log);
            Assert.True(ConfigStore.HasOwn(9601));
            Assert.Equal(v, ConfigStore.Version);
            // Names are read in any case.
            Estudio.Gravar("{'Stadiums':{'9602':{'Stands':{'SeatColor':'#010101'}}}}");
            Assert.True(ConfigStore.Poll());
            Assert.Equal(v + 1, ConfigStore.Version);
            Assert.False(ConfigStore.HasOwn(9601));
            Assert.Equal("#010101", ConfigStore.For(9602)!.Stands!.SeatColor);
        }
        finally { Estudio.Apagar(); }
        Assert.Empty(ConfigStore.Current.Stadiums);
    }

    private static StadiumSetupInfo Setup(int cantos)
    {
        StandSetupInfo T(int c) => new() { capacity = c, age = 10, hasRoof = 1 };
        return new StadiumSetupInfo
        {
            stadiumID = 1, stadiumCapacity = 27000 + 4 * cantos,
            topStandSetupInfo = T(9000), botStandSetupInfo = T(9000), leftStandSetupInfo = T(4500), rightStandSetupInfo = T(4500),
            topLeftStandSetupInfo = T(cantos), topRightStandSetupInfo = T(cantos), bottomLeftStandSetupInfo = T(cantos), bottomRightStandSetupInfo = T(cantos),
        };
    }

    private static int[] Caps(StadiumSetupInfo s) => new[] { s.topStandSetupInfo, s.botStandSetupInfo, s.leftStandSetupInfo, s.rightStandSetupInfo,
        s.topLeftStandSetupInfo, s.topRightStandSetupInfo, s.bottomLeftStandSetupInfo, s.bottomRightStandSetupInfo }.Select(t => t.capacity).ToArray();

    [Theory]
    [InlineData("default", "")]
    [InlineData(" No-Ends ", "2 3")]
    [InlineData("two-stands", "2 3 4 5 6 7")]
    [InlineData("three-stands", "3 5 7")]
    [InlineData("one-stand", "1 2 3 4 5 6 7")]
    [InlineData("oval", "")]
    public void StandLayout_LayoutEsvaziaAsTribunasDaLista(string layout, string vazias)
    {
        var s = Setup(1000);
        var log = Ambiente.LogDurante(() => StandLayout.Apply(ref s, new StandsConfig { Layout = layout }));
        var zero = vazias.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToHashSet();
        Assert.Equal(Caps(Setup(1000)).Select((c, i) => zero.Contains(i) ? 0 : c), Caps(s));
        Assert.Equal(layout == "oval", log.Contains("unknown stand layout 'oval'"));
    }

    [Fact]
    public void StandLayout_AssentosEscalaLayoutESlotsNestaOrdem()
    {
        var s = Setup(0);
        var cfg = new StandsConfig
        {
            SeatsOnly = true, Scale = 60000, Layout = "no-ends",
            Slots = new() { ["left"] = new() { Capacity = 5000 }, ["top"] = new() { Capacity = -3, Age = 2, Roof = false, Renovation = true } },
        };
        Assert.True(StandLayout.Apply(ref s, cfg));
        Assert.Equal(1, s.usesSeatsOnly);
        // Far above the game's 27000: the empty corners get 60000/14 each, then all scale together.
        var c = Caps(s);
        Assert.All(c[4..], x => Assert.InRange(x, 5820, 5830));
        Assert.InRange(c[1], 12230, 12240);
        // The layout empties the ends after scaling; the slots come last and win.
        Assert.Equal((5000, 0), (c[2], c[3]));
        Assert.Equal((0, 2, 0, 1), (c[0], s.topStandSetupInfo.age, s.topStandSetupInfo.hasRoof, s.topStandSetupInfo.isUnderRennovation));
        Assert.Equal(StandLayout.MaxModelCapacity, s.stadiumCapacity);

        // Near the game's capacity no corner is added; false never clears seats-only.
        s = Setup(0);
        s.usesSeatsOnly = 1;
        StandLayout.Apply(ref s, new StandsConfig { Scale = 29700, SeatsOnly = false });
        Assert.Equal((1, 0, 29700), (s.usesSeatsOnly, Caps(s)[4], s.stadiumCapacity));
        Assert.InRange(Caps(s).Sum(), 29690, 29700);
        // A request above 140000 builds 140000 seats.
        s = Setup(0);
        StandLayout.Apply(ref s, new StandsConfig { Scale = 500000 });
        Assert.InRange(Caps(s).Sum(), 139990, 140000);
        // Nothing to do: false and the setup untouched.
        s = Setup(0);
        Assert.False(StandLayout.Apply(ref s, new StandsConfig { SeatColor = "#FFFFFF" }));
        Assert.Equal(Caps(Setup(0)), Caps(s));
    }

    private static int[] Alfa(Texture2D t, bool aoLongo, int linha) =>
        Enumerable.Range(aoLongo ? 10 : 13, aoLongo ? 492 : 486).Select(i => (int)t.GetPixels32()[aoLongo ? i * 512 + linha : linha * 512 + i].a).ToArray();

    private static int Faixas(int[] a) => 1 + a.Zip(a.Skip(1)).Count(p => p.First != p.Second);

    [Theory]
    [InlineData(null, 10)]
    [InlineData("width", 7)]
    public void PitchPatterns_FaixasNaDirecaoEForcaNoAlfa(string? direcao, int n)
    {
        var t = PitchPatterns.Build(new PitchConfig { Pattern = "Stripes", Direction = direcao, Count = n }, out var erro);
        Assert.Null(erro);
        bool largura = direcao == "width";
        Assert.Equal(n, Faixas(Alfa(t, !largura, 256)));
        Assert.Equal(1, Faixas(Alfa(t, largura, 256)));
        // Strength 0.16 around the neutral 127.5; the surround ring stays neutral.
        Assert.Equal(new[] { 107, 148 }, Alfa(t, true, 256).Concat(Alfa(t, false, 256)).Distinct().Order());
        Assert.Equal(127, t.GetPixels32()[0].a);
        // Checks: 0.65 × the bands across; strength clamped to 0.25.
        t = PitchPatterns.Build(new PitchConfig { Pattern = "checks", Count = 20, Strength = 1 }, out _);
        Assert.Equal((20, 13), (Faixas(Alfa(t, true, 256)), Faixas(Alfa(t, false, 256))));
        Assert.Equal(159, Alfa(t, true, 256).Max());
    }

    [Fact]
    public void PitchPatterns_PlanaImagemEDesconhecido()
    {
        Assert.All(PitchPatterns.Build(new PitchConfig { Pattern = "flat" }, out _).GetPixels32(), p => Assert.Equal(127, p.a));
        Assert.Throws<ArgumentException>(() => PitchPatterns.Build(new PitchConfig { Pattern = "spiral" }, out _));
        Assert.Null(PitchPatterns.Build(new PitchConfig { Pattern = "image" }, out var erro));
        Assert.Equal("pattern=image needs \"image\": \"file.png\"", erro);
        Assert.Null(PitchPatterns.Build(new PitchConfig { Pattern = "image", Image = "nada.png" }, out erro));
        Assert.StartsWith("image not found", erro);
        // A white picture lightens the whole pitch.
        var branco = new Texture2D(4, 4);
        branco.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
        var arq = Path.Combine(Estudio.Dados, "teste_gramado.png");
        File.WriteAllBytes(arq, branco.EncodeToPNG());
        try { Assert.Equal(new[] { 148 }, Alfa(PitchPatterns.Build(new PitchConfig { Pattern = "image", Image = "teste_gramado.png" }, out _), true, 200).Distinct()); }
        finally { File.Delete(arq); }
    }

    [Fact]
    public void PitchArt_FaixasAnelELinhas()
    {
        // One pixel per metre: touchlines at 4.5 m and 72.5 m, the halfway line at 57.5 m.
        Texture2D Plano(string padrao)
        {
            var t = new Texture2D(77, 115);
            PitchArt.Draw(t, new PitchConfig { Pattern = padrao, Count = 10, LineColor = "#FF0000", Surround = "blue", Wear = 0 });
            return t;
        }
        var t = Plano("stripes");
        Assert.Equal(Color.red, t.GetPixel(4, 40));
        Assert.Equal(Color.red, t.GetPixel(20, 57));
        var anel = t.GetPixel(0, 40);
        Assert.True(anel.b > 0.55f && anel.r < 0.2f);
        // Neighbouring bands along the pitch are shaded apart; flat grass is even.
        Assert.True(t.GetPixel(20, 30).g > t.GetPixel(20, 20).g);
        t = Plano("flat");
        Assert.Equal(t.GetPixel(20, 30), t.GetPixel(20, 20));
    }

    [Fact]
    public void Registro_CasaEhAMarcadaSenaoAMaisVistaEAUltima()
    {
        var marcadas = StadiumRegistry.All.Where(r => r.IsUserHome).ToList();
        StadiumRegistry.Record(new StadiumSetupInfo { stadiumID = 9701, stadiumCapacity = 1 });
        StadiumRegistry.Record(new StadiumSetupInfo { stadiumID = 9702, stadiumCapacity = 1 });
        StadiumRegistry.Rec a = StadiumRegistry.Get(9701), b = StadiumRegistry.Get(9702);
        try
        {
            StadiumRegistry.MarkUser(9701, true);
            StadiumRegistry.MarkUser(9702, false);   // marks only, never unmarks
            StadiumRegistry.MarkUser(9799, true);    // no record: nothing
            Assert.Equal(9701, StadiumRegistry.Home.Id);
            StadiumRegistry.MarkUser(9702, true);    // one home ground
            Assert.Equal((9702, false), (StadiumRegistry.Home.Id, a.IsUserHome));
            Assert.DoesNotContain(marcadas, r => r.IsUserHome);
            // None marked: the most seen, the latest seen on a tie.
            b.IsUserHome = false;
            a.Seen = b.Seen = int.MaxValue;
            a.LastSeen = DateTime.Now.AddDays(1);
            Assert.Equal(9701, StadiumRegistry.Home.Id);
            a.Seen--;
            Assert.Equal(9702, StadiumRegistry.Home.Id);
        }
        finally
        {
            a.Seen = b.Seen = 1;
            a.IsUserHome = b.IsUserHome = false;
            foreach (var r in marcadas) r.IsUserHome = true;
        }
    }
}
