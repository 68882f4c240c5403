/*
 * Writes diagnostic logs about stadium tunnels and never changes the scene. Diagnosticar walks
 * every StadiumStand under a root and describes its tunnel, tunnel props and base through
 * Descrever. ProcurarNaCena scans every Transform in the loaded scenes for names containing
 * "unnel" in any letter case. Both catch all exceptions and only log them.
 */
using BepInEx.Core.Logging;
using FM.CityGen.StadiumData;
using FM.Graphics.StadiumBuilder;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace VallaNia;

/// <summary>
/// Diagnóstico do túnel: registra no log o que o jogo monta em cada tribuna
/// (túnel, adereços do túnel e base) e procura na cena objetos com "unnel"
/// no nome.
/// </summary>
public static class Tunel
{
    /// <summary>Registra no log o que o jogo tem de importante em cada tribuna.</summary>
    public static void Diagnosticar(GameObject root)
    {
        try
        {
            // Passing true includes inactive children, so stands that are currently hidden are
            // still reported.
            var tribunas = root.GetComponentsInChildren<StadiumStand>(true);
            foreach (var tribuna in tribunas)
            {
                if (tribuna == null) continue;
                Plugin.L.LogInfo($"tunel: '{root.name}' StadiumStand em '{tribuna.gameObject.name}' pos={tribuna.transform.position} " +
                    $"rot={tribuna.transform.eulerAngles}");
                Descrever(root.name, "m_standTunnel", tribuna.m_standTunnel);
                Descrever(root.name, "m_tunnelProps", tribuna.m_tunnelProps);
                Descrever(root.name, "m_standBase", tribuna.m_standBase);
            }
        }
        catch (System.Exception e)
        {
            Plugin.L.LogError($"Tunel.Diagnosticar '{root.name}': {e}");
        }
    }

    /// <summary>Procura objetos com "unnel" no nome na cena inteira (até 40).</summary>
    public static void ProcurarNaCena()
    {
        try
        {
            var achados = new System.Collections.Generic.List<string>();
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // The case-insensitive search for "unnel" matches both "Tunnel" and "tunnel".
                if (t == null || t.name.IndexOf("unnel", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Collection stops at 40 entries, so the logged count never exceeds 40 even when
                // more objects match.
                if (achados.Count >= 40) break;
                achados.Add($"{t.name}@{t.position} ativo={t.gameObject.activeInHierarchy} pai='{(t.parent != null ? t.parent.name : "-")}'");
            }
            Plugin.L.LogInfo("tunel: na cena " + achados.Count + " objeto(s) com 'unnel' no nome: " + string.Join(" | ", achados));
        }
        catch (System.Exception e)
        {
            Plugin.L.LogError("Tunel.ProcurarNaCena: " + e.Message);
        }
    }

    private static void Descrever(string tribuna, string campo, GameObject? go)
    {
        // A null field is logged explicitly, so a stand without a tunnel shows "= null" instead of
        // disappearing from the log.
        if (go == null)
        {
            Plugin.L.LogInfo($"tunel: '{tribuna}' {campo} = null");
            return;
        }
        var renderers = go.GetComponentsInChildren<Renderer>(true);
        string caixa = "sem renderer";
        if (renderers != null && renderers.Length > 0)
        {
            // The box starts from the first renderer and grows to enclose each of the others,
            // giving one world-space box around the whole object. For example, boxes spanning x
            // 0..2 and x 5..6 combine into centre x 3, size 6.
            Bounds b = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
            caixa = $"centro={b.center} tamanho={b.size}";
        }
        var filhos = new System.Collections.Generic.List<string>();
        var tr = go.transform;
        // At most 15 children are listed, while childCount in the log still reports the full
        // number.
        for (int i = 0; i < tr.childCount && filhos.Count < 15; i++)
        {
            var c = tr.GetChild(i);
            filhos.Add($"{c.name}@{c.position}");
        }
        Plugin.L.LogInfo($"tunel: '{tribuna}' {campo}='{go.name}' ativo={go.activeSelf} pos={tr.position} filhos={tr.childCount} " +
            $"renderers={renderers?.Length ?? 0} {caixa}; filhos: {string.Join(" | ", filhos)}");
    }
}
