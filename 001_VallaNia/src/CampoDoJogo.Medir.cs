/*
 * The other half of CampoDoJogo: measures, in the mesh as it was modelled for 105 × 68, how far
 * each side must move outward so the mesh starts only after the room the official boards and the
 * goal net need. Only vertices in the low band (0.25 to 3 m, as PlacasAjuste uses) count. Per side
 * the nearest points beyond the line go through QuantoAfastar with the wanted room: EspacoLateral along the
 * touchlines, EspacoFundo behind the goal lines and EspacoGol in the zone behind the goal, and
 * EspacoCanto for points just past the corner. The result is one shift per side: 0 = x<0 (top),
 * 1 = x>0 (bottom), 2 = z<0 (left), 3 = z>0 (right).
 */
namespace VallaNia;

internal static partial class CampoDoJogo
{
    /// <summary>Quanto afastar cada lado da malha: top, bottom, left, right (m).</summary>
    static float[] Medir(Glb glb)
    {
        // Por lado: ao longo da linha, no canto e (só nos fundos) atrás do gol.
        var linha = new[] { new List<float>(), new List<float>(), new List<float>(), new List<float>() };
        var canto = new[] { new List<float>(), new List<float>(), new List<float>(), new List<float>() };
        var gol = new[] { new List<float>(), new List<float>() };
        foreach (var parte in glb.Partes)
        {
            foreach (var p in parte.Posicoes)
            {
                if (p.y < 0.25f || p.y > 3f) continue; // só a faixa baixa, onde ficam placas e rede
                float ax = Math.Abs(p.x), az = Math.Abs(p.z);
                int lx = p.x < 0 ? 0 : 1, lz = p.z < 0 ? 2 : 3;
                if (ax > MeiaLarguraMalha && az <= MeioComprimentoMalha) linha[lx].Add(ax);
                else if (az > MeioComprimentoMalha && ax <= MeiaLarguraMalha)
                {
                    if (ax < ZonaGol) gol[lz - 2].Add(az);
                    else linha[lz].Add(az);
                }
                else if (ax > MeiaLarguraMalha && az > MeioComprimentoMalha)
                {
                    // Canto: o ponto que passa pouco de uma linha aperta o outro lado.
                    if (az - MeioComprimentoMalha < EspacoCanto) canto[lx].Add(ax);
                    if (ax - MeiaLarguraMalha < EspacoCanto) canto[lz].Add(az);
                }
            }
        }
        var r = new float[4];
        for (int i = 0; i < 4; i++)
        {
            bool lateral = i < 2;
            float l = lateral ? MeiaLarguraMalha : MeioComprimentoMalha;
            r[i] = Math.Max(QuantoAfastar(linha[i], l, lateral ? EspacoLateral : EspacoFundo), QuantoAfastar(canto[i], l, EspacoCanto));
            if (!lateral) r[i] = Math.Max(r[i], QuantoAfastar(gol[i - 2], l, EspacoGol));
        }
        return r;
    }
}
