/*
 * Turns a binary glTF byte array into parts that Unity code can build meshes from. Ler walks the
 * chunks to find the JSON and binary data, then handles every node that has a mesh: Matriz gives
 * its local matrix, and Floats and Inteiros read vertex and index data, finding the bytes with
 * Onde and bounds-checking them with Conferir. Vertices are transformed, mirrored on Z and
 * appended to one vertex array per node, while each triangle primitive adds its own index list and
 * material name. Bad lengths, offsets or indices raise InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace VallaNia;

// ---------------------------------------------------------------------------
// Um .glb é um GLB 2.0: cabeçalho ("glTF"), um bloco JSON e um bloco binário.
// ---------------------------------------------------------------------------
internal sealed class Glb
{
    /// <summary>
    /// Posicoes and Normais always have equal length; Triangulos and Materiais are parallel, entry
    /// i of each coming from the same primitive, with indices already pointing into the node's
    /// shared vertex arrays.
    /// </summary>
    internal sealed class Parte
    {
        public string Nome;
        public UnityEngine.Vector3[] Posicoes;
        public UnityEngine.Vector3[] Normais;
        public List<int[]> Triangulos = new(); // um por material
        public List<string> Materiais = new();
    }

    public readonly List<Parte> Partes = new();

    public static Glb Ler(byte[] b)
    {
        // Twenty bytes is the 12-byte header plus one 8-byte chunk header.
        if (b.Length < 20 || BitConverter.ToUInt32(b, 0) != 0x46546C67) // "glTF"
        {
            throw new System.IO.InvalidDataException("não é .glb");
        }
        // Each chunk is a 4-byte length, a 4-byte type, then that many data bytes.
        int p = 12;
        string json = null;
        int binIni = -1;
        while (p + 8 <= b.Length)
        {
            int len = BitConverter.ToInt32(b, p);
            // Subtracting instead of adding keeps a huge length from overflowing the bounds test.
            if (len < 0 || len > b.Length - p - 8)
            {
                throw new System.IO.InvalidDataException(".glb corrompido (bloco com tamanho inválido)");
            }
            uint tipo = BitConverter.ToUInt32(b, p + 4);
            if (tipo == 0x4E4F534A) json = System.Text.Encoding.UTF8.GetString(b, p + 8, len);       // "JSON"
            else if (tipo == 0x004E4942) binIni = p + 8;                                              // "BIN\0"
            // Unknown chunk types are skipped; a repeated JSON or BIN chunk replaces the earlier
            // one.
            p += 8 + len;
        }
        if (json == null || binIni < 0)
        {
            throw new System.IO.InvalidDataException(".glb sem JSON ou sem BIN");
        }

        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var raiz = doc.RootElement;
        var glb = new Glb();
        var acessores = raiz.GetProperty("accessors");
        var bufferViews = raiz.GetProperty("bufferViews");
        var malhas = raiz.GetProperty("meshes");
        var materiais = new List<string>();
        // Names are kept in file order so a primitive's material index can look its name up;
        // unnamed materials give an empty string.
        if (raiz.TryGetProperty("materials", out var mats))
        {
            foreach (var m in mats.EnumerateArray())
            {   // pelo NOME, não pelo índice
                materiais.Add(m.TryGetProperty("name", out var name) ? name.GetString() : "");
            }
        }

        foreach (var no in raiz.GetProperty("nodes").EnumerateArray())
        {
            if (!no.TryGetProperty("mesh", out var meshIdx))
            {
                continue;
            }
            // Vertices are baked into node space, so a part carries no separate transform.
            var m = Matriz(no);
            // Normais vão pela inversa transposta: com escala diferente por eixo, a própria
            // matriz as entortaria (uma matriz sem inversa fica como estava).
            var mn = Matrix4x4.Invert(m, out var inv) ? Matrix4x4.Transpose(inv) : m;
            var mesh = malhas[meshIdx.GetInt32()];
            var parte = new Parte
            {
                Nome = no.TryGetProperty("name", out var name) ? name.GetString() : "malha",
            };
            var pos = new List<UnityEngine.Vector3>();
            var nor = new List<UnityEngine.Vector3>();
            foreach (var prim in mesh.GetProperty("primitives").EnumerateArray())
            {
                if (prim.TryGetProperty("mode", out var modo) && modo.GetInt32() != 4)
                {
                    continue; // só triângulos
                }
                var attrs = prim.GetProperty("attributes");
                var p3 = Floats(b, binIni, acessores[attrs.GetProperty("POSITION").GetInt32()], bufferViews, 3);
                var n3 = attrs.TryGetProperty("NORMAL", out var nacc)
                    ? Floats(b, binIni, acessores[nacc.GetInt32()], bufferViews, 3) : null;
                // All primitives of the node share one vertex list, so indices are shifted: after
                // a first primitive of 24 vertices, index 0 of the second becomes 24.
                int baseVert = pos.Count;
                int n = p3.Length / 3;
                for (int v = 0; v < n; v++)
                {
                    var q = Vector3.Transform(new Vector3(p3[v * 3], p3[v * 3 + 1], p3[v * 3 + 2]), m);
                    pos.Add(new UnityEngine.Vector3(q.X, q.Y, -q.Z)); // glTF é destro; o Unity é canhoto
                    if (n3 != null)
                    {
                        // TransformNormal ignores translation, and normalizing undoes length
                        // changes from scale.
                        var d = Vector3.Normalize(Vector3.TransformNormal(
                            new Vector3(n3[v * 3], n3[v * 3 + 1], n3[v * 3 + 2]), mn));
                        nor.Add(new UnityEngine.Vector3(d.X, d.Y, -d.Z));
                    }
                    else
                    {
                        // A placeholder up vector keeps Normais as long as Posicoes when NORMAL is
                        // absent.
                        nor.Add(UnityEngine.Vector3.up);
                    }
                }
                // Without indices the vertices are taken in order, 0 to n-1.
                int[] idx = prim.TryGetProperty("indices", out var iacc)
                    ? Inteiros(b, binIni, acessores[iacc.GetInt32()], bufferViews)
                    : Enumerable.Range(0, n).ToArray();
                // Checked against this primitive's own count n, before baseVert is added.
                if (idx.Any(i => i < 0 || i >= n))
                {
                    throw new System.IO.InvalidDataException(".glb corrompido (índice de vértice fora do intervalo)");
                }
                var tri = new int[idx.Length];
                // For example, indices 0,1,2 with baseVert 10 are stored as 10,12,11.
                for (int t = 0; t + 2 < idx.Length; t += 3)
                {   // espelhar inverte a ordem dos lados; volta a ordem
                    tri[t] = baseVert + idx[t];
                    tri[t + 1] = baseVert + idx[t + 2];
                    tri[t + 2] = baseVert + idx[t + 1];
                }
                parte.Triangulos.Add(tri);
                int matIdx = prim.TryGetProperty("material", out var matEl) ? matEl.GetInt32() : -1;
                parte.Materiais.Add(matIdx >= 0 && matIdx < materiais.Count ? materiais[matIdx] : "");
            }
            parte.Posicoes = pos.ToArray();
            parte.Normais = nor.ToArray();
            // A node whose primitives were all non-triangle yields no part.
            if (parte.Triangulos.Count > 0)
            {
                glb.Partes.Add(parte);
            }
        }
        return glb;
    }

    /// <summary>
    /// glTF lists the matrix column by column; passing those values to the row-major constructor
    /// gives the row-vector form System.Numerics uses, with translation in M41 to M43.
    /// </summary>
    private static Matrix4x4 Matriz(System.Text.Json.JsonElement no)
    {
        if (no.TryGetProperty("matrix", out var m))
        {
            var v = m.EnumerateArray().Select(e => e.GetSingle()).ToArray();
            return new Matrix4x4(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7],
                v[8], v[9], v[10], v[11], v[12], v[13], v[14], v[15]);
        }
        var escala = no.TryGetProperty("scale", out var s) ? Vet(s) : Vector3.One;
        var rot = no.TryGetProperty("rotation", out var r)
            ? new Quaternion(r[0].GetSingle(), r[1].GetSingle(), r[2].GetSingle(), r[3].GetSingle())
            : Quaternion.Identity;
        var pos = no.TryGetProperty("translation", out var t) ? Vet(t) : Vector3.Zero;
        // With row vectors this applies scale, then rotation, then translation; absent entries
        // default to identity.
        return Matrix4x4.CreateScale(escala) * Matrix4x4.CreateFromQuaternion(rot) * Matrix4x4.CreateTranslation(pos);
    }

    private static Vector3 Vet(System.Text.Json.JsonElement e) => new(e[0].GetSingle(), e[1].GetSingle(), e[2].GetSingle());

    /// <summary>
    /// Start is the binary chunk start plus the view's and accessor's byte offsets; stride is
    /// byteStride or, if absent, the packed element size.
    /// </summary>
    private static (int ini, int passo) Onde(System.Text.Json.JsonElement acc, System.Text.Json.JsonElement vistas,
        int binIni, int tamElem)
    {
        var vista = vistas[acc.GetProperty("bufferView").GetInt32()];
        int ini = binIni + (vista.TryGetProperty("byteOffset", out var o) ? o.GetInt32() : 0)
                         + (acc.TryGetProperty("byteOffset", out var o2) ? o2.GetInt32() : 0);
        int passo = vista.TryGetProperty("byteStride", out var st) ? st.GetInt32() : tamElem;
        return (ini, passo);
    }

    private static void Conferir(byte[] b, int binIni, int n, int ini, int passo, int tamElem)
    {
        // The end is computed in long to avoid overflow: with ini 100, n 10, passo 12 and tamElem
        // 12 the last element ends at 220, which must not exceed b.Length.
        if (n < 0 || ini < binIni || passo < tamElem
            || (n > 0 && ini + (long)(n - 1) * passo + tamElem > b.Length))
        {
            throw new System.IO.InvalidDataException(".glb corrompido (acessor fora do bloco binário)");
        }
    }

    private static float[] Floats(byte[] b, int binIni, System.Text.Json.JsonElement acc,
        System.Text.Json.JsonElement vistas, int comps)
    {
        // 5126 is glTF's 32-bit float code, the only type accepted here.
        if (acc.GetProperty("componentType").GetInt32() != 5126)
        {
            throw new System.IO.InvalidDataException("atributo que não é float");
        }
        int n = acc.GetProperty("count").GetInt32();
        var (ini, passo) = Onde(acc, vistas, binIni, 4 * comps);
        Conferir(b, binIni, n, ini, passo, 4 * comps);
        // Output is packed, comps floats per element, whatever the stride in the file.
        var saida = new float[n * comps];
        for (int i = 0; i < n; i++)
        {
            for (int k = 0; k < comps; k++)
            {
                saida[i * comps + k] = BitConverter.ToSingle(b, ini + i * passo + k * 4);
            }
        }
        return saida;
    }

    private static int[] Inteiros(byte[] b, int binIni, System.Text.Json.JsonElement acc, System.Text.Json.JsonElement vistas)
    {
        int tipo = acc.GetProperty("componentType").GetInt32();
        // 5125 and 5123 are glTF's 32-bit and 16-bit unsigned codes; anything else is read as one
        // byte.
        int tam = tipo == 5125 ? 4 : tipo == 5123 ? 2 : 1;
        int n = acc.GetProperty("count").GetInt32();
        var (ini, passo) = Onde(acc, vistas, binIni, tam);
        Conferir(b, binIni, n, ini, passo, tam);
        var saida = new int[n];
        for (int i = 0; i < n; i++)
        {
            int o = ini + i * passo;
            // A value above int.MaxValue turns negative in the cast and then fails the index range
            // check in Ler.
            saida[i] = tam == 4 ? (int)BitConverter.ToUInt32(b, o)
                     : tam == 2 ? BitConverter.ToUInt16(b, o)
                     : b[o];
        }
        return saida;
    }
}
