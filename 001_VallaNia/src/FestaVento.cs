/*
 * Makes a set of transforms swing back and forth, each around its own axis. Ligar copies the given
 * targets into shared static arrays, restarts the clock and attaches one FestaVento under the
 * given root. Every frame, Update turns elapsed seconds into a sine angle per target and writes it
 * as that target's local rotation. Any exception empties the targets, so swaying stops until Ligar
 * runs again.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using UnityEngine;

namespace VallaNia;

/// <summary>
/// Balanco de vento nas bandeirinhas durante a festa. Cada haste gira em torno do seu
/// proprio eixo, com fase, velocidade e amplitude proprias; a rotacao local e recalculada
/// a cada frame a partir de um relogio monotono.
/// </summary>
public sealed class FestaVento : MonoBehaviour
{
    // Alvos por indice: as hastes ficam guardadas (Update nao pesquisa a cada frame).
    private static Transform[] _ts = Array.Empty<Transform>();
    private static Vector3[] _eixos = Array.Empty<Vector3>();
    private static float[] _fase = Array.Empty<float>();
    private static float[] _vel = Array.Empty<float>();         // rad/s
    private static float[] _amp = Array.Empty<float>();
    private static long _t0;                                    // relogio monotono

    public FestaVento(IntPtr p) : base(p)
    {
    }

    internal static void Ligar(
        Transform raiz, List<(Transform T, Vector3 Eixo, float Fase, float Vel, float Amp)> lista)
    {
        int n = lista.Count;
        var ts = new Transform[n];
        var eixos = new Vector3[n];
        var fase = new float[n];
        var vel = new float[n];
        var amp = new float[n];
        for (int i = 0; i < n; i++) (ts[i], eixos[i], fase[i], vel[i], amp[i]) = lista[i];
        _ts = ts;
        _eixos = eixos;
        _fase = fase;
        _vel = vel;
        _amp = amp;
        // Time zero for every phase, so calling Ligar again restarts all swings from their phase.
        _t0 = Stopwatch.GetTimestamp();
        var go = new GameObject("TaoFestaVento");
        go.transform.SetParent(raiz, false);
        go.AddComponent<FestaVento>();
    }

    private void Update()
    {
        var ts = _ts;
        // Empty before Ligar or after a failure, making Update a no-op.
        if (ts.Length == 0) return;
        try
        {
            float t = (float)((double)(Stopwatch.GetTimestamp() - _t0) / Stopwatch.Frequency);
            for (int i = 0; i < ts.Length; i++)
            {
                // This is half the swing angle, in radians, with amp as the peak in degrees: amp
                // 10 at sine 1 gives o ≈ 0.0873, a 10° turn.
                float o = _amp[i] * MathF.Sin(t * _vel[i] + _fase[i]) * (0.5f * Mathf.Deg2Rad);
                float h = MathF.Sin(o);
                var e = _eixos[i];
                // Builds an axis-angle quaternion (axis·sin(o), cos(o)), which has unit length
                // only if the axis is normalized.
                ts[i].localRotation = new Quaternion(e.x * h, e.y * h, e.z * h, MathF.Cos(o));
            }
        }
        catch (Exception e)
        {
            // O vento para inteiro atras de um aviso.
            _ts = Array.Empty<Transform>();
            Plugin.L.LogWarning($"festa: vento parado: {e.Message}");
        }
    }
}
