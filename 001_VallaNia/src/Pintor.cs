/*
 * Recolours a stadium's stands, concrete, roofs and dugouts from a config, and can hide chosen
 * stands, changing only material colours, floats and textures. Aplicar walks each stand's
 * renderers and sends every change through PorCor, PorFloat or TrocarTex, which record the first
 * value they overwrite in a per-material Original box. Desfazer replays those saved values and
 * reactivates hidden stands, then clears the record. Esquecer only clears it. Because only the
 * first overwrite is saved, Aplicar can run many times and still undo back to the game's own
 * values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VallaNia;
/// <summary>REPINTURA DO ESTÁDIO pelo mod. Cobre as cadeiras/torcida das tribunas
/// (por setor), o concreto, o teto e os bancos de reservas, e pode ocultar tribunas.
/// Mexe só na cor e na textura — as formas continuam do jogo.</summary>
internal static class Pintor
{
    // propriedades-cor dos shaders do jogo:
    private static readonly int Primer = Shader.PropertyToID("_PrimerColor");       // tribuna: Chairs*/Crowd
    /// <summary>
    /// Set only alongside the primer colour, and only when the config gives a Strength.
    /// </summary>
    private static readonly int PrimerForca = Shader.PropertyToID("_PrimerStrength"); // visual primer
    private static readonly int Base = Shader.PropertyToID("_BaseColor");            // URP Lit / concreto
    private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");           // URP Lit
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");           // legados
    /// <summary>
    /// Indexed in parallel with Bancos.SeatColors: entry 0 goes to _ColorA, 1 to _ColorB, 2 to
    /// _ColorC, and any further seat colours are ignored.
    /// </summary>
    private static readonly int[] CoresBanco = [Shader.PropertyToID("_ColorA"), Shader.PropertyToID("_ColorB"), Shader.PropertyToID("_ColorC")];

    // Concreto no jogo: "Concrete[c]" (bases sob a arquibancada) e
    // "SideWalk*" (degraus de acesso).
    private static readonly string[] PalavrasConcreto = ["Concrete", "SideWalk", "Stair", "Step"];

    /// <summary>
    /// Saved state for one material: for each property id, the value it had before the mod first
    /// changed it.
    /// </summary>
    private sealed class Original
    {
        public Material Mat;
        public readonly Dictionary<int, Color> Cores = new();
        public readonly Dictionary<int, float> Floats = new();
        public readonly Dictionary<int, Texture> Texturas = new();
    }
    /// <summary>
    /// Keyed by Material.GetInstanceID, so one material reached through several renderers or passes
    /// gets a single box.
    /// </summary>
    private static readonly Dictionary<int, Original> _orig = new();
    /// <summary>
    /// Stands hidden by Aplicar, reactivated by Desfazer.
    /// </summary>
    private static readonly List<GameObject> _ocultos = new();
    /// <summary>
    /// Keyed by the 8-bit RGB value from Solida. This cache is not cleared by Desfazer or Esquecer,
    /// so textures persist across repaints.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> _solidas = new(); // 1 textura por cor, compartilhada

    /// <summary>As tribunas do estádio, cada uma com o nome do seu setor.</summary>
    public static System.Collections.Generic.IEnumerable<(string setor, Transform raiz)> Tribunas(FM.Graphics.StadiumBuilder.Stadium s)
    {
        // Null stands are still yielded, and Aplicar skips them.
        yield return ("top", s.TopStand);
        yield return ("bottom", s.BottomStand);
        yield return ("left", s.LeftStand);
        yield return ("right", s.RightStand);
        yield return ("topLeft", s.TopLeftStand);
        yield return ("topRight", s.TopRightStand);
        yield return ("bottomLeft", s.BottomLeftStand);
        yield return ("bottomRight", s.BottomRightStand);
    }

    /// <summary>Pinta o estádio conforme a configuração. Retorna o nº de materiais
    /// tocados. O original de cada propriedade é guardado na primeira pintura, então
    /// pode repintar sem perder o original e sem reconstruir nada.</summary>
    public static int Aplicar(FM.Graphics.StadiumBuilder.Stadium s, ConfigEstadio cfg)
    {
        if (cfg == null) return 0;
        int n = 0;
        Arquibancadas a = cfg.Stands;
        if (a != null)
        {
            // Each flag is false when its config string does not parse, and the matching pass is
            // then skipped for every sector that has no override of its own.
            bool temFrente = Cor.Tentar(a.Color, out Color frente);
            bool temConc = Cor.Tentar(a.ConcreteColor, out Color concretoPadrao);
            bool temTeto = Cor.Tentar(a.RoofColor, out Color telha);
            foreach ((string setor, Transform raiz) in Tribunas(s))
            {
                if (raiz == null) continue;
                Color corDoSetor = frente;
                bool pintarDoSetor = temFrente;
                Color concretoDoSetor = concretoPadrao;
                bool pintarConc = temConc;
                // A per-sector override enables that pass for this sector even when the global
                // colour is missing. An unparsable override keeps the global value.
                if (a.ConcreteSides != null && a.ConcreteSides.TryGetValue(setor, out string fc) && Cor.Tentar(fc, out Color concretoDoLado))
                { concretoDoSetor = concretoDoLado; pintarConc = true; }
                if (a.Sides != null && a.Sides.TryGetValue(setor, out string fs) && Cor.Tentar(fs, out Color corDoLado))
                {
                    corDoSetor = corDoLado; pintarDoSetor = true;
                }
                foreach (Renderer r in raiz.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    bool sobTeto = SobTeto(r.transform);

                    if (pintarDoSetor)
                    {
                        // sharedMaterials are read here, and only names containing "(Instance)"
                        // are painted, so this pass changes only materials already instanced per
                        // renderer and leaves shared assets alone.
                        foreach (Material m in r.sharedMaterials)
                        {
                            if (m == null || !m.name.Contains("(Instance)")) continue;
                            if (m.HasProperty(Primer))
                            {
                                n += PorCor(m, Primer, corDoSetor); // setor inteiro com a cor do time
                                // Strength is a nullable float, so the pattern match is false when
                                // it is absent.
                                if (a.Strength is float forca && m.HasProperty(PrimerForca))
                                    n += PorFloat(m, PrimerForca, forca);
                            }
                        }
                    }

                    // The ternary binds last: renderers under a roof need only a valid roof
                    // colour, while all others must be MeshRenderers and have concrete painting
                    // enabled.
                    if (sobTeto ? temTeto : pintarConc && r.TryCast<MeshRenderer>() != null)
                    {
                        // Unity's materials property returns per-renderer instances, so painting
                        // concrete and roofs here gives each renderer its own copy.
                        foreach (Material m in r.materials)
                        {
                            if (m == null || !m.HasProperty(Base)) continue;
                            if (sobTeto)
                            {
                                n += PorCor(m, Base, telha);            // cor do teto
                                // The solid texture replaces the base map so that a texture's
                                // pattern does not tint the flat colour.
                                n += PorTextura(m, Solida(telha));
                            }
                            else if (pintarConc && !EhAssento(m.name) && EhConcreto(m.name))
                            {
                                n += PorCor(m, Base, concretoDoSetor);   // concreto do paredão
                                n += PorTextura(m, Solida(concretoDoSetor)); // agora por textura!
                            }
                        }
                    }
                }
                if (a.Slots != null && a.Slots.TryGetValue(setor, out Tribuna tribuna) && tribuna != null)
                {
                    // Ocultamento de arquibancadas
                    if (tribuna.Hidden == true && raiz.gameObject.activeSelf)
                    {
                        raiz.gameObject.SetActive(false);
                        _ocultos.Add(raiz.gameObject);
                        // n counts each property actually changed plus each stand hidden. A
                        // repaint with identical colours therefore returns 0.
                        n++;
                    }
                }
            }
        }
        n += Bancos(s, cfg.Dugouts);
        return n;
    }

    /// <summary>Pinta os bancos de reservas (filhos "Dugout*" de PitchSurrounds[Holder]):
    /// os materiais DugoutChair* recebem as cores de assento em _ColorA/_ColorB/_ColorC;
    /// os demais materiais do banco recebem a cor do corpo em _BaseColor.</summary>
    private static int Bancos(FM.Graphics.StadiumBuilder.Stadium s, Bancos b)
    {
        // With && binding tighter than ||, this returns early when the config is null, or when it
        // has neither seat colours nor a body colour.
        if (b == null || (b.SeatColors == null || b.SeatColors.Length == 0)
            && string.IsNullOrWhiteSpace(b.BodyColor)) return 0;
        Transform sur = s.transform.Find("PitchSurrounds[Holder]");
        if (sur == null) return 0;
        int n = 0;
        bool temCorpo = Cor.Tentar(b.BodyColor, out Color corpo);
        for (int i = 0; i < sur.childCount; i++)
        {
            Transform t = sur.GetChild(i);
            if (!t.name.StartsWith("Dugout", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.materials)
                {
                    if (m == null) continue;
                    bool assento = m.name.StartsWith("DugoutChair", StringComparison.OrdinalIgnoreCase);
                    // DugoutChair materials never get the body colour, even when no seat colours
                    // are configured.
                    if (assento && b.SeatColors != null)
                    {
                        for (int k = 0; k < CoresBanco.Length && k < b.SeatColors.Length; k++)
                            if (Cor.Tentar(b.SeatColors[k], out Color c) && m.HasProperty(CoresBanco[k]))
                                n += PorCor(m, CoresBanco[k], c);
                    }
                    else if (temCorpo && !assento && m.HasProperty(Base))
                        n += PorCor(m, Base, corpo);
                }
        }
        return n;
    }

    /// <summary>O transform está sob uma Roof*? (procura até 6 níveis acima.)</summary>
    private static bool SobTeto(Transform t)
    {
        // Checks the transform itself plus up to five ancestors, so a Roof node higher than that
        // is not detected.
        for (int i = 0; t != null && i < 6; i++, t = t.parent)
            if (t.name.StartsWith("Roof", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>O material é assento, cadeira ou torcida? (não pinta como concreto.)</summary>
    private static bool EhAssento(string nome) =>
        nome.IndexOf("Seat", StringComparison.OrdinalIgnoreCase) >= 0
        || nome.IndexOf("Chair", StringComparison.OrdinalIgnoreCase) >= 0
        || nome.IndexOf("Crowd", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Textura 2x2 lisa de UMA cor, compartilhada por todos os materiais
    /// daquela cor (não cria a cada chamada).</summary>
    private static Texture2D Solida(Color c)
    {
        // Packs 8 bits per channel and ignores alpha, which assumes channels in 0..1. For example,
        // (1, 0.5, 0) gives 255<<16 | 127<<8 | 0. Colours that differ only in alpha share one
        // texture.
        int chave = ((int)(c.r * 255) << 16) | ((int)(c.g * 255) << 8) | (int)(c.b * 255);
        // The tex != null test catches a cached texture that Unity has destroyed, and rebuilds it.
        if (_solidas.TryGetValue(chave, out Texture2D tex) && tex != null) return tex;
        tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        tex.SetPixels(new Color[] { c, c, c, c });
        // With makeNoLongerReadable set, the pixel data is released from CPU memory after upload,
        // so the texture cannot be read back or edited later.
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        _solidas[chave] = tex;
        return tex;
    }

    /// <summary>Usa a textura nos slots COMUNS de material: _BaseMap (URP Lit) e
    /// _MainTex (legados).</summary>
    private static int PorTextura(Material m, Texture2D tex)
    {
        int n = 0;
        if (m.HasProperty(BaseMap)) n += TrocarTex(m, BaseMap, tex);
        if (m.HasProperty(MainTex)) n += TrocarTex(m, MainTex, tex);
        return n;
    }

    /// <summary>Troca a textura no slot se mudou; guarda a original (1ª vez) p/ Desfazer().</summary>
    private static int TrocarTex(Material m, int prop, Texture tex)
    {
        Texture atual = m.GetTexture(prop);
        // Returning 0 when the slot already holds this texture keeps repeat calls from being
        // counted as changes.
        if (atual == tex) return 0;
        // TryAdd keeps the first value stored. If red and then blue are applied, the original
        // texture is still what is saved, not the red one.
        Guardar(m).Texturas.TryAdd(prop, atual);       // só a PRIMEIRA guarda o original real
        m.SetTexture(prop, tex);
        return 1;
    }

    /// <summary>Concreto base ("Concrete[c]" sob a arquibancada, SideWalk* nos degraus)?</summary>
    private static bool EhConcreto(string nome)
    {
        foreach (string p in PalavrasConcreto)
            if (nome.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>Original do material, criado na 1ª chamada (se já tinha, devolve a caixa).</summary>
    private static Original Guardar(Material m)
    {
        int id = m.GetInstanceID();
        // Mat keeps the reference so that Desfazer can reach the material without searching the
        // scene.
        if (!_orig.TryGetValue(id, out Original o)) _orig[id] = o = new Original { Mat = m };
        return o;
    }

    /// <summary>Pinta e retorna 1 se mudou; guarda a cor da 1ª chamada como original.</summary>
    private static int PorCor(Material m, int prop, Color c)
    {
        Color atual = m.GetColor(prop);
        // A tolerance of 0.002 per channel, about half of one 8-bit step, treats colours that went
        // through 0..255 rounding as equal, so they are not counted as changes.
        if (Mathf.Abs(atual.r - c.r) < 0.002f && Mathf.Abs(atual.g - c.g) < 0.002f
            && Mathf.Abs(atual.b - c.b) < 0.002f && Mathf.Abs(atual.a - c.a) < 0.002f) return 0;
        // As in TrocarTex, only the first overwrite is recorded. Grey painted red and then blue is
        // restored to grey.
        Guardar(m).Cores.TryAdd(prop, atual);
        m.SetColor(prop, c);
        return 1;
    }

    /// <summary>Float (_PrimerStrength nos shaders das cadeiras);
    /// mesmo contrato de PorCor.</summary>
    private static int PorFloat(Material m, int prop, float v)
    {
        float atual = m.GetFloat(prop);
        if (Mathf.Approximately(atual, v)) return 0;
        Guardar(m).Floats.TryAdd(prop, atual);
        m.SetFloat(prop, v);
        return 1;
    }

    /// <summary>Devolve os materiais originais, religa as tribunas ocultadas e
    /// esquece o inventário.</summary>
    public static void Desfazer()
    {
        foreach (Original o in _orig.Values)
        {
            // A material destroyed since it was painted compares equal to null under Unity's
            // overloaded operator, and is skipped.
            if (o.Mat == null) continue;
            foreach ((int prop, Color c) in o.Cores) o.Mat.SetColor(prop, c);
            foreach ((int prop, float v) in o.Floats) o.Mat.SetFloat(prop, v);
            foreach ((int prop, Texture tex) in o.Texturas) o.Mat.SetTexture(prop, tex);
        }
        // After clearing, the next Aplicar records the restored values as the new originals.
        _orig.Clear();
        foreach (GameObject g in _ocultos) if (g != null) g.SetActive(true);
        _ocultos.Clear();
    }

    /// <summary>Só esquece o inventário, sem mexer na cena.</summary>
    public static void Esquecer()
    {
        // After this call Desfazer can no longer restore earlier changes, and the scene keeps the
        // current colours and hidden stands.
        _orig.Clear();
        _ocultos.Clear();
    }
}
