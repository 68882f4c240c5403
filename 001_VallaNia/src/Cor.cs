/*
 * Parses a 6- or 8-digit hex colour string, with an optional leading '#', into a Unity Color, and
 * returns false for blank, wrong-length or non-hex input.
 */
using System.Globalization;
using UnityEngine;

namespace VallaNia;

/// <summary>Converte o número de 6/8 dígitos do Jalvizo (RRGGBBAA) na Color do Unity.</summary>
internal static class Cor
{
    public static bool Tentar(string hex, out Color c)
    {
        c = default;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        var s = hex.Trim().TrimStart('#');
        if ((s.Length != 6 && s.Length != 8) ||
            !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            return false;
        // Six digits get an alpha byte of 0xFF appended, so "FF8000" becomes 0xFF8000FF: red 1,
        // green about 0.5, blue 0, alpha 1.
        if (s.Length == 6) v = (v << 8) | 0xFF;
        c = new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f,
                      (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
        return true;
    }
}
