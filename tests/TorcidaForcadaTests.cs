using FM.Graphics;
using FM.Graphics.Crowd;
using Xunit;
using Q = FM.Graphics.IURPQualityManager.CrowdQuality;

namespace Tests;

public class TorcidaForcadaTests
{
    // V13: the game's crowd set to Off; a stadium with a mesh recipe gets Low with people (half
    // the stadium in the light regime), every crowd member at the far LOD and a far plane of
    // 1500; the next stadium without a recipe has the game's Off again.
    [Fact]
    public void TorcidaEmOffViraLowSoNoEstadioDaReceita()
    {
        var h = Ambiente.H;
        var q = URPQualityManager.Instance;
        HostSeparado.Receita(Ambiente.Pasta, 8130, "t8torcida");
        try
        {
            h.Executar("crowd Off");
            var log = Ambiente.LogDurante(() => { h.Executar("match 8130 capacity=20000"); h.Esperar(1); });
            var p = Jogo.Partida.Atual!;
            Assert.Equal(Q.Low, q.Crowd);
            Assert.True(q.AllowCrowdPeople);
            Assert.Contains("torcida forçada na malha: gráfico baixo", log);
            Assert.Equal(10000, p.Torcida.Pessoas);
            var render = (CrowdRenderIndirect)p.Torcida.m_crowdRender!;
            Assert.Equal(new UnityEngine.Vector4(1000, 1000, 1000, 0.0005f), render.m_lodThresholds);
            Assert.Equal(1500, p.CameraTv.farClipPlane);
            h.Executar("end");

            h.Executar("match 8131 capacity=20000");
            h.Esperar(1);
            p = Jogo.Partida.Atual!;
            Assert.Equal(Q.Off, q.Crowd);
            Assert.False(q.AllowCrowdPeople);
            Assert.Equal(0, p.Torcida.Pessoas);
            Assert.Equal(800, p.CameraTv.farClipPlane);
            h.Executar("end");
        }
        finally
        {
            h.Executar("crowd Default");
            File.Delete(Path.Combine(Ambiente.Pasta, "estadios", "t8torcida.json"));
            Directory.Delete(Path.Combine(Ambiente.Pasta, "estadios", "t8torcida"), true);
        }
    }
}
