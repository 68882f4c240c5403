/*
 * Produces one coverage byte per pixel for a text string, so callers can tint and composite it
 * themselves. Render checks a cache keyed on face, weight, height and text, and calls RenderGdi
 * only on a miss. RenderGdi creates a memory device context, a font and a 32-bit top-down DIB,
 * then draws white text with a transparent background and copies the pixels out. It trims blank
 * columns and half the internal leading, then averages green-channel blocks down to the requested
 * height. Nested finally blocks select out and delete every GDI object, whether or not a mask is
 * produced.
 */
using System;
using System.Runtime.InteropServices;

namespace FM27StadiumMod;

// Renders a string into a single-channel coverage mask through GDI: the text is
// drawn anti-aliased at 3x the requested pixel height, cropped to its ink
// columns and box-filtered down to the target size.
internal static class GdiText {
    /// <summary>
    /// W and H are the mask size in pixels; A holds W*H bytes row by row, top row first, from 0 for
    /// no ink up to 255.
    /// </summary>
    public sealed class Mask { public int W, H; public byte[] A; }

    const int SS = 3; // supersampling factor: text is drawn at 3x and scaled down

    // cross-call cache of rendered masks, keyed by face, weight, height and text
    static readonly System.Collections.Generic.Dictionary<string, Mask> _cache = new();

    // Returns the coverage mask for the text, or null for empty/too-small input or on failure.
    public static Mask Render(string text, string face, int weight, int heightPx) {
        // Heights below 4 pixels are refused before the cache is consulted.
        if (string.IsNullOrEmpty(text) || heightPx < 4) return null;
        var key = $"{face}|{weight}|{heightPx}|{text}";
        // Cached nulls count as hits, so text that failed or drew no ink is not redrawn.
        if (_cache.TryGetValue(key, out var hit)) return hit;
        // The whole cache is dropped once it exceeds 400 entries; no single entry is evicted.
        if (_cache.Count > 400) _cache.Clear();
        // Exceptions are logged and stored as null under the key, the same as an empty result.
        try { return _cache[key] = RenderGdi(text, face, weight, heightPx); }
        catch (Exception ex) { Plugin.Logger.LogWarning($"GDI text: {ex.Message}"); return _cache[key] = null; }
    }

    static Mask RenderGdi(string text, string face, int weight, int heightPx) {
        int px = heightPx * SS; // font em size, uniformly 3x
        var dc = CreateCompatibleDC(IntPtr.Zero);
        // A negative height asks GDI for a character (em) height of px pixels rather than a cell
        // height; heightPx 20 gives -60.
        var font = CreateFontW(-px, 0, 0, 0, weight, 0, 0, 0, 1 /* DEFAULT_CHARSET */,
                               0 /* OUT_DEFAULT_PRECIS */, 0 /* CLIP */, 4 /* ANTIALIASED_QUALITY */,
                               0 /* DEFAULT_PITCH */, face);
        var oldFont = SelectObject(dc, font);
        try {
            GetTextExtentPoint32W(dc, text, text.Length, out var size);
            GetTextMetricsW(dc, out var tm);
            // The bitmap is px/4 wider than the measured text, leaving room for the px/8 left
            // offset and glyph overhang; its height is the font's full cell height.
            int w = Math.Max(1, size.cx + px / 4), h = Math.Max(1, tm.tmHeight);

            // Negative biHeight makes the DIB top-down, so row 0 of the copied buffer is the top
            // of the text; 32 bits give 4 bytes per pixel with no row padding.
            var bmi = new BITMAPINFO { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
            var bits = CreateDIBSection(dc, ref bmi, 0, out var pixels, IntPtr.Zero, 0);
            var oldBmp = SelectObject(dc, bits);
            try {
                SetBkMode(dc, 1); // TRANSPARENT
                SetTextColor(dc, 0x00FFFFFF); // white: coverage only
                // x=px/8: left margin before the first ink column.
                TextOutW(dc, px / 8, 0, text, text.Length);
                // Flushing makes sure batched GDI drawing has reached the DIB memory before it is
                // copied.
                GdiFlush();

                var px4 = new byte[w * h * 4];
                Marshal.Copy(pixels, px4, 0, px4.Length);

                // An internal leading of 9 rows, for example, drops the top 4 rows from the crop.
                int baseTop = Math.Max(0, tm.tmInternalLeading / 2); // skip half the internal leading
                int baseBot = h - 1; // descent rows close the box
                // Returns null when no pixel's green value exceeds 20, meaning the string drew no
                // visible ink.
                if (baseTop >= h || RowsEmpty(px4, w, h)) return null;
                // l and r scan inward to the first and last columns with ink; r stops at l, so a
                // single ink column gives a width of 1.
                int l = 0, r = w - 1;
                while (l < w && ColEmpty(px4, w, h, l)) l++;
                while (r > l && ColEmpty(px4, w, h, r)) r--;
                if (baseTop >= h || l >= w) return null; // all-space string: no mask
                int sw = r - l + 1, sh = baseBot - baseTop + 1;
                // box-filter downscale; coverage is the mean green channel boosted by 1.3
                float scale = Math.Min(1f / SS, (float)heightPx / sh);
                int dw = Math.Max(1, (int)Math.Round(sw * scale));
                int dh = Math.Max(1, (int)Math.Round(sh * scale));
                var a = new byte[dw * dh];
                for (int dy = 0; dy < dh; dy++)
                for (int dx = 0; dx < dw; dx++) {
                    // Each destination pixel averages source columns and rows from floor(d/scale)
                    // to floor((d+1)/scale), offset by the crop. Every block spans at least one
                    // source pixel.
                    int x0 = l + (int)(dx / scale), x1 = l + Math.Max((int)((dx + 1) / scale), (int)(dx / scale) + 1);
                    int y0 = baseTop + (int)(dy / scale), y1 = baseTop + Math.Max((int)((dy + 1) / scale), (int)(dy / scale) + 1);
                    int sum = 0, n = 0;
                    // Blocks are clipped to the crop's bottom row and right column, so edge pixels
                    // average fewer samples.
                    for (int y = y0; y < Math.Min(y1, baseBot + 1); y++)
                    for (int x = x0; x < Math.Min(x1, r + 1); x++) {
                        sum += px4[(y * w + x) * 4 + 1]; n++; // green channel
                    }
                    // The mean green value is computed with integer division, then multiplied by
                    // 1.3 and capped. A mean of 100 gives 130, while a mean of 200 gives 260 and
                    // is clamped to 255.
                    a[dy * dw + dx] = (byte)(n == 0 ? 0 : Math.Min(255, sum / n * 13 / 10));
                }
                return new Mask { W = dw, H = dh, A = a };
            } finally { SelectObject(dc, oldBmp); DeleteObject(bits); }
        } finally { SelectObject(dc, oldFont); DeleteObject(font); DeleteDC(dc); }
    }

    static bool RowsEmpty(byte[] px, int w, int h) {
        // The green channel, byte 1 of each 32-bit pixel, counts as ink above 20, so faint
        // anti-aliased fringe alone counts as blank.
        for (int i = 0; i < w * h; i++) if (px[i * 4 + 1] > 20) return false;
        return true;
    }

    static bool ColEmpty(byte[] px, int w, int h, int x) {
        // Applies the same threshold as RowsEmpty to one column across all rows.
        for (int y = 0; y < h; y++) if (px[(y * w + x) * 4 + 1] > 20) return false;
        return true;
    }

    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateFontW(int h, int w, int esc, int orient, int weight, uint italic, uint underline,
        uint strike, uint charset, uint outPrec, uint clipPrec, uint quality, uint pitch, string face);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern bool GetTextExtentPoint32W(IntPtr hdc, string s, int c, out SIZE size);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern bool GetTextMetricsW(IntPtr hdc, out TEXTMETRICW tm);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern bool TextOutW(IntPtr hdc, int x, int y, string s, int c);
    [DllImport("gdi32.dll")] static extern int SetBkMode(IntPtr hdc, int mode);
    [DllImport("gdi32.dll")] static extern uint SetTextColor(IntPtr hdc, uint color);
    [DllImport("gdi32.dll")] static extern bool GdiFlush();
    [DllImport("gdi32.dll")]
    static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint usage, out IntPtr bits,
        IntPtr section, uint offset);

    /// <summary>
    /// GetTextMetricsW fills this struct by position, so the field order follows the native
    /// TEXTMETRICW layout; only tmHeight and tmInternalLeading are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct TEXTMETRICW {
        public int tmHeight, tmAscent, tmDescent, tmInternalLeading, tmExternalLeading;
        public int tmAveCharWidth, tmMaxCharWidth, tmWeight, tmOverhang, tmDigitizedAspectX, tmDigitizedAspectY;
        public char tmFirstChar, tmLastChar, tmDefaultChar, tmBreakChar;
        public byte tmItalic, tmUnderlined, tmStruckOut, tmPitchAndFamily, tmCharSet;
    }

    struct SIZE { public int cx, cy; }
    /// <summary>
    /// The fields follow BITMAPINFOHEADER order, with biSize 40 as the header size; bmiColors
    /// stands in for the color table, which a 32-bit uncompressed bitmap does not consult.
    /// </summary>
    struct BITMAPINFO {
        public int biSize, biWidth, biHeight; public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant, bmiColors;
    }
}
