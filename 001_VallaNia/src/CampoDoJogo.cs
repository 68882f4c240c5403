/*
 * Holds the match pitch size and derives the offsets that stretch a stadium mesh built for 105 ×
 * 68 m. Novo sets length and width and computes DX and DZ. Usar picks the extra gap per side that
 * pushes the boards back from the lines, measured once per file version. Afastar then moves every
 * vertex and normal of a loaded model through P and N. Chave joins all six offsets into one
 * string, and Desloca tells whether any of them is nonzero.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VallaNia
{
    // ===========================================================
    // CAMPO DO JOGO. A malha do estádio é feita para um campo de
    // 105 x 68; quando o campo do jogo tem outra medida, a malha é
    // deslocada nas laterais (DX) e nos fundos (DZ), e as placas podem
    // ser afastadas das linhas.
    // ===========================================================
    internal static partial class CampoDoJogo
    {
        /// <summary>
        /// Half extents of the 105 × 68 pitch the mesh was modelled for.
        /// </summary>
        internal const float MeiaLarguraMalha = 34f, MeioComprimentoMalha = 52.5f;
        internal const float EspacoLateral = 3.8f, EspacoFundo = 4.8f, EspacoGol = 4.8f;
        private const float ZonaGol = 7.5f;
        private const float MaxEspaco = 5f;
        internal const float EspacoCanto = 2f;

        internal static float DX { get; private set; }
        internal static float DZ { get; private set; }
        internal static float MeiaLargura => MeiaLarguraMalha + DX;
        internal static float MeioComprimento => MeioComprimentoMalha + DZ;
        internal static bool Ligado = true;
        internal static float Comprimento { get; private set; } = 105f;
        internal static float Largura { get; private set; } = 68f;
        internal static bool RespeitarPlacas = true;
        /// <summary>
        /// Extra outward shift per side: indexes 0 and 1 apply to negative and positive x, and 2
        /// and 3 to negative and positive z, as DXde and DZde read them.
        /// </summary>
        private static float[] _espaco = new float[4]; // lateral, fundo, gol dos dois lados
        /// <summary>
        /// Keyed by path plus write time, so an edited file is measured again; entries are never
        /// removed.
        /// </summary>
        private static readonly Dictionary<string, float[]> _espacos = new();

        /// Quanto afastar as placas: o ponto a 2% mais perto da linha tem
        /// de ficar a `espaco` dela; abaixo de 5 cm não afasta, e nunca
        /// mais que `MaxEspaco`.
        internal static float QuantoAfastar(List<float> pontos, float linha, float espaco)
        {
            // Fewer than 20 points give no shift; sorting reorders the caller's list in place.
            if (pontos.Count < 20) return 0f; // poucos pontos
            pontos.Sort();
            // With 100 points the index is 2, the third smallest, so a couple of stray points
            // nearer the line are ignored.
            var mínimo = pontos[(int)(pontos.Count * 0.02f)];
            // Example: line at 34, wanted gap 3.8 and a point at 35 give 3.8 − 1 = 2.8 m of shift;
            // a point at 40 gives −2.2, so no shift.
            var falta = espaco - (mínimo - linha);
            return falta < 0.05f ? 0f : Math.Min(falta, MaxEspaco);
        }

        internal static void Usar(string arquivo, Glb glb = null)
        {
            var zero = new float[4];
            if (!RespeitarPlacas || string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo))
            {
                _espaco = zero;
                return;
            }
            var relógio = File.GetLastWriteTimeUtc(arquivo);
            var chave = arquivo + "|" + relógio.Ticks;
            if (!_espacos.TryGetValue(chave, out var sobras))
            {
                try
                {
                    // A model the caller has already parsed is measured directly instead of
                    // reading the file again.
                    sobras = Medir(glb ?? Glb.Ler(File.ReadAllBytes(arquivo)));
                }
                catch (Exception e)
                {
                    Plugin.L.LogWarning(
                        $"espaço das placas: não medi {Path.GetFileName(arquivo)} ({e.Message}); malha sem afastar");
                    // A failed measurement is cached as zeros too, so that file version is not
                    // retried.
                    sobras = zero;
                }
                _espacos[chave] = sobras;
                if (sobras[0] != 0 || sobras[1] != 0 || sobras[2] != 0 || sobras[3] != 0)
                    Plugin.L.LogInfo(
                        $"espaço das placas: {Path.GetFileNameWithoutExtension(arquivo)} afasta "
                        + $"top={sobras[0]:0.0} bottom={sobras[1]:0.0} left={sobras[2]:0.0} right={sobras[3]:0.0} m");
            }
            _espaco = sobras;
        }

        internal static void Novo(float comprimento, float largura)
        {
            // Sizes outside the range fall back to 105 × 68, which yields DX = DZ = 0.
            bool válido = comprimento >= 90f && comprimento <= 120f
                       && largura >= 45f && largura <= 90f;
            Comprimento = válido ? comprimento : 105f;
            Largura = válido ? largura : 68f;
            // Example: a 100 × 64 pitch gives dx = 32 − 34 = −2 and dz = 50 − 52.5 = −2.5,
            // shrinking the mesh; with Ligado off both stay 0.
            float dx = Ligado ? Largura / 2f - MeiaLarguraMalha : 0f;
            float dz = Ligado ? Comprimento / 2f - MeioComprimentoMalha : 0f;
            // Offsets under 5 cm snap to exactly 0, so rounding noise does not make Desloca true.
            DX = Math.Abs(dx) < 0.05f ? 0 : dx;
            DZ = Math.Abs(dz) < 0.05f ? 0 : dz;
            if (!válido)
                Plugin.L.LogWarning(
                    $"campo do jogo fora da faixa ({comprimento:0.0} x {largura:0.0}); malha sem ajuste");
        }

        /// <summary>
        /// Values are rounded to centimetres, so offsets that agree to two decimals give the same
        /// key.
        /// </summary>
        internal static string Chave => $"{DX:0.00}|{DZ:0.00}|{_espaco[0]:0.00}|{_espaco[1]:0.00}|{_espaco[2]:0.00}|{_espaco[3]:0.00}";
        internal static bool Desloca => DX != 0 || DZ != 0 || Afasta;

        private static bool Afasta => _espaco[0] != 0 || _espaco[1] != 0 || _espaco[2] != 0 || _espaco[3] != 0;

        internal static string Descrever()
        {
            if (!Desloca)
                return $"campo do jogo {Comprimento:0.#} x {Largura:0.#}: malha como foi feita";
            return $"campo do jogo {Comprimento:0.#} x {Largura:0.#}: malha deslocada "
                  + $"{DX:+0.0;-0.0} m nas laterais e {DZ:+0.0;-0.0} m nos fundos"
                  + (Afasta ? $"; espaço das placas top={_espaco[0]:0.0} bottom={_espaco[1]:0.0} "
                              + $"left={_espaco[2]:0.0} right={_espaco[3]:0.0} m" : "");
        }

        // ======================================================
        // Desloca um ponto da malha: o deslocamento cresce com a
        // distância ao centro e fica inteiro da linha para fora.
        // ======================================================
        internal static float X(float x) => x + DXde(x) * Math.Clamp(x / MeiaLarguraMalha, -1f, 1f);
        /// <summary>
        /// Works like X along the length. Example for X with DX = 2 and no gap: x = 17 moves by 2 ×
        /// 0.5 to 18, x = 34 by the full 2 to 36, and x = 50 to 52, so the line lands on the new
        /// edge and everything outside shifts rigidly.
        /// </summary>
        internal static float Z(float z) => z + DZde(z) * Math.Clamp(z / MeioComprimentoMalha, -1f, 1f);

        private static float DXde(float x)
            => DX + (x < 0 ? _espaco[0] : _espaco[1]);

        private static float DZde(float z)
            => DZ + (z < 0 ? _espaco[2] : _espaco[3]);

        internal static Vector3 P(Vector3 v) => new(X(v.x), v.y, Z(v.z));

        /// A normal acompanha o esticão do campo; fora das linhas não muda.
        private static Vector3 N(Vector3 posição, Vector3 n)
        {
            // Inside the lines, positions scale by 1 + offset / half extent, so the normal is
            // divided by that factor and renormalized; outside, the shift is a pure translation
            // and normals stay as they are.
            float fatorX = Math.Abs(posição.x) < MeiaLarguraMalha ? 1f + DXde(posição.x) / MeiaLarguraMalha : 1f;
            float fatorZ = Math.Abs(posição.z) < MeioComprimentoMalha ? 1f + DZde(posição.z) / MeioComprimentoMalha : 1f;
            if (fatorX == 1 && fatorZ == 1) return n;
            var novo = new Vector3(n.x / fatorX, n.y, n.z / fatorZ);
            float tamanho = novo.magnitude;
            // A near-zero result keeps the original normal.
            return tamanho > 1e-6f ? novo / tamanho : n;
        }

        internal static void Afastar(Glb glb)
        {
            // Does nothing when no offset applies; otherwise positions and normals are changed in
            // place.
            if (!Desloca || glb == null) return;
            foreach (var parte in glb.Partes)
            {
                var pos = parte.Posicoes;
                var nor = parte.Normais;
                for (int i = 0; i < pos.Length; i++)
                {
                    // The normal uses the position before it is moved; vertices beyond the normals
                    // array only get their position shifted.
                    if (nor != null && i < nor.Length) nor[i] = N(pos[i], nor[i]);
                    pos[i] = P(pos[i]);
                }
            }
        }
    }
}
