using Xunit;

namespace Tests;

public class CargaTests
{
    [Fact]
    public void AsDuasClassesCarregamPeloChainloaderEVigiaTrabalha()
    {
        var h = Ambiente.H;
        var plugins = BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins;
        Assert.Contains("tao.stadiummod", plugins.Keys);
        Assert.Contains("tao.stadiummod.guarda", plugins.Keys);
        Assert.Equal(Path.Combine(Ambiente.Pasta, "VallaNia.dll"), plugins["tao.stadiummod"].Location);
        var log = Ambiente.LogDurante(() => { h.Executar("match 700 capacity=20000"); h.Esperar(8); h.Executar("end"); h.Esperar(1); });
        // Vigia found the stadium and, 6 s later, ran the repaint window.
        Assert.Contains("estádio montado (id 700)", log);
        Assert.Contains("estádio 700: sem receita, 0 material(is) pintado(s)", log);
    }
}

public class EstudioCargaTests
{
    [Fact]
    public void OEstudioCarregaAoLadoDoVallaNiaEOControladorTrabalha()
    {
        var h = Ambiente.H;
        var p = BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins["fm27.stadiummod"];
        Assert.Equal(Path.Combine(Ambiente.Plugins, "SyveRia", "VallaNia", "FM27StadiumMod.dll"), p.Location);
        var log = Ambiente.LogDurante(() => { h.Executar("match 701 capacity=20000"); h.Esperar(8.5f); h.Executar("end"); });
        // StadiumController found the stadium and, after its 6 s settle, read its config.
        Assert.Contains("Stadium detected", log);
        Assert.Contains("Stadium ready: id=701", log);
    }
}
