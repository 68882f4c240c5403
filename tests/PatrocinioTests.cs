/*
 * Issue 5 and job R9: sponsor names and flags, from clubs.txt, the built-in list, the disk cache
 * and the web-service stand-in (started here on this machine, the plug-in's [Web] settings
 * pointed at it for the test's length).
 */
using FM27StadiumMod;
using UnityEngine;
using Xunit;

namespace Tests;

internal sealed class ServicoLocal : IDisposable
{
    private readonly Stubs.WebService.WebServer _srv;
    private readonly string _api, _bandeiras;
    public string Pasta { get; }

    public ServicoLocal(string entidades, params (string codigo, byte[] png)[] bandeiras)
    {
        Pasta = Path.Combine(Ambiente.H.Jogo, "web-i10");
        Directory.CreateDirectory(Path.Combine(Pasta, "flags"));
        File.WriteAllText(Path.Combine(Pasta, "entities.json"), entidades);
        foreach (var (codigo, png) in bandeiras) File.WriteAllBytes(Path.Combine(Pasta, "flags", codigo + ".png"), png);
        _srv = Stubs.WebService.WebServer.Start(Path.Combine(Pasta, "entities.json"), Path.Combine(Pasta, "flags"));
        (_api, _bandeiras) = (Plugin.WikidataApi.Value, Plugin.FlagBase.Value);
        (Plugin.WikidataApi.Value, Plugin.FlagBase.Value) = (_srv.ApiUrl, _srv.BaseUrl);
    }

    public void Dispose()
    {
        (Plugin.WikidataApi.Value, Plugin.FlagBase.Value) = (_api, _bandeiras);
        _srv.Dispose();
        Directory.Delete(Pasta, true);
    }

    /// <summary>An item with labels by language and claims (P31 types; P859 sponsors as id, rank, ended).</summary>
    public static string Item(string id, string rotulos, string p31 = "", string patrocinadores = "")
    {
        static string Snak(string q, string rank, bool fim) => "{\"mainsnak\":{\"datavalue\":{\"value\":{\"id\":\"" + q + "\"}}},\"rank\":\"" + rank + "\""
            + (fim ? ",\"qualifiers\":{\"P582\":[{}]}" : "") + "}";
        var tipos = p31.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(q => Snak(q, "normal", false));
        var ps = patrocinadores.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':')).Select(p => Snak(p[0], p[1], p.Length > 2));
        var labels = rotulos.Split(',').Select(l => l.Split('=')).Select(l => $"\"{l[0]}\":{{\"language\":\"{l[0]}\",\"value\":\"{l[1]}\"}}");
        return $"\"{id}\":{{\"labels\":{{{string.Join(",", labels)}}},\"claims\":{{\"P31\":[{string.Join(",", tipos)}],\"P859\":[{string.Join(",", ps)}]}}}}";
    }

    /// <summary>Frames (and real time, for the background requests) until the condition holds.</summary>
    public static void Ate(Func<bool> cond, int segundos)
    {
        var ate = DateTime.UtcNow.AddSeconds(segundos);
        while (!cond() && DateTime.UtcNow < ate) { Ambiente.H.Esperar(0.1f); Thread.Sleep(50); }
        Assert.True(cond());
    }
}

public class PatrocinioTests
{
    public PatrocinioTests() => _ = Ambiente.H;

    private static string CacheDe(string club) => Path.Combine(Plugin.DataDir, "cache", "sponsors",
        new string(ClubDirectory.Norm(club).Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()) + ".json");

    [Fact]
    public void R9_PatrocinadoresDoServicoNasPlacasEBandeirasBaixadasNoEstadio()
    {
        var h = Ambiente.H;
        var alemanha = Cenario.Png(60, 36, (x, y) => y < 12 ? new Color32(0, 0, 0, 255) : y < 24 ? new Color32(221, 0, 0, 255) : new Color32(255, 206, 0, 255));
        using var web = new ServicoLocal("{" + string.Join(",", ServicoLocal.Item("Q1", "en=Aslanspor", "Q476028", "Q2:preferred,Q3:preferred"),
            ServicoLocal.Item("Q2", "en=Banco Verde"), ServicoLocal.Item("Q3", "en=Mavi Kargo")) + "}", ("de", alemanha));
        using var c = new Cenario("""
            {"experimental":true,"stadiums":{"512":{"ads":{"enabled":true,"order":["logos"],"gameAds":"always"},
              "stands":{"flags":"custom","flagList":["de"],"flagSlots":"top"}}}}
            """, clubes: "Kartalspor = Kartal Su");
        c.Arquivo("ads/library/Banco Verde.png", Cenario.Png(64, 32, (x, y) => new Color32(0, 140, 60, 255)));
        Cenario.NaBiblioteca("Banco Verde.png");
        try
        {
            var log = Ambiente.LogDurante(() =>
            {
                h.Executar(Cenario.Partida);
                Cenario.Ate(() => Cenario.Tex("Adboard_0")?.name == "FM27StadiumMod_Led0", 12);
                // The boards asked for the home club's sponsors; they arrive from the service and
                // the boards are set up again, game adverts included.
                Assert.True(SponsorData.Pending("Aslanspor"));
                ServicoLocal.Ate(() => !SponsorData.Pending("Aslanspor"), 20);
                h.Esperar(0.5f);
                h.Executar("kickoff");
                // The sponsor with a library logo shows it, on the boards' rotation.
                Cenario.Ate(() => Cenario.Tem(Cenario.Px("Adboard_0"), new Color32(0, 140, 60, 255)), 20);
                // The flag downloaded from the service hangs from the top stand.
                Cenario.Ate(() => Cenario.Objetos("FM27StadiumMod_Dress").Any(r => r.sharedMaterial?.GetTexture("_BaseMap")?.name == "FM27StadiumMod_Flag_de"), 6);
            });
            Assert.Contains("Sponsors of Aslanspor: Q1 -> Banco Verde, Mavi Kargo", log);
            Assert.Equal(2, log.Split("Game adverts on LED:").Length - 1);
            Assert.Equal(alemanha, File.ReadAllBytes(Path.Combine(Plugin.DataDir, "cache", "flags", "de.png")));
        }
        finally
        {
            h.Executar("end");
            File.Delete(CacheDe("Aslanspor"));
            File.Delete(Path.Combine(Plugin.DataDir, "cache", "flags", "de.png"));
        }
    }

    [Fact]
    public void SponsorDataAchaOClubeNaSegundaLinguaEGuardaOsPatrocinadoresAtuais()
    {
        // Only the Turkish label holds the name, so the English search finds nothing. Of the
        // sponsors, the preferred ones win over the normal one, and an ended one is left out.
        using var web = new ServicoLocal("{" + string.Join(",",
            ServicoLocal.Item("Q10", "en=Sea Town Club,tr=Denizkentspor", "Q5,Q476028", "Q21:preferred,Q22:normal,Q24:preferred,Q23:preferred:fim,Q25:deprecated"),
            ServicoLocal.Item("Q21", "en=Mavi Enerji A.Ş."), ServicoLocal.Item("Q22", "en=Eski Banka"), ServicoLocal.Item("Q23", "en=Bitti Holding"),
            ServicoLocal.Item("Q24", "tr=Yıldız Kargo"), ServicoLocal.Item("Q25", "en=Kotu Firma")) + "}");
        const string clube = "Denizkentspor";
        try
        {
            Assert.Null(SponsorData.Get(clube));
            Assert.True(SponsorData.Pending(clube));
            ServicoLocal.Ate(() => !SponsorData.Pending(clube), 20);
            var e = SponsorData.Get(clube);
            Assert.Equal(("Q10", "wikidata"), (e.Qid, e.Source));
            Assert.Equal(new[] { "Mavi Enerji", "Yıldız Kargo" }, e.Sponsors);
            var disco = System.Text.Json.JsonSerializer.Deserialize<SponsorData.Entry>(File.ReadAllText(CacheDe(clube)))!;
            Assert.Equal(e.Sponsors, disco.Sponsors);
        }
        finally { File.Delete(CacheDe(clube)); }
    }

    [Fact]
    public void SponsorDataConsultaClubsTxtAListaDoModEOCacheNessaOrdem()
    {
        using var c = new Cenario(jogo: false, clubes: "# lista\nÖrnekspor Kulübü = Elle Yazılan");
        // clubs.txt first (a close name is enough), then the built-in list, then a fresh cache entry.
        var manual = SponsorData.Get("Örnekspor");
        Assert.Equal(("clubs.txt", "Elle Yazılan"), (manual.Source, string.Join(";", manual.Sponsors)));
        var mod = SponsorData.Get("Deneme Gençlik");
        Assert.Equal(new[] { "Deneme Enerji" }, mod.Sponsors);
        Assert.StartsWith("mod listesi", mod.Source);
        c.Arquivo(CacheDe("Onbellek FC"), System.Text.Encoding.UTF8.GetBytes(
            $$"""{"Club":"Onbellek FC","Qid":"Q9","Sponsors":["Disk Sigorta"],"Fetched":"{{DateTime.UtcNow:O}}","Source":"wikidata"}"""));
        Assert.Equal(new[] { "Disk Sigorta" }, SponsorData.Get("Onbellek FC").Sponsors);
        Assert.False(SponsorData.Pending("Onbellek FC"));
    }

    [Fact]
    public void SponsorLibraryAchaOLogoPeloNomeDoPatrocinador()
    {
        using var c = new Cenario(jogo: false);
        foreach (var f in new[] { "i10 Sigorta Bankasi.png", "acmi.png", "acmibankltd.png", "hava/i10 Ucan Yollar.jpg" })
            c.Arquivo(Path.Combine("ads", "library", f), Cenario.Png(8, 8, (x, y) => new Color32(1, 2, 3, 255)));
        Cenario.NaBiblioteca(Path.Combine("hava", "i10 Ucan Yollar.jpg"));
        Assert.Equal("i10 Sigorta Bankasi.png", SponsorLibrary.Find("İ10 Sigorta Bankası"));
        // Containment both ways: the longer overlap wins.
        Assert.Equal("acmibankltd.png", SponsorLibrary.Find("ACMI Bank"));
        Assert.Equal(Path.Combine("hava", "i10 Ucan Yollar.jpg"), SponsorLibrary.Find("i10 Uçan Yollar A.Ş."));
        Assert.Null(SponsorLibrary.Find("Zeta Qwerty"));
        Assert.Null(SponsorLibrary.Find("x"));
    }

    [Fact]
    public void FlagStoreBaixaABandeiraUmaVezEDepoisServeDoDisco()
    {
        var islandia = Cenario.Png(50, 36, (x, y) => x is > 14 and < 22 || y is > 14 and < 22 ? new Color32(220, 30, 55, 255) : new Color32(2, 82, 156, 255));
        var disco = Path.Combine(Plugin.DataDir, "cache", "flags", "is.png");
        using var web = new ServicoLocal("{}", ("is", islandia));
        try
        {
            Assert.Null(FlagStore.Get("is"));
            ServicoLocal.Ate(() => FlagStore.Get("is") != null, 10);
            var t = FlagStore.Get("is")!;
            Assert.Equal((50, 36, "FM27StadiumMod_Flag_is"), (t.width, t.height, t.name));
            Assert.Equal(islandia, File.ReadAllBytes(disco));
            // The service no longer has it and the texture is gone: the disk copy serves it, and no
            // second download is tried.
            File.Delete(Path.Combine(web.Pasta, "flags", "is.png"));
            UnityEngine.Object.DestroyImmediate(t);
            var deNovo = FlagStore.Get("is");
            Assert.NotNull(deNovo);
            Assert.Equal((50, 36), (deNovo!.width, deNovo.height));
        }
        finally { File.Delete(disco); }
    }
}
