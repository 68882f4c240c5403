using System.Text.Json;
using Xunit;

namespace Tests;

/// <summary>
/// One game in a separate host with Dev.Diagnostico, Entorno.Diagnostico and Entorno.Abrasileirar
/// on (read at load): a match in a stadium with the plug-in's mesh and seats, 23 s in the match,
/// then three requests to the photographer, one after the other; the game then closes.
/// </summary>
public sealed class Rodada : IDisposable
{
    public HostSeparado H { get; }
    public string Cena { get; }
    public string Fotos => Path.Combine(H.Pasta, "fotografo");

    public Rodada()
    {
        H = new HostSeparado("diag", "[Dev]\nDiagnostico = true\n[Entorno]\nDiagnostico = true\nAbrasileirar = true\n", j =>
        {
            HostSeparado.Receita(j.Pasta, 8180, "t8diag");
            File.WriteAllText(Path.Combine(j.Pasta, "estadios", "t8diag", "t8diag_assentos.json"), """{"top":[[-50,2,0,1,0],[-50,3,5,1,0]],"bottom":[[50,2,0,-1,0]]}""");
            for (int i = 1; i <= 6; i++) File.WriteAllText(Path.Combine(j.Pasta, $"diagnostico_2020010{i}_000000.log"), "");
            File.WriteAllText(Path.Combine(j.Pasta, "diagnostico.txt"), "");
        });
        int antes = H.Saida.Length;
        H.Executar("match 8180 seed=5", "wait 23");
        Cena = H.Saida[antes..];
        Pedido("""{"id":"a","espera":0.5,"angulos":[{"nome":"alto","pos":[0,60,-90],"olhar":[0,0,0]},{"nome":"lado","pos":[-80,20,0],"fov":30},{"nome":"jogo","jogo":true}]}""", 5);
        Pedido("""{"ID":"b","Espera":0,"ANGULOS":[{"POS":[0,50,-80]},{"Nome":"vista lateral/1","pos":[-80,20,0],"FOV":1}]}""", 4);
        Pedido("""{"angulos":[{"nome":"x","pos":[0,1,2]}]}""", 2);
        H.Executar("end", "wait 2");
        H.Fechar();
    }

    private void Pedido(string json, int espera)
    {
        Directory.CreateDirectory(Fotos);
        File.WriteAllText(Path.Combine(Fotos, "pedido.json"), json);
        H.Executar($"wait {espera}");
    }

    public void Dispose() => H.Dispose();
}

public class DiagnosticoTests : IClassFixture<Rodada>
{
    private readonly Rodada _r;
    public DiagnosticoTests(Rodada r) { _r = r; }

    // V17: the city around the stadium logged and dumped after 20 s; the buildings recoloured.
    [Fact]
    public void EntornoDumpadoEPredioscomCoresBrasileiras()
    {
        var dump = File.ReadAllText(Path.Combine(_r.H.Pasta, "dumps", "entorno_8180.txt"));
        Assert.StartsWith("# entorno do estádio 8180", dump);
        Assert.Contains("## 40 renderer(s), 40 com MaterialPropertyBlock", dump);
        Assert.Contains("shader='FM/City/Building'", dump);
        Assert.Contains("entorno-diag: CityConfigBuilder.Build região=1 população=400000", _r.H.Saida);
        Assert.Contains("entorno: abrasileirar pintou 20 prédio(s)", _r.H.Saida);
        string[] paleta = { "F2EFE6", "EADBB5", "E9C46A", "9EC5E0", "E8B4B8", "A8C99A", "E3A07A", "C9C6BF" };
        var predios = _r.Cena.Split('\n').Where(l => l.Contains("+ House_") || l.Contains("+ Office_") || l.Contains("+ Apartment_")).ToList();
        Assert.Equal(20, predios.Count);
        Assert.All(predios, l => Assert.Contains(paleta, c => l.Contains($"_BaseColor=#{c}FF")));
    }

    // V18: the timeline file, the stadium dump with a camera sample, and the tunnel lines.
    [Fact]
    public void LinhaDoTempoDumpETunel()
    {
        var diag = File.ReadAllText(Directory.GetFiles(_r.H.Pasta, "diagnostico_*.log").Max()!);
        Assert.Contains("[diag] +", diag);
        Assert.Contains("build diagnóstico do VallaNia 1.7.2", diag);
        Assert.Contains("Vigia: estádio novo id=8180", diag);
        Assert.Contains("Unity: Application.unloading", diag);
        Assert.Contains("processo encerrando (ProcessExit)", diag);
        var dump = File.ReadAllText(Path.Combine(_r.H.Pasta, "dumps", "8180.txt"));
        Assert.Contains("stadiumID=8180", dump);
        Assert.Contains("## StadiumSeats", dump);
        Assert.Contains("## câmeras amostra 1", dump);
        Assert.Contains("tunel: 'TopStands[Holder]' m_standTunnel='StadiumTunnel'", _r.H.Saida);
        Assert.Contains("tunel: na cena 4 objeto(s) com 'unnel' no nome", _r.H.Saida);
    }

    // Diag keeps the 5 newest timeline files: the new one and the 4 newest of the 6 laid before.
    [Fact]
    public void DiagGuardaOsCincoMaisNovos()
    {
        var nomes = Directory.GetFiles(_r.H.Pasta, "diagnostico*").Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();
        Assert.Equal(6, nomes.Length);
        Assert.Equal("diagnostico.txt", nomes[0]);
        Assert.Equal(new[] { "20200103", "20200104", "20200105", "20200106" }, nomes[1..5].Select(n => n![12..20]));
        Assert.DoesNotContain("20200", nomes[5]);
    }

    // V19: one PNG per angle and feito.json; the game's framing after another angle is the game camera's own pose.
    [Fact]
    public void FotografoTiraUmaFotoPorAngulo()
    {
        var saida = Path.Combine(_r.Fotos, "saida", "a");
        foreach (var n in new[] { "alto", "lado", "jogo" })
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(saida, n + ".png"))[..4]);
        using var feito = JsonDocument.Parse(File.ReadAllText(Path.Combine(saida, "feito.json")));
        var r = feito.RootElement;
        Assert.Equal("a", r.GetProperty("id").GetString());
        Assert.Equal(new[] { "alto", "lado", "jogo" }, r.GetProperty("fotos").EnumerateArray().Select(f => f.GetString()));
        Assert.Equal(JsonValueKind.Null, r.GetProperty("erro").ValueKind);
        Assert.StartsWith("t8diag", r.GetProperty("malha").GetString());
        Assert.Contains("fotógrafo: foto 'alto' com a câmera em [0.0, 60.0, -90.0]", _r.H.Saida);
        Assert.Contains("fotógrafo: foto 'lado' com a câmera em [-80.0, 20.0, 0.0] rot [14.0, 90.0, 360.0] fov 30", _r.H.Saida);
        Assert.Contains("fotógrafo: foto 'jogo' com a câmera em [-70.0, 18.0, 0.0]", _r.H.Saida);
    }

    // The request: keys in any case; an angle without a name is angulo<i>, names keep only letters,
    // digits, '-' and '_'; fov missing or ≤ 1 is 40; without an id the request is dropped.
    [Fact]
    public void PedidoDoFotografo()
    {
        var saida = Path.Combine(_r.Fotos, "saida");
        Assert.Equal(new[] { "angulo0.png", "feito.json", "vistalateral1.png" }, Directory.GetFiles(Path.Combine(saida, "b")).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Contains("foto 'angulo0' com a câmera em [0.0, 50.0, -80.0] rot [32.0, 0.0, 0.0] fov 40", _r.H.Saida);
        Assert.Contains("foto 'vistalateral1' com a câmera em [-80.0, 20.0, 0.0] rot [14.0, 90.0, 360.0] fov 40", _r.H.Saida);
        Assert.Contains("fotógrafo: pedido vazio ou sem id; ignorado", _r.H.Saida);
        Assert.False(File.Exists(Path.Combine(_r.Fotos, "pedido.json")));
        Assert.Equal(new[] { "a", "b" }, Directory.GetDirectories(saida).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }
}
