/*
 * Moves roof triangles that sit high and beyond a fixed lateral limit into their own mesh objects.
 * Each frame it then hides those pieces from view, keeping their shadows, while the camera is
 * tucked beneath them. Separar runs once per roof side during setup: it rewrites the source mesh
 * and registers a Parte with the piece's edge, its top and a sorted profile of its roof heights.
 * LateUpdate checks those shared static parts against the camera position, and Limpar drops them
 * before a new setup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VallaNia
{
    // Tetos do estádio que bloqueiam a câmera.
    //
    // As faces da cobertura acima de uma altura de corte e atrás de LimiteX são separadas
    // uma única vez para um mesh à parte (Separar). A cada quadro, se a câmera está por
    // baixo desse bloco olhando para o campo, ele deixa de ser desenhado e passa a
    // projetar só a sombra; fora disso volta inteiro.

    public sealed class TetoCamera : MonoBehaviour
    {
        internal static bool Ligado = true;

        // Um bloco separado da cobertura.
        private sealed class Parte
        {
            public Renderer R;
            public float Borda;   // borda móvel no lado do lado físico
            public float Topo;    // topo do mesh desse bloco
            public bool Escondido; // estado atual, para não alternar sombra em vão
            public float[] Xs;    // x do teto real (de Dali), crescente, no lado da borda móvel
            public float[] MinYDali; // sufixo: menor Y no teto real a partir desse vértice
            public float Sinal = 1f;
        }
        /// <summary>
        /// This list is shared by every instance. Separar is the only thing that fills it, and
        /// Limpar or an exception in LateUpdate empties it.
        /// </summary>
        private static readonly List<Parte> _partes = new();

        // Sentido da decisão por lado, derivado do eixo físico.
        private static readonly float[] Top = { 1f };
        private static readonly float[] Bottom = { -1f };
        private static readonly float[] Ambos = { 1f, -1f };
        private static readonly float[] Nenhum = new float[0];

        /// <summary>
        /// Top sides keep x as is, bottom sides mirror it, and the full roof gets both signs so it
        /// is split twice. Any other name gets an empty array. The arrays are shared static
        /// instances, so callers must not write to them.
        /// </summary>
        internal static float[] Sinais(string nome) => nome switch
        {
            "lado_top" or "lado_topLeft" or "lado_topRight" => Top,
            "lado_bottom" or "lado_bottomLeft" or "lado_bottomRight" => Bottom,
            "lado_teto" => Ambos,
            // lado_topAndBottom fica CONGELADO: o modelo junta os dois lados e o campo
            // entre eles (lá a noção de "para fora" se perde).
            _ => Nenhum,
        };

        /// <summary>
        /// The camera search timer is not reset, so the next camera lookup may wait up to a second.
        /// </summary>
        internal static void Limpar()
        {
            _partes.Clear();
            _cam = null;
            _trocas = 0;
        }

        // X abaixo do qual tudo é "cobertura à esquerda" (vide Dali.CortarTetoAdaptativo).
        private const float LimiteX = -30f;

        // Copia do GameObject as faces acima de corte, sinal * x abaixo de LimiteX, para
        // um mesh novo e para o DEMAIS da original. O descarte é por triângulo INTEIRO.
        internal static GameObject Separar(
            GameObject go, Mesh mesh, Material[] mats, float corte,
            Transform pai, List<UnityEngine.Object> criados,
            float sinal = 1f)
        {
            Vector3[] vs = mesh.vertices;
            int n = mesh.subMeshCount;
            var fora = new List<int>[n];
            var dentro = new List<int>[n];
            int qtd = 0;
            for (int s = 0; s < n; s++)
            {
                fora[s] = new List<int>();
                dentro[s] = new List<int>();
                int[] t = mesh.GetTriangles(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    // A triangle moves when at least one vertex is above corte and all three lie
                    // past the limit on the mirrored axis. For example, with sinal -1 a vertex at
                    // x = 40 becomes -40 and counts as behind, while one at x = 25 becomes -25 and
                    // keeps the whole triangle in the original.
                    bool cima = vs[t[i]].y > corte || vs[t[i + 1]].y > corte || vs[t[i + 2]].y > corte;
                    bool atras = sinal * vs[t[i]].x < LimiteX
                        && sinal * vs[t[i + 1]].x < LimiteX && sinal * vs[t[i + 2]].x < LimiteX;
                    var destino = cima && atras ? dentro[s] : fora[s];
                    destino.Add(t[i]);
                    destino.Add(t[i + 1]);
                    destino.Add(t[i + 2]);
                    if (cima && atras) qtd++;
                }
            }
            // Returns null before either mesh is touched, so the original stays intact and no
            // Parte is registered.
            if (qtd == 0)
            {
                return null;
            }

            // A fora fica na original (sai o que girou); a dentro vai para um mesh novo.
            for (int s = 0; s < n; s++)
            {
                mesh.SetTriangles(fora[s].ToArray(), s);
            }
            mesh.RecalculateBounds();

            // The copy reuses the full vertex arrays (normals, UVs, tangents and colours too), so
            // the indices collected in dentro stay valid without remapping. Above 65000 vertices
            // the index format switches to 32-bit.
            var copia = new Mesh
            {
                name = mesh.name + "_tetocam",
                // Acima do teto de 16 bits o mesh novo precisa de índices de 32 bits.
                indexFormat = vs.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16,
                vertices = vs,
                normals = mesh.normals,
                uv = mesh.uv,
                tangents = mesh.tangents,
                colors = mesh.colors,
                subMeshCount = n,
            };
            for (int s = 0; s < n; s++)
            {
                copia.SetTriangles(dentro[s].ToArray(), s);
            }
            copia.RecalculateBounds();
            criados.Add(copia);

            // Drops the first five characters of the name, so lado_top becomes top; a shorter name
            // throws here, after both meshes have already changed. The full roof, which is split
            // once per sign, gets _top or _bottom so that its two pieces have distinct names.
            string lado = go.name.Substring(5);
            var bloco = new GameObject("tetocam_" + lado + (lado == "teto" ? (sinal > 0f ? "_top" : "_bottom") : ""));
            bloco.transform.SetParent(pai, false);
            bloco.AddComponent<MeshFilter>().sharedMesh = copia;
            var renderer = bloco.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = mats;
            // O corte abre faces novas; sem isso elas faltam nas sombras que a cobertura projeta.
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            renderer.lightProbeUsage = LightProbeUsage.BlendProbes;

            // Borda móvel: o maior x (real = sinal * visual) dos vértices separados.
            float x0 = float.MinValue;
            for (int s = 0; s < n; s++)
            {
                foreach (int j in dentro[s])
                {
                    if (sinal * vs[j].x > x0) x0 = sinal * vs[j].x;
                }
            }

            // Encaixa no teto REAL da cobertura (a malha dela se abre para o lado, não é
            // reta): por x da borda móvel guarda o menor Y do teto que sobra a partir dele.
            var uniq = new HashSet<int>();
            for (int s = 0; s < n; s++)
            {
                foreach (int j in dentro[s])
                {
                    uniq.Add(j);
                }
            }
            var xy = new List<Vector2>(uniq.Count);
            foreach (int j in uniq)
            {
                xy.Add(new Vector2(sinal * vs[j].x, vs[j].y));
            }
            xy.Sort((a, b) => a.x.CompareTo(b.x));
            float[] sx = new float[xy.Count];
            float[] syMin = new float[xy.Count];
            var menor = float.PositiveInfinity;
            // Walking back from the largest x keeps a running minimum, so syMin[i] is the lowest y
            // among vertices i through the end. For example, x values -50, -40, -35 with y values
            // 20, 18, 22 give syMin 18, 18, 22.
            for (int i = xy.Count - 1; i >= 0; i--)
            {
                sx[i] = xy[i].x;
                menor = Math.Min(menor, xy[i].y);
                syMin[i] = menor;
            }

            _partes.Add(new Parte { R = renderer, Borda = x0 == float.MinValue ? -CampoDoJogo.MeiaLargura : x0, Topo = copia.bounds.max.y, Xs = sx, MinYDali = syMin, Sinal = sinal });
            Plugin.L.LogInfo($"teto da câmera: {bloco.name} separado ({qtd} triângulo(s) acima de {corte:0.0} m, borda x = {x0:0.0}, topo {copia.bounds.max.y:0.0} m)");
            return bloco;
        }

        // Menor Y do teto separado entre os vértices com x além de px (busca binária em Xs).
        private static float MinNaFrente(Parte parte, float px)
        {
            float[] xs = parte.Xs;
            if (xs == null || xs.Length == 0) return float.PositiveInfinity;
            // This is an upper-bound search: lo ends at the first index whose x is strictly
            // greater than px. With xs -50, -40, -35 and px -45 it lands on index 1 and returns
            // 18. An empty profile, or no x past px, yields +infinity, so the piece stays visible.
            int lo = 0, hi = xs.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (xs[mid] <= px) lo = mid + 1; else hi = mid;
            }
            if (lo >= xs.Length) return float.PositiveInfinity;
            return parte.MinYDali[lo];
        }

        internal static bool Tem => _partes.Count > 0;

        private static Camera _cam;
        private static float _proximaBusca;
        private static int _trocas;

        /// <summary>
        /// Il2CppInterop needs this pointer constructor to wrap the native object behind an
        /// injected component.
        /// </summary>
        public TetoCamera(IntPtr p) : base(p) { }

        // A cada quadro decide, pela posição da câmera, se cada bloco fica visível.
        private void LateUpdate()
        {
            if (_partes.Count == 0) return;
            try
            {
                // Runs a search at most once per second of unscaled time, so pausing does not
                // stall it and a scene without a camera is not searched every frame.
                if (_cam == null || !_cam.isActiveAndEnabled)
                {
                    if (Time.unscaledTime < _proximaBusca) return;
                    _proximaBusca = Time.unscaledTime + 1f;
                    _cam = Camera.main;
                    if (_cam == null)
                    {
                        var go = GameObject.Find("MainCamera");
                        _cam = go != null ? go.GetComponent<Camera>() : null;
                    }
                    if (_cam == null) return;
                }

                Vector3 camW = _cam.transform.position;
                foreach (Parte parte in _partes)
                {
                    if (parte.R == null) continue;
                    // Câmera no espaço do lado (x espelhado por Sinal); só decide quando ela
                    // está atrás da borda, perto do campo em z e abaixo do topo + 15 m.
                    Vector3 dali = new(parte.Sinal * camW.x, camW.y, camW.z);
                    bool esconde = false;
                    if (dali.x < parte.Borda - 1f && Mathf.Abs(dali.z) < 45f && dali.y < parte.Topo + 15f)
                    {
                        // aFrente is the camera's x relative to the field edge at -MeiaLargura and
                        // is negative beyond that edge. yOlhar is the height, at x = Borda, of the
                        // line from the camera down to that edge at ground level. A camera 20 m
                        // high and 50 m outside, with Borda 10 m outside, gives 20 * -10 / -50 =
                        // 4. Within half a metre of the edge, yOlhar is 0.
                        float aFrente = dali.x + CampoDoJogo.MeiaLargura;
                        float yOlhar = aFrente < -0.5f ? dali.y * (parte.Borda + CampoDoJogo.MeiaLargura) / aFrente : 0f;
                        // Esconde quando o olhar para o campo passa abaixo do topo do bloco
                        // e o teto à frente da câmera fica logo acima dela.
                        esconde = yOlhar < parte.Topo + 0.5f && MinNaFrente(parte, dali.x + 0.05f) < dali.y + 1f;
                    }
                    // The shadow mode is written only on a change, and only the first 30 changes
                    // since Limpar are logged.
                    if (esconde != parte.Escondido)
                    {
                        parte.Escondido = esconde;
                        // Escondido, o bloco some da imagem mas continua projetando a sombra.
                        parte.R.shadowCastingMode = esconde ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
                        if (++_trocas <= 30) Plugin.L.LogInfo($"teto da câmera: {parte.R.gameObject.name} {(esconde ? "escondido" : "visível")} câmera=({dali.x:0.0}, {dali.y:0.0}, {dali.z:0.0})");
                    }
                }
            }
            catch (Exception e)
            {
                // Emptying the parts stops all further hiding until Separar registers new ones.
                Plugin.L.LogWarning("teto da câmera: " + e.Message);
                _partes.Clear();
            }
        }
    }
}
