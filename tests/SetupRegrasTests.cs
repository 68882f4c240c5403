/*
 * Issue 6, the rules the setup jobs rest on: Aplicador's layouts, scaling caps and pitch limits,
 * Cor's hex parsing, recipe reload and choice by id, the neutral-venue decision and the light
 * mode's auto/sim/nao. They call the plug-in's classes as loaded by the shared host.
 */
using SI.Match;
using UnityEngine;
using VallaNia;
using Xunit;

namespace Tests;

/// <summary>
/// Checks the plug-in's setup rules directly, calling Aplicador, Cor, Receitas, Neutros and
/// ModoLeve inside the shared host. Static state such as Aplicador.ForcarCampo, the recipe files
/// and SystemInfo.MemoriaForcada is put back in finally blocks so that later tests see the
/// defaults.
/// </summary>
public class SetupRegrasTests
{
    // Força o host (e o VallaNia do jogo) antes de qualquer método que cite tipos do plug-in.
    public SetupRegrasTests() { _ = Ambiente.H; }

    /// <summary>
    /// Builds an eight-stand stadium: top and bottom get lado, left and right get fundo, and the
    /// four corners get cantos. Every stand has age 10 and a roof. The total is stored as
    /// stadiumCapacity, so Estadio(0) gives 2*9000 + 2*4500 = 27000 and Estadio(1000) gives 31000.
    /// </summary>
    private static StadiumSetupInfo Estadio(int cantos, int lado = 9000, int fundo = 4500)
    {
        StandSetupInfo T(int c) => new() { capacity = c, age = 10, hasRoof = 1 };
        return new StadiumSetupInfo
        {
            stadiumID = 1, stadiumCapacity = 2 * lado + 2 * fundo + 4 * cantos,
            topStandSetupInfo = T(lado), botStandSetupInfo = T(lado), leftStandSetupInfo = T(fundo), rightStandSetupInfo = T(fundo),
            topLeftStandSetupInfo = T(cantos), topRightStandSetupInfo = T(cantos), bottomLeftStandSetupInfo = T(cantos), bottomRightStandSetupInfo = T(cantos),
        };
    }

    /// <summary>
    /// Lists the capacities in Aplicador.Nomes order. The [4..] slices below treat index 4 onward
    /// as the four corners.
    /// </summary>
    private static int[] Capacidades(StadiumSetupInfo s) => Aplicador.Nomes.Select(n => Aplicador.Ler(in s, n).capacity).ToArray();

    /// <summary>
    /// Each row gives a layout and the stands it must zero. "No-Ends" is capitalised yet still
    /// zeroes left and right. "oval" zeroes nothing and must log a warning.
    /// </summary>
    [Theory]
    [InlineData("default", "")]
    [InlineData("No-Ends", "left right")]
    [InlineData("two-stands", "left right topLeft topRight bottomLeft bottomRight")]
    [InlineData("three-stands", "right topRight bottomRight")]
    [InlineData("one-stand", "bottom left right topLeft topRight bottomLeft bottomRight")]
    [InlineData("oval", "")]
    public void LayoutZeraAsTribunasDaLista(string layout, string zeradas)
    {
        var s = Estadio(1000);
        var c = new PitchSetupInfo { pitchLength = 105, pitchWidth = 68 };
        // LogDurante returns whatever the plug-in logged while the action ran.
        var log = Ambiente.LogDurante(() => Aplicador.Aplicar(ref s, ref c, new ConfigEstadio { Stands = new Arquibancadas { Layout = layout } }));
        var esperadas = zeradas.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var n in Aplicador.Nomes)
            Assert.Equal(esperadas.Contains(n) ? 0 : Aplicador.Ler(Estadio(1000), n).capacity, Aplicador.Ler(in s, n).capacity);
        // The unknown-layout message appears only for "oval", so the known layouts log no such
        // warning.
        Assert.Equal(layout == "oval", log.Contains("layout 'oval' desconhecido"));
    }

    [Fact]
    public void EscalaLigaCantosNoSaltoEGravaNoMaximo49000()
    {
        // One 105x68 pitch serves all three cases, because this test looks only at capacities.
        var c = new PitchSetupInfo { pitchLength = 105, pitchWidth = 68 };
        // Salto de 27000 para 60000: os cantos vazios ganham 60000/14 antes de escalar.
        var s = Estadio(0);
        // 27000 to 60000 is a jump of about 2.2 times. Aplicar is expected to return 1 here.
        Assert.Equal(1, Aplicador.Aplicar(ref s, ref c, new ConfigEstadio { Stands = new Arquibancadas { Scale = 60000 } }));
        // Each corner ends up between 4285, which is 60000/14 rounded down, and 6000.
        Assert.All(Capacidades(s)[4..], cap => Assert.InRange(cap, 4285, 6000));
        // The sum may fall up to 10 short of the request, which allows for integer rounding across
        // the eight stands.
        Assert.InRange(Capacidades(s).Sum(), 59990, 60000);
        // The declared stadium capacity stops at 49000 even though the stands hold 60000.
        Assert.Equal(49000, s.stadiumCapacity);
        // Pedido acima de 140000: as tribunas param em 140000.
        s = Estadio(0);
        Aplicador.Aplicar(ref s, ref c, new ConfigEstadio { Stands = new Arquibancadas { Scale = 200000 } });
        // The 200000 request is held at 140000 in total, with the same rounding slack.
        Assert.InRange(Capacidades(s).Sum(), 139990, 140000);
        // Salto pequeno (até 15%): cantos continuam vazios; Stadium.Capacity vale por cima da escala.
        s = Estadio(0);
        // 30000/27000 is about 1.11, which is under the 15% jump.
        Aplicador.Aplicar(ref s, ref c, new ConfigEstadio { Stands = new Arquibancadas { Scale = 30000 }, Stadium = new Geral { Capacity = 55000 } });
        Assert.All(Capacidades(s)[4..], cap => Assert.Equal(0, cap));
        Assert.InRange(Capacidades(s).Sum(), 29990, 30000);
        // Stadium.Capacity of 55000 goes through unchanged, above the 49000 cap that applies to
        // the scaled value.
        Assert.Equal(55000, s.stadiumCapacity);
    }

    [Fact]
    public void CampoDaReceitaSoDentroDosLimitesESoSeOJogoNaoTemOuForcado()
    {
        // The recipe asks for a 110x70 pitch. Each call below starts from a fresh stadium, and
        // only the pitch the game gives changes.
        var cfg = new ConfigEstadio { Pitch = new Gramado { Length = 110, Width = 70 } };
        (float, float) Aplicar(float l, float w, ConfigEstadio k)
        {
            var s = Estadio(0);
            var c = new PitchSetupInfo { pitchLength = l, pitchWidth = w };
            Aplicador.Aplicar(ref s, ref c, k);
            return (c.pitchLength, c.pitchWidth);
        }
        // The game already has 105x68, so the recipe's pitch is not applied.
        Assert.Equal((105f, 68f), Aplicar(105, 68, cfg));
        // With the game at 80x40, the recipe's 110x70 is applied.
        Assert.Equal((110f, 70f), Aplicar(80, 40, cfg));
        // Length 121 and width 44 are both rejected, so the game's 80x40 stays.
        Assert.Equal((80f, 40f), Aplicar(80, 40, new ConfigEstadio { Pitch = new Gramado { Length = 121, Width = 44 } }));
        // Each dimension is checked on its own: length 89 is refused while width 90 is accepted.
        Assert.Equal((80f, 90f), Aplicar(80, 40, new ConfigEstadio { Pitch = new Gramado { Length = 89, Width = 90 } }));
        try
        {
            // ForcarCampo is static, so it is reset in finally or the shared host would keep
            // forcing the pitch for later tests.
            Aplicador.ForcarCampo = true;
            Assert.Equal((110f, 70f), Aplicar(105, 68, cfg));
        }
        finally { Aplicador.ForcarCampo = false; }
    }

    [Fact]
    public void CorLeHexDe6Ou8Digitos()
    {
        Assert.True(Cor.Tentar("FF8000", out var c));
        // Six digits read as RRGGBB with alpha 1. For example, 0x80 = 128 gives green 128/255.
        Assert.Equal(new Color(1f, 128 / 255f, 0f, 1f), c);
        // Surrounding spaces and a leading '#' are accepted. Eight digits read as RRGGBBAA.
        Assert.True(Cor.Tentar(" #11223344 ", out c));
        Assert.Equal(new Color(0x11 / 255f, 0x22 / 255f, 0x33 / 255f, 0x44 / 255f), c);
        Assert.True(Cor.Tentar("#ffffff", out c));
        Assert.Equal(Color.white, c);
        // Rejected inputs: null, empty, blank, 5 and 7 digits, non-hex letters, and 10 digits.
        foreach (var ruim in new[] { null, "", "  ", "12345", "1234567", "GG0000", "#FF00FF00FF" })
            Assert.False(Cor.Tentar(ruim!, out _));
    }

    [Fact]
    public void ReceitasRelidasQuandoMudamEEscolhidasPeloId()
    {
        // The recipe files go in the shared host's estadios folder, so they are removed in
        // finally.
        var est = Path.Combine(Ambiente.Pasta, "estadios");
        var r1 = Path.Combine(est, "i6_r1.json");
        var outras = new[] { Path.Combine(est, "i6_r2.json"), Path.Combine(est, "i6_r3.json") };
        try
        {
            // A forced reload sets the baseline count and signature before the test adds files.
            Receitas.Recarregar(forcar: true);
            var (total, assinatura) = (Receitas.Total, Receitas.Assinatura);
            // Lowercase keys, a padded key, a comment and a trailing comma must still load, with "
            // 9271 " matching id 9271.
            File.WriteAllText(r1, """{"chave":" 9271 ","nome":"R1", /* comentário */ }""");
            // A recipe without a key is logged and skipped.
            File.WriteAllText(outras[0], """{"Nome":"sem chave"}""");
            // Broken JSON is logged as an error and not counted.
            File.WriteAllText(outras[1], "{ isto não é json");
            var log = Ambiente.LogDurante(Receitas.RecarregarSeMudou);
            Assert.Contains("receita 'i6_r2.json' sem Chave (id do estádio); ignorada", log);
            Assert.Contains("receita 'i6_r3.json' com erro", log);
            // Only r1 adds to the total, and the signature changes with the files.
            Assert.Equal(total + 1, Receitas.Total);
            Assert.NotEqual(assinatura, Receitas.Assinatura);
            Assert.Equal("R1", Receitas.Para(9271, 30000)?.Nome);
            // A lookup for another id finds nothing, because there is no fallback recipe.
            Assert.Null(Receitas.Para(9272, 30000));
            // Sem mudança nos arquivos não relê; com mudança, Montada segue a receita nova pela chave.
            Assert.DoesNotContain("receitas:", Ambiente.LogDurante(Receitas.RecarregarSeMudou));
            // Rewriting r1 changes the files again, so the next RecarregarSeMudou reloads.
            File.WriteAllText(r1, """{"Chave":"9271","Nome":"R1 nova"}""");
            Receitas.RecarregarSeMudou();
            Assert.Equal("R1 nova", Receitas.Montada(9271)?.Nome);
            // Campo neutro marcado: Para usa a receita marcada; desmarcado, volta ao id.
            Receitas.MarcarNeutro(9272, true, Receitas.DaChave(9271));
            Assert.Equal("R1 nova", Receitas.Para(9272, 30000)?.Nome);
            // Unmarking clears both Para and Montada for 9272.
            Receitas.MarcarNeutro(9272, false, null);
            Assert.Null(Receitas.Para(9272, 30000));
            Assert.Null(Receitas.Montada(9272));
        }
        finally
        {
            foreach (var f in outras.Append(r1)) File.Delete(f);
            // Reloading after the deletes leaves the shared host with the baseline recipes for
            // other tests.
            Receitas.Recarregar(forcar: true);
        }
    }

    [Fact]
    public void NeutroSoComMandanteConhecidoEOutro()
    {
        // One Cup match info is reused for every decision below.
        var info = new MatchInfo { competitionType = CompetitionType.Cup };
        // 9281 has been seen with home team 91001. 9282 has owner 91003 and has also been seen
        // with home team 91004.
        Vistos.NotarMandante(9281, 91001);
        Vistos.NotarDono(9282, 91003);
        Vistos.NotarMandante(9282, 91004);
        // 91002 at 9281 is neutral. No recipe comes with it, because no home ground of 91002 is
        // known.
        var d = Neutros.Decidir(9281, 30000, 91002, in info, 1);
        Assert.Equal((true, null, "estádio (cap 30000) visto com o mandante 91001; casa do mandante desconhecida"), (d.Neutro, d.Receita, d.Motivo));
        Assert.Equal("o mandante joga em casa", Neutros.Decidir(9281, 30000, 91001, in info, 1).Motivo);
        // O stadiums_seen.json da parte 002 guarda só os 32 bits de baixo do id do time.
        Assert.False(Neutros.Decidir(9281, 30000, 91001 + (1L << 32), in info, 1).Neutro);
        // Both the recorded owner and a home team seen there count as at home.
        Assert.False(Neutros.Decidir(9282, 30000, 91003, in info, 1).Neutro);
        Assert.False(Neutros.Decidir(9282, 30000, 91004, in info, 1).Neutro);
        // A stadium with no recorded home team gives a motive instead of neutral.
        Assert.Equal("mandante do estádio desconhecido", Neutros.Decidir(9289, 30000, 91001, in info, 1).Motivo);
        // Home team id 0 is never neutral.
        Assert.False(Neutros.Decidir(9281, 30000, 0, in info, 1).Neutro);
    }

    [Fact]
    public void ModoLeveAutoPelaRamSimENao()
    {
        // The forced RAM value is saved so that finally can put it back along with mode "auto".
        var antes = SystemInfo.MemoriaForcada;
        // Sets the RAM the plug-in will see, decides the mode, and reports whether light mode
        // ended up on.
        bool Com(string modo, int ram) { SystemInfo.MemoriaForcada = ram; ModoLeve.Decidir(modo); return ModoLeve.Ativo; }
        try
        {
            // In auto, 8192 MB turns light mode on, while 16384 MB and 0 (unknown) leave it off.
            Assert.True(Com("auto", 8192));
            Assert.False(Com("auto", 16384));
            Assert.False(Com("auto", 0));
            // The value is trimmed and matched without regard to case.
            Assert.True(Com(" SIM ", 16384));
            Assert.False(Com("nao", 8192));
            // Both "nao" and "não" turn it off, even with little RAM.
            Assert.False(Com("não", 8192));
            // An unknown value is logged and treated as auto, so 8192 MB still turns the mode on.
            Assert.Contains("modo leve: valor 'talvez' desconhecido; vale auto", Ambiente.LogDurante(() => Assert.True(Com("talvez", 8192))));
        }
        finally { SystemInfo.MemoriaForcada = antes; ModoLeve.Decidir("auto"); }
    }
}
