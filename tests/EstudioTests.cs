/*
 * Issue 11, part 002's stadium studio (R7) and club directory (R8) as the host runs them: game
 * data loaded into the data store, F9, clicks, typing and Esc, read back from the screen, the
 * config file, the log and the scene. Then the rules they rest on: LiveSave's change detection,
 * TextEntry's keys, Loc's translation, ClubDirectory's levels, search and Norm, GameData's Clean
 * and StripLinkBlob. Each test closes the studio, ends its match and removes what it wrote.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using FM27StadiumMod;
using Host;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace Tests;

/// <summary>
/// xUnit builds a new instance for each test and calls Dispose after it, so everything a test opens
/// or writes is undone in Dispose, even when an assertion has failed midway.
/// </summary>
public class EstudioTests : IDisposable
{
    private static Hospedeiro H => Ambiente.H;
    /// <summary>
    /// Config, Ads and Idioma all sit in this folder under the plug-ins directory, and Entrada and
    /// Dispose read and delete files here.
    /// </summary>
    private static string Dados => Path.Combine(Ambiente.Plugins, "SyveRia", "VallaNia", "atmosfera");
    private static string Config => Path.Combine(Dados, "stadium_config.json");
    private static string Ads => Path.Combine(Dados, "ads");
    private static string Idioma => Path.Combine(Dados, "ui_language.txt");

    // Patrocinadores do clubs.txt: sem busca na rede, nenhuma resposta tardia reconstrói o estúdio no meio do teste.
    private readonly Cenario _patrocinio;

    // Força o host (e o plug-in do jogo) antes de qualquer método que cite tipos do plug-in.
    public EstudioTests() { _ = Ambiente.H; _patrocinio = new(jogo: false, clubes: "Galatasaray = Sarı Banka\nAston Villa = Claret Bank"); }

    /// <summary>Carrega na loja do jogo um mundo pequeno; o clube do usuário é 'usuario'.</summary>
    private static void Carregar(long usuario = 12)
    {
        // The process id in the name keeps two test processes running at once from writing the
        // same temporary file.
        var arq = Path.Combine(Path.GetTempPath(), $"estudio-dados-{Environment.ProcessId}.json");
        // With $$ only the double-brace {{usuario}} is filled in and single braces stay literal
        // JSON. User 12 is Galatasaray (team 1012, stadium 512, 52,223 seats). Clubs 50 onwards
        // have no team id, and Arsenal Tula and Real Arsenal have no stadium, which the search and
        // directory tests rely on.
        File.WriteAllText(arq, $$"""
            { "user": {{usuario}}, "search": "",
              "nations": [ { "id": 90, "name": "Türkiye", "continent": "Europe", "playable": true },
                           { "id": 44, "name": "England", "continent": "Europe", "playable": true } ],
              "competitions": [ { "id": 300, "name": "Süper Lig", "nation": 90, "league": true, "teams": [12, 14, 16] },
                                { "id": 301, "name": "Türkiye Kupası", "nation": 90, "teams": [12, 14] },
                                { "id": 400, "name": "Premier League", "nation": 44, "league": true, "teams": [50, 51] } ],
              "clubs": [
                { "id": 12, "team": 1012, "name": "Galatasaray", "nation": 90, "stadium": { "id": 512, "name": "RAMS Park", "capacity": 52223, "built": 2011 } },
                { "id": 14, "team": 1014, "name": "Fenerbahçe", "nation": 90, "stadium": { "id": 514, "name": "Şükrü Saracoğlu", "capacity": 47430, "built": 1908 } },
                { "id": 16, "team": 1016, "name": "Beşiktaş", "nation": 90, "stadium": { "id": 516, "name": "Tüpraş Stadyumu", "capacity": 42590, "built": 2016 } },
                { "id": 50, "name": "Arsenal", "nation": 44, "stadium": { "id": 550, "name": "Emirates Stadium", "capacity": 60704, "built": 2006 } },
                { "id": 51, "name": "Aston Villa", "nation": 44, "stadium": { "id": 551, "name": "Villa Park", "capacity": 42785, "built": 1897 } },
                { "id": 52, "name": "Arsenal Tula", "nation": 44 }, { "id": 53, "name": "Real Arsenal", "nation": 44 } ],
              "nextMatch": { "home": 12, "away": 14, "date": "Sat 18 Oct", "competition": 300 } }
            """);
        // Everything GameData and ClubDirectory read later comes from this load; Dispose discards
        // it again.
        SI.Bindable.Loja.Carregar(arq);
    }

    /// <summary>
    /// The assertions match entries such as "Label '...'" or "Button '...'" in this text of the
    /// screen.
    /// </summary>
    private static string Tela() => Hospedeiro.Tela();
    /// <summary>
    /// The studio counts as open exactly while the screen text contains this id, so Dispose and
    /// Abrir both depend on it.
    /// </summary>
    private static bool Aberto => Tela().Contains("#FM27Studio");
    private static void Clicar(string texto) => H.Executar("click " + texto);
    private static void Tecla(string k) => H.Executar("key " + k);

    /// <summary>F9 com a loja em dia (Restart só corre 2 s depois do anterior) e o controlador já sem estádio.</summary>
    private static void Abrir()
    {
        H.Esperar(2.1f);
        Tecla("F9");
        // One second lets the window build; the assertion fails right here if F9 did not open it.
        H.Esperar(1);
        Assert.True(Aberto);
    }

    private static void Digitar(string texto)
    {
        // The do-while advances at least one step even for empty text, and the final step gives
        // the window one more frame after the last character.
        InputStandIn.Type(texto);
        do H.Esperar(Hospedeiro.Passo); while (InputStandIn.Typing);
        H.Esperar(Hospedeiro.Passo);
    }

    /// <summary>
    /// The file is parsed fresh on every call. Null comes back both when the file is missing and
    /// when the entry is missing, so Assert.Null passes after a reset that removed either.
    /// </summary>
    private static JsonNode? Entrada(string chave) =>
        File.Exists(Config) ? JsonNode.Parse(File.ReadAllText(Config))?["stadiums"]?[chave] : null;

    /// <summary>
    /// The ! casts make this throw if the private static field is renamed or holds null, so a
    /// renamed field fails the test instead of passing silently.
    /// </summary>
    private static T Campo<T>(string nome) =>
        (T)typeof(StadiumWindow).GetField(nome, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>
    /// Single throws unless exactly one camera has this name, so each use also checks that only one
    /// studio camera exists.
    /// </summary>
    private static Camera CameraDoEstudio => Camera.allCameras.Single(c => c.name == "FM27StadiumMod_StudioCamera");

    private static string? ValorDaLoja(string caminho)
    {
        // v is set only if the callback runs during Bind; after Unbind it can no longer change,
        // and it stays null otherwise.
        string? v = null;
        var b = GameData.Bind(caminho, x => v = GameData.Text(x));
        GameData.Unbind(b);
        return v;
    }

    public void Dispose()
    {
        // The sponsor scenario is disposed first, before the studio closes and the match ends.
        _patrocinio.Dispose();
        // One Escape may only end typing (see the TextEntry test), so up to three are sent; the
        // bound stops the loop if the studio never closes.
        for (int i = 0; i < 3 && Aberto; i++) Tecla("Escape");
        H.Executar("end");
        foreach (var f in new[] { Config, Idioma }) if (File.Exists(f)) File.Delete(f);
        // Searching all directories also removes test logos that Delete moved into the "silinen"
        // subfolder.
        if (Directory.Exists(Ads))
            foreach (var f in Directory.GetFiles(Ads, "00t11_*.png", SearchOption.AllDirectories)) File.Delete(f);
        // The wait puts the next test's Restart past the 2 s gap after this one.
        H.Esperar(2.1f);
        SI.Bindable.Loja.Descartar();
        // The directory restarts after the store is discarded, so the next test does not reuse
        // handles into the old store.
        ClubDirectory.Restart();
    }

    // ---- R7: the studio ---------------------------------------------------------------------

    [Fact]
    public void NoJogoOEstudioEditaSalvaEAplicaAoVivoEForaDeleMostraAPrevia()
    {
        Carregar();
        // home1 and home2 are the team colours that later appear as seatColor #A90432 and color
        // #FDB912 in the entry.
        H.Executar("match 1190 home=1012 away=1014 homeclub=12 awayclub=14 home1=#A90432 home2=#FDB912");
        H.Esperar(9);
        var log = Ambiente.LogDurante(Abrir);
        Clicar("Stadium");
        Assert.Contains("Label '● This match's stadium: changes are live'", Tela());
        Assert.Contains("Studio camera on", log);
        Assert.Contains("copied from 'MatchCamera'", log);
        // Layer 30 is the preview stadium's layer; during a live match the studio camera must not
        // be limited to it.
        Assert.NotEqual(1 << 30, CameraDoEstudio.cullingMask);
        // The user's own stadium without an entry opens with the team colours, saved at once.
        Assert.Equal("#A90432", (string?)Entrada("club:12/1012")?["stands"]?["seatColor"]);

        log = Ambiente.LogDurante(() => { Clicar("Pitch pattern"); Clicar("Stripes"); H.Esperar(1); });
        Assert.Equal("stripes", (string?)Entrada("club:12/1012")?["pitch"]?["pattern"]);
        Assert.Contains("Applied config to stadium 1190", log);

        // "Apply team colours" writes the work copy; the readers no longer undo it.
        Clicar("Stands");
        // The live match's stadium shows 30,000 here, not the 52,223 in the loaded store data.
        Assert.Contains("Label 'Current capacity 30,000  →  new 30,000'", Tela());
        Clicar("Oyun"); H.Esperar(1);
        // After "Oyun" the entry has no seatColor, so the assertions that follow show that "Apply
        // team colours" writes it back.
        Assert.Null(Entrada("club:12/1012")?["stands"]?["seatColor"]);
        Clicar("Apply team colours"); H.Esperar(1);
        Assert.Equal("#A90432", (string?)Entrada("club:12/1012")?["stands"]?["seatColor"]);
        Assert.Equal("#FDB912", (string?)Entrada("club:12/1012")?["stands"]?["color"]);

        // A sponsor refresh waiting on the seat colour field keeps what was typed since the last
        // live save (0.5 s apart) when Enter ends the edit and the panels are rebuilt.
        UIElementsStandIn.Click(UIElementsStandIn.FindAll<TextField>()[0]); H.Esperar(0.1f);
        // The first TextField is the seat colour field. Two Backspaces turn "#A90432" into
        // "#A904", and typing "11" below gives "#A90411".
        Tecla("Backspace"); Tecla("Backspace");
        // The flag is set directly so a sponsor refresh is pending when Enter rebuilds the panels.
        typeof(StadiumWindow).GetField("_sponsorRefresh", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, true);
        while (Campo<float>("_nextLive") - Time.unscaledTime < 0.45f) H.Esperar(Hospedeiro.Passo);
        // The loop above stepped until the next live save was at least 0.45 s away, so "11" and
        // Enter arrive before that save can store them.
        Digitar("11\n");
        // Enter consumed the pending refresh; the field and the file must still hold the typed
        // value.
        Assert.False(Campo<bool>("_sponsorRefresh"));
        H.Esperar(1);
        Assert.Equal("#A90411", UIElementsStandIn.FindAll<TextField>()[0].value);
        Assert.Equal("#A90411", (string?)Entrada("club:12/1012")?["stands"]?["seatColor"]);

        // The per-stand roof chip, and one seat text typed on two stands, are saved as set.
        Clicar("Open");
        foreach (var tribuna in new[] { "Main stand (dugout side, seen on TV)", "Opposite stand (camera side)" })
        {
            // The control for each stand is the element right after its label in the same parent,
            // so this click focuses that stand's seat text field.
            var rotulo = UIElementsStandIn.FindByText(tribuna)!;
            var irmaos = rotulo.hierarchy.parent!.hierarchy;
            UIElementsStandIn.Click(irmaos.ElementAt(irmaos.IndexOf(rotulo) + 1)); H.Esperar(0.1f);
            Digitar("GOL\n");
        }
        H.Esperar(1);
        // Clicking "Open" earlier set roof false on the top slot.
        Assert.False((bool?)Entrada("club:12/1012")?["stands"]?["slots"]?["top"]?["roof"]);
        Assert.Equal(new[] { "GOL", "GOL" }, new[] { "top", "bottom" }.Select(k => (string?)Entrada("club:12/1012")?["stands"]?["seatTexts"]?[k]));

        // "Use stadium name": the roof sign is rebuilt live and saved on both main stands.
        log = Ambiente.LogDurante(() => { Clicar("Çatı & Işık"); Clicar("Use stadium name"); H.Esperar(1); });
        Assert.Contains("Roof text rebuilt live: 'RAMS Park' on top,bottom", log);
        Assert.Equal("RAMS Park", (string?)Entrada("club:12/1012")?["stands"]?["roofText"]);
        Assert.Equal("top,bottom", (string?)Entrada("club:12/1012")?["stands"]?["roofTextSlot"]);

        // "Reset to default" (two clicks) removes the entry, and the prefilled colours stay unsaved.
        Clicar("Reset to default"); Clicar("Sure? Click again"); H.Esperar(1);
        // Once the entry is removed, the team colours prefilled on opening are not written back.
        Assert.Null(Entrada("club:12/1012"));
        Tecla("Escape");
        Assert.False(Aberto);
        Assert.DoesNotContain(Camera.allCameras, c => c.name == "FM27StadiumMod_StudioCamera");

        // After the match the studio shows the 3-D preview stadium (layer 30), not the live camera.
        H.Executar("end");
        log = Ambiente.LogDurante(Abrir);
        Assert.Equal(1 << 30, CameraDoEstudio.cullingMask);
        var previa = GameObject.Find("FM27StadiumMod_Preview");
        Assert.NotNull(previa);
        // More than 20 mesh renderers shows that the preview stadium was built, not just an empty
        // object.
        Assert.True(previa!.GetComponentsInChildren<MeshRenderer>().Length > 20);
        Clicar("Stadium");
        Assert.Contains("Label '○ Changes apply at this stadium's next match'", Tela());
        Assert.DoesNotContain("Button 'This match'", Tela());
        Tecla("Escape");
        // Closing the studio also destroys the preview object.
        Assert.Null(GameObject.Find("FM27StadiumMod_Preview"));
    }

    [Fact]
    public void OsLogosSeguramArrastamCentramESaemParaSilinenEAPanoTocaAsDemos()
    {
        // Both logos start with 00t11_ so Dispose can find and delete them, including the copy
        // moved to "silinen".
        Directory.CreateDirectory(Ads);
        var png = new Texture2D(64, 32);
        png.SetPixels32(Enumerable.Repeat(new Color32(255, 0, 0, 255), 64 * 32).ToArray());
        File.WriteAllBytes(Path.Combine(Ads, "00t11_acme.png"), ImageConversion.EncodeToPNG(png));
        File.WriteAllBytes(Path.Combine(Ads, "00t11_beta.png"), ImageConversion.EncodeToPNG(png));
        Carregar();
        Abrir();
        Clicar("Stadium"); Clicar("★ Galatasaray");
        Clicar("Logos");
        Clicar("Position");
        var pano = Campo<LedBoard>("_ledPreview");
        // Positioning picks up acme, the first of the two logos, to hold.
        Assert.Equal("00t11_acme.png", pano.Holding);
        Assert.Contains("Button '✓ Positioning'", Tela());
        Assert.Contains("Button 'Play'", Tela());

        // Dragging over the strip moves the held logo: the strip's 768 px are 256 LED px.
        var r = Campo<VisualElement>("_ledStrip").worldBound;
        // Screen coordinates count up from the bottom, so UI y is flipped with Screen.height. The
        // drag runs 90 UI px right from 45 px left of centre: 90 × 256 / 768 = 30 LED px, and
        // rounding lets 29 pass.
        float x = r.center.x - 45, y = Screen.height - r.center.y;
        H.Executar($"mouse {x} {y}");
        H.Executar($"drag {x} {y} {x + 90} {y}");
        H.Esperar(1);
        var off = Entrada("club:12/1012")?["ads"]?["logoOffsets"]?["00t11_acme.png"]?.AsArray();
        Assert.InRange((int)off![0]!, 29, 30);
        Assert.Equal(0, (int)off[1]!);
        Clicar("✓ Positioning");
        Assert.Null(pano.Holding);
        Assert.Contains("Button 'Pause'", Tela());

        // Centre removes the offset entry rather than storing zeros.
        Clicar("Centre"); H.Esperar(1);
        Assert.Null(Entrada("club:12/1012")?["ads"]?["logoOffsets"]?["00t11_acme.png"]);
        // Delete needs a second click and moves the file into "silinen" instead of removing it.
        Clicar("Delete"); Clicar("Sure? Click again"); H.Esperar(1);
        Assert.True(File.Exists(Path.Combine(Ads, "silinen", "00t11_acme.png")));
        Assert.False(File.Exists(Path.Combine(Ads, "00t11_acme.png")));
        Assert.DoesNotContain("00t11_acme.png", Entrada("club:12/1012")!["ads"]!.ToJsonString());

        // The preview board's demo buttons.
        Clicar("Line-up"); H.Esperar(0.5f);
        // Each demo button starts its own sequence on the preview board, checked through its flag.
        Assert.True(pano.SequenceActive);
        Clicar("Goal"); H.Esperar(0.5f);
        Assert.True(pano.GoalActive);

        // The language switch rebuilds the window in Turkish and back.
        Clicar("TR"); H.Esperar(0.2f);
        // The labels here come out in Turkish, and the choice is written to the language file.
        Assert.Contains("Label 'STADYUM STÜDYOSU'", Tela());
        Assert.Contains("Button 'Durdur'", Tela());
        Assert.Equal("tr", File.ReadAllText(Idioma));
        Clicar("EN"); H.Esperar(0.2f);
        Assert.Contains("Label 'STADIUM STUDIO'", Tela());
    }

    // ---- R8: the club directory ---------------------------------------------------------------

    [Fact]
    public void ODiretorioDaOClubeDoUsuarioOsNiveisEABuscaDoJogo()
    {
        Carregar();
        Abrir();
        Clicar("Stadium");
        var tela = Tela();
        Assert.Contains("Button '★ Galatasaray'", tela);
        Assert.Contains("Label 'Süper Lig'", tela);
        // Directory rows show name, stadium and comma-grouped capacity, separated by " · ".
        Assert.Contains("Button 'Fenerbahçe   ·   Şükrü Saracoğlu  (47,430)'", tela);

        Clicar("Nations"); H.Esperar(0.5f);
        Assert.Contains("Button 'England'", Tela());
        Clicar("England"); H.Esperar(0.5f);
        Clicar("Premier League"); H.Esperar(0.5f);
        Assert.Contains("Label '›  Premier League'", Tela());
        Clicar("Aston Villa"); H.Esperar(0.5f);
        Assert.Contains("Label 'Villa Park · 42,785 seats · 1897'", Tela());
        Assert.Contains("Button 'Aston Villa'", Tela());

        // The search goes through the game's own search field, put back when the studio closes.
        H.Executar("type fener"); H.Esperar(1);
        // The typed text reaches the game's search field, and the game's value is read back
        // through GameData.
        Assert.Contains("Button 'Fenerbahçe   ·   Şükrü Saracoğlu  (47,430)'", Tela());
        Assert.Equal("fener", ValorDaLoja("game.Search.Name"));
        UIElementsStandIn.Click(UIElementsStandIn.FindAll<TextField>()[0]); H.Esperar(0.1f);
        // One Backspace per letter of "fener" empties the field before Enter.
        foreach (var _ in "fener") Tecla("Backspace");
        Tecla("Enter");
        Tecla("Escape");
        Assert.False(Aberto);
        // Once the studio closes, the game's search value reads back null, not "fener".
        Assert.Null(ValorDaLoja("game.Search.Name"));
    }

    // ---- the rules ------------------------------------------------------------------------------

    [Fact]
    public void OEstudioSoGravaQuandoUmControleMuda()
    {
        Carregar();
        Abrir();
        Clicar("Stadium"); Clicar("All stadiums"); H.Esperar(1);
        // The version is read after the first selection has settled, so only later saves count.
        int v = ConfigStore.Version;
        H.Esperar(1.5f);
        // Waiting with no control changed must not save again.
        Assert.Equal(v, ConfigStore.Version);
        Clicar("Pitch pattern"); Clicar("Checks"); H.Esperar(1);
        // One control change gives exactly one version step.
        Assert.Equal(v + 1, ConfigStore.Version);
        Assert.Equal("checks", (string?)Entrada("*")?["pitch"]?["pattern"]);
        H.Esperar(1.5f);
        Assert.Equal(v + 1, ConfigStore.Version);
        Clicar("Stands"); H.Executar("switch All-seater (no standing terraces)"); H.Esperar(1);
        Assert.Equal(v + 2, ConfigStore.Version);
        // The switch command toggles the all-seater control, which saves seatsOnly true under "*".
        Assert.True((bool?)Entrada("*")?["stands"]?["seatsOnly"]);
        Clicar("Reset to default"); Clicar("Sure? Click again"); H.Esperar(1);
        Assert.Null(Entrada("*"));
    }

    [Fact]
    public void TextEntryDigitaApagaMoveOCursorEEnterSoQuebraLinhaNoCampoDeVariasLinhas()
    {
        Carregar();
        Abrir();
        Clicar("Stadium"); Clicar("All stadiums"); Clicar("Stands");
        // In the Stands panel the first field is the one typed into here.
        var campo = UIElementsStandIn.FindAll<TextField>()[0];
        UIElementsStandIn.Click(campo); H.Esperar(0.1f);
        Assert.Same(campo, TextEntry.Active);
        Digitar("Abc");
        Tecla("LeftArrow"); Tecla("Backspace");
        // The cursor sits before "c" after LeftArrow, so Backspace removes "b": "Abc" becomes
        // "Ac".
        Assert.Equal("Ac", campo.value);
        Tecla("Home"); Tecla("Delete"); Tecla("End");
        Digitar("1!");
        // Home then Delete removes "A", End moves after "c", and typing gives "c1!".
        Assert.Equal("c1!", campo.value);
        // Esc ends the typing only; the studio stays open.
        Tecla("Escape");
        Assert.Null(TextEntry.Active);
        Assert.True(Aberto);

        Clicar("Texts");
        var textos = UIElementsStandIn.FindAll<TextField>()[0];
        UIElementsStandIn.Click(textos); H.Esperar(0.1f);
        Digitar("ab"); Tecla("Enter"); Digitar("cd");
        // In the multi-line texts field Enter adds a line break and typing continues.
        Assert.Equal("ab\ncd", textos.value);
        Assert.Same(textos, TextEntry.Active);
        var cor = UIElementsStandIn.FindAll<TextField>()[1];
        UIElementsStandIn.Click(cor); H.Esperar(0.1f);
        Assert.Same(cor, TextEntry.Active);
        // In a single-line field Enter ends typing instead.
        Tecla("Enter");
        Assert.Null(TextEntry.Active);
    }

    [Fact]
    public void LocTraduzInteiroAparadoEPorTrechosSoEmIngles()
    {
        var antes = Loc.Lang;
        // The saved language and whether the file existed let finally restore both.
        bool tinha = File.Exists(Idioma);
        try
        {
            Loc.Lang = "EN";
            // The setter stores the language in lower case.
            Assert.Equal("en", Loc.Lang);
            Assert.Equal("Delete", Loc.T("Sil"));
            // Leading and trailing spaces are kept around the translated text.
            Assert.Equal("  Delete ", Loc.T("  Sil "));
            // Lookup is case-sensitive: "sil" has no translation and comes back unchanged.
            Assert.Equal("sil", Loc.T("sil"));
            Assert.Equal("Both ends", Loc.T("Kale arkaları"));
            // Longer lines are translated piece by piece, while numbers and arrows pass through as
            // they are.
            Assert.Equal("Current capacity 52,223  →  new 60,000  (+7,777)", Loc.T("Mevcut kapasite 52,223  →  yeni 60,000  (+7,777)"));
            Assert.Equal("Capacity 12,000", Loc.T("Kapasite 12,000"));
            Loc.Lang = "tr";
            Assert.Equal("Sil", Loc.T("Sil"));
            Assert.Equal("tr", File.ReadAllText(Idioma));
        }
        finally
        {
            Loc.Lang = antes;
            // The language file is deleted only if the test created it.
            if (!tinha) File.Delete(Idioma);
        }
    }

    [Fact]
    public void ODiretorioLeNiveisBuscaNormalizaERecomecaNumaLojaNova()
    {
        Carregar();
        H.Esperar(2.1f);
        ClubDirectory.Restart();
        // u is kept across the later Restart; that it reads Arsenal afterwards shows User is
        // updated in place.
        var u = ClubDirectory.User;
        Assert.Equal(("Galatasaray", 12L, 1012L, "Türkiye", "Süper Lig", 52223), (u.Name, u.ClubId, u.TeamId, u.Nation, u.Division, u.Capacity));
        // League clubs come back in alphabetical order, not in the competition's listed order 12,
        // 14, 16.
        Assert.Equal(new[] { "Beşiktaş", "Fenerbahçe", "Galatasaray" }, ClubDirectory.LeagueClubs().Select(c => c.Name));

        ClubDirectory.LoadNations();
        Assert.Equal(new[] { "Türkiye", "England" }, ClubDirectory.Nations.Select(n => n.Name));
        ClubDirectory.LoadComps(ClubDirectory.Nations[0]);
        Assert.Equal(new[] { "Süper Lig", "Türkiye Kupası" }, ClubDirectory.Comps.Select(c => c.Name));
        ClubDirectory.LoadTeams(ClubDirectory.Comps[1]);
        // Comps[1] is the cup, whose teams keep their listed order 12, 14.
        Assert.Equal(new[] { "Galatasaray", "Fenerbahçe" }, ClubDirectory.Teams.Select(c => ClubDirectory.Canonical(c).Name));
        ClubDirectory.LoadComps(ClubDirectory.Nations[1]);
        Assert.Equal(new[] { "Premier League" }, ClubDirectory.Comps.Select(c => c.Name));

        // Exact name, then prefix, then substring; a stadium counts only without a name match.
        Assert.Equal(new[] { "Arsenal", "Arsenal Tula", "Real Arsenal" }, ClubDirectory.Search("ARSENAL").Select(c => c.Name));
        // "park" matches no club name, only the stadiums Villa Park and RAMS Park.
        Assert.Equal(new[] { "Aston Villa", "Galatasaray" }, ClubDirectory.Search("park").Select(c => c.Name));
        // A single letter returns nothing at all.
        Assert.Empty(ClubDirectory.Search("a"));
        // Norm trims, lowercases and strips marks: "İ" becomes "i" and "ş" becomes "s".
        Assert.Equal("istanbul besiktas", ClubDirectory.Norm("  İSTANBUL Beşiktaş "));
        // Letters with no combining mark are also mapped: ø to o, ł to l, ß to s, Đ to d.
        Assert.Equal("oster lodz strase dakovo", ClubDirectory.Norm("øster łódź Straße Đakovo"));
        Assert.Equal("", ClubDirectory.Norm(null));

        // The game recreates its store with another save: Restart drops the old handles and reads anew.
        Carregar(usuario: 50);
        // Another wait past the 2 s gap, so this Restart reads the new store.
        H.Esperar(2.1f);
        ClubDirectory.Restart();
        Assert.Equal(("Arsenal", 50L), (u.Name, u.ClubId));
        Assert.Equal(new[] { "Arsenal", "Aston Villa" }, ClubDirectory.LeagueClubs().Select(c => c.Name));
    }

    [Fact]
    public void CleanGuardaOUltimoTrechoLegivelEStripLinkBlobTiraOLink()
    {
        Assert.Null(GameData.Clean(null));
        // Text with nothing readable once control characters and spaces are gone gives null.
        Assert.Null(GameData.Clean(" \u0001 "));
        Assert.Equal("Galatasaray", GameData.Clean("<color=#fff>Gala</color>tasaray"));
        // Control characters split the text, and only the last readable piece is kept.
        Assert.Equal("Fenerbahçe", GameData.Clean("Süper Lig\u0001Fenerbahçe\uFFFC"));
        var token = "QWxhZGRpbjpvcGVuc2VzYW1lQWxhZGRp";
        // A token after a control character is dropped, yet the same token on its own (next line)
        // is kept.
        Assert.Equal("Arsenal", GameData.Clean("Arsenal\u0002" + token));
        Assert.Equal(token, GameData.Clean(token));
        // A link payload: "tnih", two bytes, the length, the payload; the text after it is kept.
        var blob = "link:12:club"u8.ToArray().Concat("tnih"u8.ToArray()).Concat(new byte[2])
            .Concat(BitConverter.GetBytes(5)).Concat("abcde"u8.ToArray()).ToArray();
        // The blob is "link:12:club", "tnih", two zero bytes, the Int32 length 5 and five payload
        // bytes, Base64-encoded; Clean drops it all and keeps the text after it.
        Assert.Equal("Beşiktaş", GameData.Clean(Convert.ToBase64String(blob) + "Beşiktaş"));
        var semLink = Convert.ToBase64String(new byte[30]) + " Beşiktaş";
        // Base64 text with no link header is left whole, trailing name included.
        Assert.Equal(semLink, GameData.Clean(semLink));
    }
}
