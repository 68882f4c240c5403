/*
 * The input of the stadium-replacement tests (issue 7), written into VallaNia's folder: a small
 * .glb made by a tiny glTF-binary writer (lado_* stands, a roof, low walls in the board zone), the
 * seats, the festival anchors, a supporters' profile, a stand-in bundle with its lightmaps, and
 * the recipes for stadiums 7701 (mesh) and 7702 (3D model).
 */
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Tests;

/// <summary>Um .glb pequeno: cada parte é um nó com uma malha; cada primitiva tem um material.</summary>
public static class GlbEscritor
{
    public sealed record Parte(string Nome, Vector3[] V, (string Mat, int[] T)[] Prims, string No = "");

    /// <summary>Escreve no quadro do Unity: o leitor espelha z e desfaz a troca da ordem dos
    /// lados. <paramref name="ajuste"/> mexe no JSON (para os .glb estragados).</summary>
    public static byte[] Escrever(IEnumerable<Parte> partes, Func<string, string>? ajuste = null)
    {
        var bin = new MemoryStream();
        var w = new BinaryWriter(bin);
        var acessos = new List<string>(); var vistas = new List<string>(); var malhas = new List<string>(); var nos = new List<string>(); var mats = new List<string>();
        int Acesso(int tipo, int n, string forma, int ini)
        {
            vistas.Add($"{{\"buffer\":0,\"byteOffset\":{ini},\"byteLength\":{bin.Length - ini}}}");
            acessos.Add($"{{\"bufferView\":{vistas.Count - 1},\"componentType\":{tipo},\"count\":{n},\"type\":\"{forma}\"}}");
            return acessos.Count - 1;
        }
        foreach (var p in partes)
        {
            int ini = (int)bin.Length;
            foreach (var v in p.V) { w.Write(v.x); w.Write(v.y); w.Write(-v.z); }
            int pos = Acesso(5126, p.V.Length, "VEC3", ini);
            var prims = new List<string>();
            foreach (var (mat, t) in p.Prims)
            {
                ini = (int)bin.Length;
                for (int i = 0; i + 2 < t.Length; i += 3) { w.Write(t[i]); w.Write(t[i + 2]); w.Write(t[i + 1]); }
                if (!mats.Contains(mat)) mats.Add(mat);
                prims.Add($"{{\"attributes\":{{\"POSITION\":{pos}}},\"indices\":{Acesso(5125, t.Length, "SCALAR", ini)},\"material\":{mats.IndexOf(mat)}}}");
            }
            malhas.Add($"{{\"primitives\":[{string.Join(",", prims)}]}}");
            nos.Add($"{{\"name\":\"{p.Nome}\",\"mesh\":{malhas.Count - 1}{p.No}}}");
        }
        var json = $"{{\"asset\":{{\"version\":\"2.0\"}},\"nodes\":[{string.Join(",", nos)}],\"meshes\":[{string.Join(",", malhas)}]," +
                   $"\"materials\":[{string.Join(",", mats.Select(m => $"{{\"name\":\"{m}\"}}"))}],\"accessors\":[{string.Join(",", acessos)}]," +
                   $"\"bufferViews\":[{string.Join(",", vistas)}],\"buffers\":[{{\"byteLength\":{bin.Length}}}]}}";
        if (ajuste != null) json = ajuste(json);
        var j = Encoding.UTF8.GetBytes(json);
        var b = bin.ToArray();
        int jl = (j.Length + 3) & ~3, bl = (b.Length + 3) & ~3;
        var saida = new MemoryStream();
        var s = new BinaryWriter(saida);
        s.Write(0x46546C67u); s.Write(2u); s.Write((uint)(28 + jl + bl));
        s.Write(jl); s.Write(0x4E4F534Au); s.Write(j); for (int i = j.Length; i < jl; i++) s.Write((byte)' ');
        s.Write(bl); s.Write(0x004E4942u); s.Write(b); for (int i = b.Length; i < bl; i++) s.Write((byte)0);
        return saida.ToArray();
    }

    /// <summary>Grade de linhas × colunas de vértices, dois triângulos por célula.</summary>
    public static (Vector3[] V, int[] T) Grade(int linhas, int colunas, Func<int, int, Vector3> p)
    {
        var v = new List<Vector3>();
        var t = new List<int>();
        for (int r = 0; r < linhas; r++)
            for (int c = 0; c < colunas; c++)
            {
                v.Add(p(r, c));
                if (r == 0 || c == 0) continue;
                int a = (r - 1) * colunas + c - 1, d = r * colunas + c;
                t.AddRange(new[] { a, a + 1, d, a, d, d - 1 });
            }
        return (v.ToArray(), t.ToArray());
    }
}

/// <summary>O estádio de teste "arena7" (id 7701) e o modelo 3D "modelo7" (id 7702).</summary>
public static class Arena
{
    public const int Id = 7701, IdModelo = 7702, Mandante = 7001;
    public const string Slug = "arena7", Perfil = "arena7_galo";
    /// <summary>A partida na arena, sempre com o mesmo mandante (outro mandante faria dela campo neutro).</summary>
    public static readonly string Partida = $"match {Id} home={Mandante}";

    static string Pasta => Ambiente.Pasta;
    public static string Receita(int id) => Path.Combine(Pasta, "estadios", $"t7_{id}.json");

    /// <summary>As partes da malha (quadro da malha: x = largura, top em −x; z = comprimento).</summary>
    public static List<GlbEscritor.Parte> Partes()
    {
        const string assento = "cor:#1E3A8A", teto = "cor:#C0C0C0", muro = "cor:#9E9E9E";
        // Arquibancadas em degraus: a fila 0 a 0,5 m do chão, +1,5 m por fila.
        var top = GlbEscritor.Grade(11, 17, (r, c) => new Vector3(-(36 + 2 * r), 0.5f + 1.5f * r, -40 + 5 * c));
        var tetoTop = GlbEscritor.Grade(2, 2, (r, c) => new Vector3(-40 - 20 * r, 18.5f, -40 + 80 * c));
        var left = GlbEscritor.Grade(7, 17, (r, c) => new Vector3(-32 + 4 * c, 0.5f + 1.5f * r, -(55 + 2 * r)));
        var vTop = top.V.Concat(tetoTop.V).ToArray();
        var tTeto = tetoTop.T.Select(i => i + top.V.Length).ToArray();
        static Vector3[] Espelho(Vector3[] v, bool x) => v.Select(p => x ? new Vector3(-p.x, p.y, p.z) : new Vector3(p.x, p.y, -p.z)).ToArray();
        static int[] Inverte(int[] t) => t.Select((_, i) => t[i - i % 3 + (2 - i % 3)]).ToArray();
        // Muros baixos (0 a 4 m) na faixa das placas do fundo: um corta uma placa, o outro tapa outra.
        var muros = new[] { new Vector3(-34, 0, -53.8f), new Vector3(-30.5f, 0, -53.8f), new Vector3(-34, 4, -53.8f), new Vector3(-30.5f, 4, -53.8f),
                            new Vector3(14, 0, 53.8f), new Vector3(30, 0, 53.8f), new Vector3(14, 4, 53.8f), new Vector3(30, 4, 53.8f) };
        return new()
        {
            new("lado_top", vTop, new[] { (assento, top.T), (teto, tTeto) }),
            new("lado_bottom", Espelho(top.V, true), new[] { (assento, Inverte(top.T)) }),
            new("lado_left", left.V, new[] { (assento, left.T) }),
            new("lado_right", Espelho(left.V, false), new[] { (assento, Inverte(left.T)) }),
            new("muros", muros, new[] { (muro, new[] { 0, 2, 3, 0, 3, 1, 4, 6, 7, 4, 7, 5 }) }),
        };
    }

    static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Assentos por lado: x, y, z e a direção (dx, dz) para o campo.</summary>
    static string Assentos()
    {
        IEnumerable<string> Lado(int fileiras, int colunas, Func<int, int, (float x, float y, float z, float dx, float dz)> p) =>
            Enumerable.Range(0, fileiras * colunas).Select(i => p(i / colunas, i % colunas)).Select(a => $"[{F(a.x)},{F(a.y)},{F(a.z)},{F(a.dx)},{F(a.dz)}]");
        var top = Lado(10, 32, (r, c) => (-(37 + 2 * r), 1.7f + 1.5f * r, -38.75f + 2.5f * c, 1, 0));
        var bottom = Lado(10, 32, (r, c) => (37 + 2 * r, 1.7f + 1.5f * r, -38.75f + 2.5f * c, -1, 0));
        var left = Lado(6, 30, (r, c) => (-29 + 2 * c, 1.7f + 1.5f * r, -(56 + 2 * r), 0, 1));
        var right = Lado(6, 30, (r, c) => (-29 + 2 * c, 1.7f + 1.5f * r, 56 + 2 * r, 0, -1));
        return $"{{\"top\":[{string.Join(",", top)}],\"bottom\":[{string.Join(",", bottom)}],\"left\":[{string.Join(",", left)}],\"right\":[{string.Join(",", right)}]}}";
    }

    /// <summary>Escreve tudo: malha, assentos, âncoras, perfil da torcida, bundle e receitas.</summary>
    public static void Escrever()
    {
        var est = Path.Combine(Pasta, "estadios", Slug);
        Directory.CreateDirectory(est);
        File.WriteAllBytes(Path.Combine(est, Slug + ".glb"), GlbEscritor.Escrever(Partes()));
        File.WriteAllText(Path.Combine(est, Slug + "_assentos.json"), Assentos());
        File.WriteAllText(Path.Combine(est, Slug + ".ancoras"),
            "# festa da arena\nfaixa -36.5 2 0 8 1.2\nfaixa 36.5 2 -20\nmastro -57 16.5 10\nmastro -57 16.5 -10\nbandeirao 0 8 -62 16 10\nbola 1 2 3\n");
        var perfil = Path.Combine(Pasta, "torcida", Perfil);
        Directory.CreateDirectory(perfil);
        File.WriteAllText(Path.Combine(perfil, "cores.txt"), "000000 FFFFFF\n");
        var png = new Texture2D(8, 4);
        File.WriteAllBytes(Path.Combine(perfil, "faixa_1.png"), png.EncodeToPNG());
        File.WriteAllText(Path.Combine(Pasta, "torcida", "times.txt"), $"{Mandante}:{Perfil}\n");

        var e3d = Path.Combine(Pasta, "estadios3d");
        Directory.CreateDirectory(e3d);
        File.WriteAllText(Path.Combine(e3d, "modelo7.bundle"),
            "{\"prefabs\":{\"assets/modelo7.prefab\":{\"name\":\"Modelo7\",\"children\":[" +
            "{\"name\":\"MESH_Pitch\",\"children\":[{\"name\":\"Grama\",\"mesh\":\"box\",\"size\":[64,0.1,100],\"color\":\"#2E7D32\"}]}," +
            "{\"name\":\"Arquibancada\",\"position\":[-50,8,0],\"mesh\":\"box\",\"size\":[20,16,100],\"color\":\"#9E9E9E\"}]}}," +
            "\"textures\":{\"Lightmap-0_comp_light\":\"lm0.png\"}}");
        File.WriteAllBytes(Path.Combine(e3d, "lm0.png"), png.EncodeToPNG());
        File.WriteAllText(Path.Combine(e3d, "modelo7_lightmaps.json"),
            "{\"lightmapCount\":1,\"renderers\":[{\"path\":\"Arquibancada\",\"lightmapIndex\":0,\"scaleOffsetX\":0.5,\"scaleOffsetY\":0.5,\"scaleOffsetZ\":0.25,\"scaleOffsetW\":0}]}");

        File.WriteAllText(Receita(Id), $"{{\"Chave\":\"{Id}\",\"Nome\":\"Arena 7\",\"Malha\":\"{Slug}\"}}");
        File.WriteAllText(Receita(IdModelo), $"{{\"Chave\":\"{IdModelo}\",\"Nome\":\"Modelo 7\",\"Modelo3d\":\"modelo7\"}}");
    }

    /// <summary>Apaga o que Escrever pôs na pasta.</summary>
    public static void Apagar()
    {
        var e3d = Path.Combine(Pasta, "estadios3d");
        foreach (var f in new[] { Receita(Id), Receita(IdModelo), Path.Combine(Pasta, "torcida", "times.txt"),
                     Path.Combine(e3d, "modelo7.bundle"), Path.Combine(e3d, "lm0.png"), Path.Combine(e3d, "modelo7_lightmaps.json") }) File.Delete(f);
        foreach (var d in new[] { Path.Combine(Pasta, "estadios", Slug), Path.Combine(Pasta, "torcida", Perfil) })
            if (Directory.Exists(d)) Directory.Delete(d, true);
    }
}
