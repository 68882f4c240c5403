/*
 * The supporters' festival on mesh stadiums: banners, pole flags and a big flag placed from the
 * stadium's <slug>.ancoras file, and covers on the dugouts. NovaPartida picks the match's profile
 * (the test profile, or the home team's through torcida/times.txt) and reads its colours; Torcida
 * hands over the crowd's colours with GuardarCores. Montar builds everything as children of the
 * mesh root, so Malha.Descarregar removes it, with the anchors moved to the game's pitch like the
 * seats. Profile images are used when present; otherwise the textures are drawn in the profile's
 * or the crowd's two colours. CapaBanco parents each cover to its dugout, so the cover follows when
 * PlacasAjuste moves the dugout; TirarCapas removes the covers. Errors are caught here and logged,
 * so a bad festival never rolls back the mesh.
 */
using System.Globalization;
using UnityEngine;

namespace VallaNia;

/// <summary>
/// Festa da torcida: faixas, bandeiras de mastro, bandeirão e capa dos bancos nos estádios do
/// Tao que têm &lt;estádio&gt;.ancoras.
/// </summary>
internal static class Faixas
{
    internal static bool Ligado = true;
    /// <summary>Perfil forçado em qualquer jogo (build de trabalho); vazio = perfil do mandante.</summary>
    internal static string PerfilTeste = "";
    /// <summary>As bandeiras de mastro balançam (FestaVento).</summary>
    internal static bool Animar;

    private const float AlturaMastro = 6f;
    // O bandeirão deita sobre a arquibancada (~35° do chão = 55° da vertical).
    private const float DeitaBandeirao = 55f;

    /// <summary>Uma âncora do arquivo: tipo, ponto no quadro da malha (105 x 68) e tamanho.</summary>
    private readonly record struct Ancora(string Tipo, Vector3 P, float Largura, float Altura);

    /// <summary>Pasta do perfil da partida, ou null.</summary>
    private static string _perfil;
    private static bool _coresPerfil;
    private static Color _p1, _p2;
    private static bool _coresTorcida;
    private static Color _t1, _t2;
    /// <summary>A malha montada tem .ancoras: só então há capa nos bancos.</summary>
    private static bool _festa;
    private static Material _doador;
    private static Mesh _quad, _caixa;
    private static readonly List<GameObject> _capas = new();
    /// <summary>Texturas desenhadas nas cores, repintadas quando as cores da torcida chegam.</summary>
    private static readonly List<(Texture2D T, bool Vertical)> _desenhadas = new();

    /// <summary>Nova partida: o perfil do mandante (ou o de teste) e as cores dele.</summary>
    internal static void NovaPartida(long mandante)
    {
        _perfil = null;
        _coresPerfil = false;
        _coresTorcida = false;
        try
        {
            var nome = !string.IsNullOrWhiteSpace(PerfilTeste) ? PerfilTeste.Trim() : PerfilDoTime(mandante);
            if (nome == null)
            {
                Diag.Passo($"festa: mandante {mandante} sem perfil de torcida");
                return;
            }
            var pasta = Path.Combine(Plugin.Pasta, "torcida", nome);
            if (!Directory.Exists(pasta))
            {
                Plugin.L.LogWarning($"festa: perfil '{nome}' não existe ({pasta})");
                return;
            }
            _perfil = pasta;
            _coresPerfil = LerCores(Path.Combine(pasta, "cores.txt"), out _p1, out _p2);
            Plugin.L.LogInfo($"festa: perfil '{nome}' para o mandante {mandante}" +
                (_coresPerfil ? $" (cores #{ColorUtility.ToHtmlStringRGB(_p1)}/#{ColorUtility.ToHtmlStringRGB(_p2)})" : " (sem cores.txt)"));
        }
        catch (Exception e) { Plugin.L.LogWarning($"festa: perfil: {e.Message}"); }
    }

    /// <summary>torcida/times.txt: pares id_do_time:perfil, separados por vírgula ou linha, # comenta.</summary>
    private static string PerfilDoTime(long mandante)
    {
        var arquivo = Path.Combine(Plugin.Pasta, "torcida", "times.txt");
        if (mandante == 0 || !File.Exists(arquivo)) return null;
        return JalvizoMapa.LerMapa(File.ReadAllLines(arquivo)).TryGetValue(mandante, out var p) ? p : null;
    }

    /// <summary>As duas primeiras cores hex (RRGGBB[AA], com ou sem #) do arquivo; o resto é ignorado.</summary>
    private static bool LerCores(string arquivo, out Color primaria, out Color secundaria)
    {
        primaria = secundaria = default;
        if (!File.Exists(arquivo)) return false;
        var cores = new List<Color>();
        foreach (var palavra in File.ReadAllText(arquivo).Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            if (cores.Count < 2 && Cor.Tentar(palavra, out var c)) cores.Add(c);
        if (cores.Count < 2)
        {
            Plugin.L.LogWarning($"festa: {arquivo} precisa de duas cores (RRGGBB)");
            return false;
        }
        primaria = cores[0];
        secundaria = cores[1];
        return true;
    }

    /// <summary>As cores do perfil de teste, quando há perfil de teste com cores.</summary>
    internal static bool CoresDoPerfilTeste(out Color primaria, out Color secundaria)
    {
        primaria = _p1;
        secundaria = _p2;
        return !string.IsNullOrWhiteSpace(PerfilTeste) && _coresPerfil;
    }

    /// <summary>As cores da torcida do mandante; as faixas desenhadas sem cores de perfil as usam.</summary>
    internal static void GuardarCores(Color primaria, Color secundaria)
    {
        _t1 = primaria;
        _t2 = secundaria;
        _coresTorcida = true;
        if (_coresPerfil) return;
        try
        {
            foreach (var (t, vertical) in _desenhadas)
                if (t != null) Pintar(t, vertical);
        }
        catch (Exception e) { Plugin.L.LogWarning($"festa: repintar: {e.Message}"); }
    }

    /// <summary>Cores da festa: as do perfil, senão as da torcida, senão branco e cinza.</summary>
    private static (Color, Color) Cores()
        => _coresPerfil ? (_p1, _p2) : _coresTorcida ? (_t1, _t2) : (Color.white, new Color(0.2f, 0.2f, 0.2f, 1f));

    /// <summary>Monta a festa da malha a partir de &lt;pasta do estádio&gt;/&lt;malha&gt;.ancoras.</summary>
    internal static void Montar(Transform raiz, Material doador, string malha)
    {
        _festa = false;
        _desenhadas.Clear();
        // Os assets da malha anterior já foram para o Destroy (que só vale no fim do quadro).
        _quad = null;
        _caixa = null;
        if (!Ligado || raiz == null || string.IsNullOrWhiteSpace(malha)) return;
        try
        {
            var arquivo = Path.Combine(PastasEstadio.De(malha), malha + ".ancoras");
            if (!File.Exists(arquivo))
            {
                Diag.Passo($"festa: {arquivo} não existe; sem festa");
                return;
            }
            var ancoras = LerAncoras(arquivo);
            _festa = true;
            _doador = doador;

            var festa = new GameObject("TaoFesta").transform;
            festa.SetParent(raiz, false);
            var imagens = new Dictionary<string, List<Texture2D>>
            {
                ["faixa"] = Imagens("faixa"), ["mastro"] = Imagens("mastro"), ["bandeirao"] = Imagens("bandeirao"),
            };
            var materiais = new Dictionary<Texture2D, Material>();
            Material MaterialDe(string tipo, int i, bool vertical)
            {
                var lista = imagens[tipo];
                // Sem imagem no perfil: uma textura desenhada por tipo, para todas as âncoras dele.
                if (lista.Count == 0) lista.Add(Desenhada(tipo, vertical));
                var tex = lista[i % lista.Count];
                if (!materiais.TryGetValue(tex, out var m))
                    materiais[tex] = m = Malha.MaterialDeTextura("festa_" + tex.name, _doador, tex);
                return m;
            }

            Material haste = null;
            var vento = new List<(Transform T, Vector3 Eixo, float Fase, float Vel, float Amp)>();
            int faixas = 0, mastros = 0, bandeiroes = 0;
            foreach (var a in ancoras)
            {
                // O ponto vai para o campo do jogo como os assentos.
                var p = CampoDoJogo.P(a.P);
                var fora = ParaFora(p);
                switch (a.Tipo)
                {
                    case "faixa":
                        Quadro(festa, "faixa_" + faixas, p, Quaternion.LookRotation(fora, Vector3.up),
                            a.Largura, a.Altura, MaterialDe("faixa", faixas, false));
                        faixas++;
                        break;
                    case "bandeirao":
                        float s = Mathf.Sin(DeitaBandeirao * Mathf.Deg2Rad), c = Mathf.Cos(DeitaBandeirao * Mathf.Deg2Rad);
                        Quadro(festa, "bandeirao_" + bandeiroes, p, Quaternion.LookRotation(fora * c - Vector3.up * s, Vector3.up * c + fora * s),
                            a.Largura, a.Altura, MaterialDe("bandeirao", bandeiroes, false));
                        bandeiroes++;
                        break;
                    case "mastro":
                        haste ??= Malha.MaterialDeTextura("festa_haste", _doador, Lisa(new Color(0.75f, 0.75f, 0.75f, 1f)));
                        var pivo = Mastro(festa, mastros, p, fora, a.Largura, a.Altura, haste, MaterialDe("mastro", mastros, true));
                        // Fase, velocidade e amplitude variam de mastro para mastro.
                        vento.Add((pivo, Vector3.up, mastros * 1.3f, 1.5f + mastros % 5 * 0.15f, 18f + mastros % 3 * 4f));
                        mastros++;
                        break;
                }
            }
            if (Animar && vento.Count > 0) FestaVento.Ligar(raiz, vento);
            Plugin.L.LogInfo($"festa: {faixas} faixa(s), {mastros} bandeira(s) de mastro, {bandeiroes} bandeirão(ões) na malha '{malha}'" +
                $" ({(_perfil != null ? "perfil " + Path.GetFileName(_perfil) : "sem perfil")}{(Animar && vento.Count > 0 ? ", com vento" : "")})");
        }
        catch (Exception e) { Plugin.L.LogWarning($"festa: malha '{malha}': {e.Message}"); }
    }

    /// <summary>Lê as âncoras: "tipo x y z [largura altura]" por linha; # comenta até o fim.</summary>
    private static List<Ancora> LerAncoras(string arquivo)
    {
        var lista = new List<Ancora>();
        var linhas = File.ReadAllLines(arquivo);
        for (int n = 0; n < linhas.Length; n++)
        {
            var linha = linhas[n];
            var corte = linha.IndexOf('#');
            if (corte >= 0) linha = linha.Substring(0, corte);
            var w = linha.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            var tipo = w[0].ToLowerInvariant() == "bandeirão" ? "bandeirao" : w[0].ToLowerInvariant();
            var v = new float[w.Length - 1];
            bool ok = (tipo == "faixa" || tipo == "mastro" || tipo == "bandeirao") && (w.Length == 4 || w.Length == 6);
            for (int i = 0; ok && i < v.Length; i++)
                ok = float.TryParse(w[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
            if (!ok)
            {
                Plugin.L.LogWarning($"festa: {Path.GetFileName(arquivo)} linha {n + 1} ignorada: '{linhas[n].Trim()}'");
                continue;
            }
            // Tamanho padrão por tipo (m); no mastro é o tamanho da bandeira.
            var (lp, ap) = tipo == "faixa" ? (6f, 1f) : tipo == "mastro" ? (2.4f, 1.6f) : (20f, 12f);
            lista.Add(new Ancora(tipo, new Vector3(v[0], v[1], v[2]),
                v.Length > 3 && v[3] > 0 ? v[3] : lp, v.Length > 4 && v[4] > 0 ? v[4] : ap));
        }
        return lista;
    }

    /// <summary>Direção horizontal do campo para o ponto: para fora da linha mais perto (ou do
    /// centro, para ponto dentro do campo).</summary>
    private static Vector3 ParaFora(Vector3 p)
    {
        var d = new Vector3(p.x - Mathf.Clamp(p.x, -CampoDoJogo.MeiaLargura, CampoDoJogo.MeiaLargura), 0f,
            p.z - Mathf.Clamp(p.z, -CampoDoJogo.MeioComprimento, CampoDoJogo.MeioComprimento));
        if (d.magnitude < 0.01f) d = new Vector3(p.x, 0f, p.z);
        return d.magnitude < 0.01f ? Vector3.forward : d.normalized;
    }

    /// <summary>Um quadro (faixa ou bandeirão) com a frente para o campo.</summary>
    private static Transform Quadro(Transform pai, string nome, Vector3 pos, Quaternion rot, float largura, float altura, Material m)
    {
        var go = new GameObject(nome);
        go.transform.SetParent(pai, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = rot;
        go.transform.localScale = new Vector3(largura, altura, 1f);
        go.AddComponent<MeshFilter>().sharedMesh = Quad();
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { m };
        return go.transform;
    }

    /// <summary>Mastro com a bandeira; devolve o pivô da bandeira, em rotação local identidade
    /// (o FestaVento escreve a rotação local inteira).</summary>
    private static Transform Mastro(Transform pai, int i, Vector3 pe, Vector3 fora, float largura, float altura, Material cinza, Material bandeira)
    {
        var mastro = new GameObject("mastro_" + i).transform;
        mastro.SetParent(pai, false);
        mastro.localPosition = pe;
        mastro.localRotation = Quaternion.LookRotation(fora, Vector3.up);

        var haste = new GameObject("haste");
        haste.transform.SetParent(mastro, false);
        haste.transform.localPosition = new Vector3(0f, AlturaMastro / 2f, 0f);
        haste.transform.localScale = new Vector3(0.08f, AlturaMastro, 0.08f);
        haste.AddComponent<MeshFilter>().sharedMesh = Caixa();
        haste.AddComponent<MeshRenderer>().sharedMaterials = new[] { cinza };

        var pivo = new GameObject("pivo").transform;
        pivo.SetParent(mastro, false);
        pivo.localPosition = new Vector3(0f, AlturaMastro - altura / 2f - 0.1f, 0f);
        pivo.localRotation = Quaternion.identity;
        // A bandeira sai do mastro para o lado, ao longo da arquibancada.
        Quadro(pivo, "bandeira", new Vector3(largura / 2f + 0.05f, 0f, 0f), Quaternion.identity, largura, altura, bandeira);
        return pivo;
    }

    /// <summary>Capa do banco de reservas: um pano nas cores da festa sobre o banco, filho dele
    /// (vai junto quando o banco é puxado).</summary>
    internal static void CapaBanco(Transform banco, Transform builder, Vector3 mn, Vector3 mx)
    {
        if (!Ligado || !_festa || banco == null || builder == null) return;
        try
        {
            // mn e mx no espaço do StadiumBuilder; o pano fica logo acima do banco.
            var centro = new Vector3((mn.x + mx.x) / 2f, Mathf.Max(mn.y, mx.y) + 0.05f, (mn.z + mx.z) / 2f);
            var go = new GameObject("TaoCapa_" + banco.name);
            go.transform.position = builder.TransformPoint(centro);
            // Frente do quadro para cima; a largura no x do builder e a altura no z.
            go.transform.rotation = Quaternion.LookRotation(-builder.up, builder.forward);
            go.transform.localScale = new Vector3(Mathf.Abs(mx.x - mn.x) + 0.2f, Mathf.Abs(mx.z - mn.z) + 0.2f, 1f);
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { Malha.MaterialDeTextura("festa_capa", _doador, Desenhada("capa", false)) };
            go.transform.SetParent(banco, true);
            _capas.Add(go);
            Plugin.L.LogInfo($"festa: capa no banco {banco.name}");
        }
        catch (Exception e) { Plugin.L.LogWarning($"festa: capa do banco: {e.Message}"); }
    }

    internal static void TirarCapas()
    {
        foreach (var c in _capas)
            if (c != null) UnityEngine.Object.Destroy(c);
        _capas.Clear();
    }

    /// <summary>As imagens do perfil &lt;tipo&gt;*.png (faixa, mastro, bandeirao), em ordem de nome.</summary>
    private static List<Texture2D> Imagens(string tipo)
    {
        var lista = new List<Texture2D>();
        if (_perfil == null) return lista;
        var arquivos = Directory.GetFiles(_perfil, tipo + "*.png");
        Array.Sort(arquivos, StringComparer.OrdinalIgnoreCase);
        foreach (var arquivo in arquivos)
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false, false) { name = "TaoFesta_" + Path.GetFileNameWithoutExtension(arquivo) };
            if (ImageConversion.LoadImage(t, File.ReadAllBytes(arquivo), false))
            {
                Malha.Guardar(t);
                lista.Add(t);
            }
            else
            {
                Plugin.L.LogWarning($"festa: imagem {arquivo} não abriu");
                UnityEngine.Object.Destroy(t);
            }
        }
        return lista;
    }

    /// <summary>Textura desenhada nas duas cores da festa (faixas: listras deitadas; bandeiras: em pé).</summary>
    private static Texture2D Desenhada(string nome, bool vertical)
    {
        var t = new Texture2D(vertical ? 48 : 128, 32, TextureFormat.RGBA32, false, false) { name = "TaoFesta_" + nome };
        Pintar(t, vertical);
        Malha.Guardar(t);
        _desenhadas.Add((t, vertical));
        return t;
    }

    /// <summary>Três listras: secundária, primária (o dobro), secundária.</summary>
    private static void Pintar(Texture2D t, bool vertical)
    {
        var (c1, c2) = Cores();
        Color32 p = c1, s = c2;
        int w = t.width, h = t.height;
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float f = vertical ? (x + 0.5f) / w : (y + 0.5f) / h;
                px[y * w + x] = f < 0.25f || f >= 0.75f ? s : p;
            }
        t.SetPixels32(px);
        t.Apply(false, false);
    }

    /// <summary>Textura 4x4 de uma cor (o mastro).</summary>
    private static Texture2D Lisa(Color c)
    {
        var t = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "TaoFesta_haste" };
        var px = new Color32[16];
        for (int i = 0; i < px.Length; i++) px[i] = c;
        t.SetPixels32(px);
        t.Apply(false, false);
        Malha.Guardar(t);
        return t;
    }

    /// <summary>Quadro 1 x 1 centrado, frente para -z (para o campo), com UV.</summary>
    private static Mesh Quad()
    {
        if (_quad != null) return _quad;
        _quad = new Mesh { name = "TaoFesta_quadro" };
        _quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
        _quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
        _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        _quad.SetTriangles(new[] { 0, 2, 3, 0, 3, 1 }, 0);
        _quad.RecalculateBounds();
        Malha.Guardar(_quad);
        return _quad;
    }

    /// <summary>Caixa 1 x 1 x 1 centrada (a haste do mastro), uma face por lado.</summary>
    private static Mesh Caixa()
    {
        if (_caixa != null) return _caixa;
        var vs = new List<Vector3>();
        var ns = new List<Vector3>();
        var ts = new List<int>();
        foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
        {
            // Dois eixos da face, perpendiculares à normal.
            var u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
            var v = Vector3.Cross(n, u);
            int b = vs.Count;
            foreach (var (a, c) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
            {
                vs.Add((n + u * a + v * c) * 0.5f);
                ns.Add(n);
            }
            ts.AddRange(new[] { b, b + 2, b + 3, b, b + 3, b + 1 });
        }
        _caixa = new Mesh { name = "TaoFesta_haste" };
        _caixa.vertices = vs.ToArray();
        _caixa.normals = ns.ToArray();
        _caixa.SetTriangles(ts.ToArray(), 0);
        _caixa.RecalculateBounds();
        Malha.Guardar(_caixa);
        return _caixa;
    }
}
