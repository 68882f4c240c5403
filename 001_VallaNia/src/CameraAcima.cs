/*
 * Lifts the main camera only while URP renders it, so that its line toward a fixed point on the
 * pitch clears the registered seats, and then puts it back. Seats are stored per side as mirrored
 * x and head height, and the heights needed for each camera x are cached until new seats arrive.
 * The render hooks are the main path: LateUpdate takes over when they have not fired for half a
 * second, and Update restores a camera it left lifted. Corrigir only computes the new pose; Subir
 * and Devolver save, apply and undo it.
 */
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace VallaNia
{
    // ===========================================================
    // CÂMERA ACIMA DA ARQUIBANCADA.
    //
    // A câmera de TV fora do campo pode ficar dentro da arquibancada
    // da malha do estádio. Aqui ela sobe, só enquanto a moldura é
    // desenhada, até a reta dela até `AlvoX` passar por cima das
    // cabeças dos torcedores:
    //   máximo de (y + Torcedor) × (camX − AlvoX) / (x − AlvoX)
    // A subida nunca passa de 6 m, e só atua quando a câmera está
    // fora do campo (|x| >= 45 m), com |z| <= 30 m e não mais alta que 45 m.
    // A emenda é só olho: depois de desenhar a câmera volta ao lugar.
    // ===========================================================
    public sealed class CameraAcima : MonoBehaviour
    {
        private const float AlvoX = -30f;        // ponto de toque da reta
        private const float Folga = 1f;          // folga acima da arquibancada
        private const float Torcedor = 1.2f;     // cabeça do torcedor acima do assento
        private const float SubidaMax = 6f;      // não levantar mais que isto
        internal static bool Ligado = true;

        /// <summary>
        /// Parallel lists per side: x is mirrored so each stand lies on the negative side, and y
        /// already includes head height.
        /// </summary>
        private static readonly List<float> _xsTop = [];
        private static readonly List<float> _ysTop = [];
        private static readonly List<float> _xsBottom = [];
        private static readonly List<float> _ysBottom = [];
        /// <summary>
        /// Minimum heights keyed by side and camera x in half metres; emptied by Limpar and by
        /// every Registrar.
        /// </summary>
        private static readonly Dictionary<int, float> _cache = [];

        private static Camera _cam;
        /// <summary>
        /// True from Subir until Devolver; while set, Subir does nothing, so the saved original
        /// pose is never overwritten by a lifted one.
        /// </summary>
        private static bool _alterada;
        private static Vector3 _posOriginal;
        private static Vector3 _posNova;
        private static Quaternion _rotOriginal;
        private static Quaternion _rotNova;
        private static int _logs;
        /// <summary>
        /// Starts far in the past so LateUpdate acts from the first frame until a render hook
        /// fires.
        /// </summary>
        private static float _ultimoGancho = -10f;
        private static bool _gancho;

        public CameraAcima(IntPtr p) : base(p) { }

        internal static void Limpar()
        {
            _xsTop.Clear();
            _ysTop.Clear();
            _xsBottom.Clear();
            _ysBottom.Clear();
            _cache.Clear();
            _logs = 0;
        }

        internal static bool Tem => _xsTop.Count > 0 || _xsBottom.Count > 0;

        internal static void Registrar(float[][] assentos, float sinal)
        {
            // A positive sign fills the top lists, any other the bottom ones; each seat is read as
            // x, y, z, so every entry needs at least three values.
            if (assentos == null) return;
            var a = sinal > 0 ? _xsTop : _xsBottom;
            var b = sinal > 0 ? _ysTop : _ysBottom;
            foreach (var p in assentos)
            {
                var x = sinal * p[0];
                // With a half width of 34 m, a seat at mirrored x −33 is skipped as inside the
                // touchline, while one at −40 is kept.
                if (x > -CampoDoJogo.MeiaLargura) continue; // não está fora da lateral
                if (Math.Abs(p[2]) > 30f) continue;
                a.Add(x);
                b.Add(p[1] + Torcedor);
            }
            // Cached heights came from the previous seat set, so all of them are dropped.
            _cache.Clear();
        }

        /// Altura mínima da câmera para cair FORA da arquibancada, na reta
        /// até o ponto de toque em `AlvoX`.
        private static float AlturaMinima(float sinal, float camX)
        {
            // só depende do sinal e da câmera (em meio metro)
            var k = (sinal > 0 ? 1 : -1) * (int)Math.Round(camX * 2) * 1000
                    + (sinal > 0 ? 1 : 2);
            // Example key: top side with camX −50.2 rounds to −100 half metres, giving −100000 + 1
            // = −99999; the bottom side gives 100000 + 2. The height computed for the first x in a
            // bucket serves the whole bucket.
            if (_cache.TryGetValue(k, out var m)) return m;

            var xs = sinal > 0 ? _xsTop : _xsBottom;
            var ys = sinal > 0 ? _ysTop : _ysBottom;
            // Starts at 0, so when no seat qualifies no lift is asked for.
            m = 0f;
            var d = camX - AlvoX;
            for (var i = 0; i < xs.Count; i++)
            {
                var x = xs[i];
                // Only seats between the camera and the pitch count. Since kept seats lie at −34
                // or less, x − AlvoX is at most −4 and never zero.
                if (x < camX + 0.05f) continue;
                // Similar triangles from the target point: a head at 11.2 m at x −40, with the
                // camera at −50, needs 11.2 × (−20 / −10) = 22.4 m.
                var needed = ys[i] * (d / (x - AlvoX));
                if (needed > m) m = needed;
            }
            _cache[k] = m;
            return m;
        }

        /// Posição/rotação corrigidas em coordenada MUNDIAL. A rotação
        /// muda só quando a câmera olha para baixo.
        internal static bool Corrigir(Vector3 pos, Quaternion rot, out Vector3 nova, out Quaternion novaRot)
        {
            nova = pos;
            novaRot = rot;
            if (!Ligado || !Tem) return false;

            // Cameras on negative x are checked against the top seats and the others against the
            // bottom; camX is the mirrored x, negative outside the pitch.
            var sinal = pos.x < 0 ? 1f : -1f;
            var camX = sinal * pos.x;
            if (camX > -45f || Math.Abs(pos.z) > 30f || pos.y > 45f)
                return false;
            if ((sinal > 0 ? _xsTop : _xsBottom).Count == 0) return false;

            var m = AlturaMinima(sinal, camX);
            // Compared without Folga, so a camera already between m and m + Folga stays where it
            // is.
            if (m <= pos.y) return false; // já passa por cima da malha

            // Example: m = 22.4 with the camera at 15 m gives min(23.4, 21) = 21, so when the cap
            // applies the line can still cross the heads.
            var y = Math.Min(m + Folga, pos.y + SubidaMax); // nunca mais que 6 m acima
            nova = new Vector3(pos.x, y, pos.z);

            var fwd = rot * Vector3.forward;
            if (fwd.y < -0.05f)
            {
                // Mantém o mesmo ponto visto no chão.
                var t = pos + fwd * (pos.y / -fwd.y);
                // The new look target is where the old forward ray meets y = 0. Nearly level views
                // keep their rotation, which also avoids dividing by a tiny fwd.y.
                novaRot = Quaternion.LookRotation((t - nova).normalized, Vector3.up);
            }

            // Only the first five lifts since the last Limpar are logged.
            if (++_logs <= 5)
                Plugin.L.LogInfo(
                    $"câmera acima da malha: câmera da TV em ({pos.x:0.0}, {pos.y:0.0}, {pos.z:0.0}) dentro da "
                    + $"arquibancada {(sinal > 0 ? "top" : "bottom")}: sobe para {y:0.0} m");
            return true;
        }

        /// Sobe a câmera antes de desenhar e a devolve depois.
        internal static void Instalar()
        {
            // Subscribes once; the managed delegates are converted to the IL2CPP action type that
            // the events expect.
            if (_gancho) return;
            try
            {
                RenderPipelineManager.beginCameraRendering += DelegateSupport.ConvertDelegate<
                    Il2CppSystem.Action<ScriptableRenderContext, Camera>>(
                    (Action<ScriptableRenderContext, Camera>)AntesDeDesenhar);
                RenderPipelineManager.endCameraRendering += DelegateSupport.ConvertDelegate<
                    Il2CppSystem.Action<ScriptableRenderContext, Camera>>(
                    (Action<ScriptableRenderContext, Camera>)DepoisDeDesenhar);
                _gancho = true;
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning(
                    $"câmera acima da malha: gancho de desenho falhou ({e.Message}); fica só o LateUpdate");
            }
        }

        private static void AntesDeDesenhar(ScriptableRenderContext ctx, Camera cam)
        {
            // Only the main camera is lifted; other cameras render with their own pose.
            if (!Ligado || !Tem || cam == null || cam != Camera.main) return;
            // LateUpdate reads this time to stand aside while the hook is active.
            _ultimoGancho = Time.unscaledTime;
            _cam = cam;
            Subir();
        }

        private static void DepoisDeDesenhar(ScriptableRenderContext ctx, Camera cam)
        {
            // Restores only the camera that was lifted, so an end event for another camera leaves
            // poses alone.
            if (_alterada && cam != null && cam == _cam) Devolver();
        }

        private static void Subir()
        {
            try
            {
                // Returns early when already lifted, so a second call cannot replace the saved
                // pose; nothing is lifted while Fotografo.Ativo is true.
                if (_alterada || !Ligado || !Tem || Fotografo.Ativo || _cam == null) return;
                var t = _cam.transform;
                if (!Corrigir(t.position, t.rotation, out var nova, out var nrot)) return;
                // The pose is saved before the move so Devolver can put it back.
                _posOriginal = t.position;
                _rotOriginal = t.rotation;
                t.SetPositionAndRotation(nova, nrot);
                // The lifted pose is kept so Devolver can tell whether something else moved the
                // camera meanwhile.
                _posNova = nova;
                _rotNova = nrot;
                _alterada = true;
            }
            catch
            {
                // se der erro com a câmera, larga ela.
                _cam = null;
            }
        }

        private static void Devolver()
        {
            if (!_alterada || _cam == null) return;
            // Cleared before the check, so a camera the game has moved is dropped rather than
            // restored later.
            _alterada = false;
            var t = _cam.transform;
            // só devolve se o jogo não mexeu na câmera nesse meio tempo.
            if ((t.position - _posNova).sqrMagnitude < 1e-6f
                && Quaternion.Angle(t.rotation, _rotNova) < 0.01f)
                t.SetPositionAndRotation(_posOriginal, _rotOriginal);
        }

        /// <summary>
        /// Puts back a camera lifted from LateUpdate, which has no end-of-render callback to undo
        /// it.
        /// </summary>
        private void Update() => Devolver();

        private void LateUpdate()
        {
            // If a render hook fired within the last half second, the hook does the lifting and
            // this frame is skipped.
            if (Time.unscaledTime - _ultimoGancho < 0.5f) return;
            // Se o gancho parou de disparar, não usar camara desativada.
            if (_cam == null || !_cam.isActiveAndEnabled) _cam = Camera.main;
            Subir();
        }
    }
}
