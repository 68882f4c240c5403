using VallaNia;
using Xunit;

namespace Tests;

public class VizinhosTests
{
    // JalvizoMapa lives in VallaNia.dll, which the chainloader loads from BepInEx/plugins.
    public VizinhosTests() { _ = Ambiente.H; }

    // V16: with the other stadium plug-ins installed (stand-in Vizinhos.dll), the stadium that
    // Stadium Injection takes through its team mapping and bundle keeps the game's stadium (the
    // recipe is not applied); in the stadium with the plug-in's own mesh the fence switches the
    // neighbours' toggles off, and the end of that match switches them back on.
    [Fact]
    public void CedeAoStadiumInjectionECercaOsVizinhosNoEstadioProprio()
    {
        using var h = new HostSeparado("vizinhos", "", j =>
        {
            j.Instalar("Vizinhos.dll", "Vizinhos");
            File.WriteAllText(Path.Combine(j.Jogo, "BepInEx", "plugins", "Vizinhos", "team_mappings.txt"), "3001:Estadio_SI.bundle, #3002:Outro.bundle");
            Directory.CreateDirectory(Path.Combine(j.Jogo, "BepInEx", "plugins", "CustomStadium", "pacote"));
            File.WriteAllText(Path.Combine(j.Jogo, "BepInEx", "plugins", "CustomStadium", "pacote", "Estadio_SI.bundle"), "");
            File.WriteAllText(Path.Combine(j.Jogo, "BepInEx", "config", "com.jalvizo.fm26.stadiuminjection.cfg"), "[General]\nReplaceAllStadiums = false\n");
            File.WriteAllText(Path.Combine(j.Pasta, "estadios", "t8si.json"), """{"Chave":"8160","Nome":"t8si","Config":{"Stadium":{"Capacity":45000}}}""");
            HostSeparado.Receita(j.Pasta, 8161, "t8cerca");
        });
        h.Executar("match 8160 home=3001", "wait 1", "end");
        var antes = h.Saida;
        h.Executar("match 8161", "wait 1", "end", "wait 1");
        var log = h.Saida;

        Assert.Contains("estádio 8160: o Stadium Injection assume (mapeamento 3001:Estadio_SI.bundle)", antes);
        Assert.Contains("estádio 8160 (cap 30000): sem receita (Stadium Injection)", antes);
        Assert.DoesNotContain("receita 't8si'", log);
        Assert.Contains("cerca do Jalvizo: Enhanced Environment Overhaul 0.9.0: 1 gancho(s), 20 chave(s)", log);
        Assert.Contains("cerca do Jalvizo: estádio 8161 é do Tao", log);
        var sombras = log.Split('\n').Where(l => l.Contains("sombras do Lighting Inject")).Select(l => l.Trim().Split(' ')[^1]);
        Assert.Equal(new[] { "ligadas", "desligadas", "ligadas" }, sombras);
        Assert.DoesNotContain("desligadas", antes);
    }

    [Fact]
    public void MapaEConfigDoStadiumInjection()
    {
        var mapa = JalvizoMapa.LerMapa(new[] { "12:A.bundle, #3:B.bundle, 7:, x:C, 12:D.bundle", " 40 : E.bundle " });
        Assert.Equal(new Dictionary<long, string> { [12] = "D.bundle", [40] = "E.bundle" }, mapa);

        var cfg = JalvizoMapa.LerCfg(new[] { "a=1", "# x=2", "[General]", "ReplaceAllStadiums = TRUE", "DefaultBundle=y=z", "=sem", "[ Mapas ]", "m = 1:2" });
        Assert.Equal(new Dictionary<string, string> { [".a"] = "1", ["General.ReplaceAllStadiums"] = "TRUE", ["General.DefaultBundle"] = "y=z", ["Mapas.m"] = "1:2" }, cfg);
        Assert.True(cfg.ContainsKey("general.replaceallstadiums"));
        Assert.True(JalvizoMapa.Ligado(cfg, "General.ReplaceAllStadiums", false));
        Assert.True(JalvizoMapa.Ligado(new() { ["k"] = "sim" }, "k", true));
        Assert.False(JalvizoMapa.Ligado(new() { ["k"] = "False" }, "k", true));
    }

    [Fact]
    public void QuandoOStadiumInjectionAssume()
    {
        var mapa = new Dictionary<long, string> { [8] = "pasta/Estadio.bundle", [30] = "Time.bundle", [9] = "Falta.bundle" };
        var bundles = new HashSet<string>(new[] { "estadio.bundle", "Time.bundle", "Padrao.bundle" }, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> Cfg(params string[] l) => JalvizoMapa.LerCfg(l);
        var semTroca = Cfg("[General]", "ReplaceAllStadiums=false");

        // The stadium's mapping comes before the home team's; a bundle must exist (unless the list is unknown).
        Assert.Equal("mapeamento 8:pasta/Estadio.bundle", JalvizoMapa.Motivo(semTroca, mapa, bundles, 8, 30));
        Assert.Equal("mapeamento 30:Time.bundle", JalvizoMapa.Motivo(semTroca, mapa, bundles, 5, 30));
        Assert.Null(JalvizoMapa.Motivo(semTroca, mapa, bundles, 9, 0));
        Assert.Equal("mapeamento 9:Falta.bundle", JalvizoMapa.Motivo(semTroca, mapa, null, 9, 0));
        // The documented form names the bundle without its extension.
        Assert.Equal("mapeamento 31:Time", JalvizoMapa.Motivo(semTroca, new() { [31] = "Time" }, bundles, 31, 0));
        Assert.Null(JalvizoMapa.Motivo(Cfg("[General]", "EnableCustomStadiums=false"), mapa, bundles, 8, 30));
        // Without a mapping: ReplaceAllStadiums (default on) with random selection or an existing DefaultBundle.
        Assert.Null(JalvizoMapa.Motivo(Cfg(), mapa, bundles, 5, 6));
        Assert.Equal("ReplaceAllStadiums com UseRandomSelection", JalvizoMapa.Motivo(Cfg("[General]", "UseRandomSelection=true"), mapa, bundles, 5, 6));
        Assert.Equal("ReplaceAllStadiums com DefaultBundle Padrao.bundle", JalvizoMapa.Motivo(Cfg("[General]", "DefaultBundle= Padrao.bundle "), mapa, bundles, 5, 6));
        Assert.Null(JalvizoMapa.Motivo(Cfg("[General]", "DefaultBundle=Nenhum.bundle"), mapa, bundles, 5, 6));
        Assert.Null(JalvizoMapa.Motivo(Cfg("[General]", "ReplaceAllStadiums=false", "UseRandomSelection=true"), mapa, bundles, 5, 6));
    }
}
