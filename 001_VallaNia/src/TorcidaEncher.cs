/*
 * Keeps the game's GPU-instanced crowd renderer drawing everyone. Passo, called with a crowd
 * controller, rewrites the renderer's LOD thresholds and stretches the TV camera's far plane. Once
 * a FreeCam plugin is found, it also patches the renderer's Update and UpdateRenderBuffers. Those
 * patches share _camTv and _larga: AntesUpdate swaps in a wide orthographic projection,
 * AntesBuffers then reports camera movement, and DepoisUpdate restores the normal projection.
 * After Passo's first exception nothing more is touched, so the game's own values stay in place.
 */
using System;
using System.IO;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace VallaNia;

// Torcida no estádio do Tao com a GPU. O mod reescreve os quatro limiares de LOD do render
// indireto: x, y, z = 1000 e w = 0,0005. O plano distante da câmera fica em pelo menos
// 1500 m. Com câmera livre instalada, uma projeção larga é ligada só durante o Update do
// render, e assim a torcida não é cortada pelo frustum. Se algum passo falhar, os limiares
// do jogo seguem valendo.
internal static class TorcidaEncher
{
    private static bool _desistiu;
    private static bool? _cameraLivre;
    private static bool _ganchos; // o Harmony do corte instala uma vez
    private static bool _larga;   // a projeção larga está ligada no trecho do corte
    private static Camera _camTv;

    /// <summary>
    /// Scans the plugin folder and its subfolders once for a FreeCam*.dll file and caches the
    /// answer. A failed scan counts as no free camera, so the culling patches are then never
    /// installed.
    /// </summary>
    private static bool CameraLivre()
    {
        if (_cameraLivre == null)
        {
            try
            {
                _cameraLivre = Directory.GetFiles(BepInEx.Paths.PluginPath,
                    "FreeCam*.dll", SearchOption.AllDirectories).Length > 0;
            }
            catch { _cameraLivre = false; }
            Plugin.L.LogInfo($"torcida gpu: câmera livre instalada = {_cameraLivre}");
        }
        return _cameraLivre.Value;
    }

    private static void InstalarCorte()
    {
        if (_ganchos || !CameraLivre()) return;
        // The flag is set before patching, so a failed Patch is not retried on later Passo calls.
        _ganchos = true;
        try
        {
            var h = new Harmony("tao.estadios.torcida-corte");
            var tipo = typeof(FM.Graphics.Crowd.CrowdRenderIndirect);
            h.Patch(
                original: AccessTools.Method(tipo, "Update"),
                prefix: new HarmonyMethod(typeof(TorcidaEncher), nameof(AntesUpdate)),
                postfix: new HarmonyMethod(typeof(TorcidaEncher), nameof(DepoisUpdate)));
            h.Patch(
                original: AccessTools.Method(tipo, "UpdateRenderBuffers"),
                prefix: new HarmonyMethod(typeof(TorcidaEncher), nameof(AntesBuffers)));
            Plugin.L.LogInfo("torcida gpu: câmera livre instalada, torcida sem corte de frustum " +
                             "(projeção larga só durante o corte)");
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"torcida gpu: ganchos do corte falharam: {e.Message}");
        }
    }

    // A matriz ortográfica larga fica ligada só durante o Update do render da torcida.
    // O UpdateRenderBuffers recebe então hasCameraMoved=true.
    private static readonly Matrix4x4 Larga =
        Matrix4x4.Ortho(-3000, 3000, -3000, 3000, -3000, 3000);

    /// <summary>
    /// Acts only while forcing is on and Passo has already stored a camera. It sets _larga so the
    /// postfix knows a reset is owed.
    /// </summary>
    private static void AntesUpdate()
    {
        try
        {
            if (!TorcidaForcada.Forcar || _camTv == null) return;
            _camTv.projectionMatrix = Larga;
            _larga = true;
        }
        catch { }
    }

    private static void DepoisUpdate()
    {
        try
        {
            // Resets only when the prefix swapped the matrix, so a projection that the prefix
            // never replaced is left alone.
            if (!_larga) return;
            _larga = false;
            if (_camTv != null) _camTv.ResetProjectionMatrix();
        }
        catch { }
    }

    private static void AntesBuffers(ref bool hasCameraMoved)
    {
        // The flag is only set between AntesUpdate and DepoisUpdate, so any other call keeps the
        // game's own hasCameraMoved value.
        if (_larga) hasCameraMoved = true;
    }

    // Na primeira falha, o passo desiste de vez e não é tentado de novo.
    public static void Passo(object controlador)
    {
        if (_desistiu || !TorcidaForcada.Forcar) return;
        try
        {
            var cc = controlador as FM.Graphics.Crowd.CrowdController;
            // The reference check catches a failed cast, and the second check uses Unity's
            // overloaded equality, which also treats a destroyed object as null. A crowd that is
            // still building is skipped.
            if ((object)cc == null || cc == null || cc.m_isBuilding) return;
            var render = cc.m_crowdRender?.TryCast<FM.Graphics.Crowd.CrowdRenderIndirect>();
            if (render == null) return;

            var t = render.m_lodThresholds;
            // Only x and w are tested. For example, (200, 400, 800, 0.01) fails x < 1000 and is
            // rewritten, while thresholds already forced skip both the write and the log.
            if (t.x < 1000f || t.w > 0.0005f)
            {
                Plugin.L.LogInfo("torcida gpu: limiares de LOD " +
                    $"({t.x}, {t.y}, {t.z}, {t.w}) -> (1000, 1000, 1000, 0,0005): todos no LOD 3");
                t.x = t.y = t.z = 1000f;
                t.w = 0.0005f;
                render.m_lodThresholds = t;
            }

            var cam = cc.m_crowdMatchData?.Camera;
            if (cam != null)
            {
                // The camera is stored before InstalarCorte, so the Update prefix has a camera as
                // soon as the patches go live.
                _camTv = cam;
                InstalarCorte();
                // The far plane is only raised, never lowered: 800 becomes 1500, while 2000 stays
                // 2000.
                if (cam.farClipPlane < 1500f) cam.farClipPlane = 1500f;
            }
        }
        catch (Exception e)
        {
            // With this set, every later Passo returns at its first line.
            _desistiu = true;
            Plugin.L.LogWarning($"torcida gpu: desisti ({e.GetType().Name}: {e.Message})");
        }
    }
}
