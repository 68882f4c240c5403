/*
 * Stands in for the Windows GDI text functions (gdi32.dll) that GdiText
 * (002_FM27StadiumMod/src/GdiText.cs) imports, for this Linux build only; gdi32.targets builds it
 * as gdi32.dll.so, where .NET looks for DllImport("gdi32.dll"). It has exactly the functions GdiText
 * declares, with the ABI its declarations marshal: UTF-16 strings as uint16_t, BOOL as a 4-byte
 * int, and SIZE, TEXTMETRICW and BITMAPINFO laid out as GdiText lays them out. Device contexts,
 * fonts and DIB sections are small heap objects; a DC starts with a stock font and a stock 1x1
 * bitmap selected, as on Windows. Text is drawn from a built-in 5x7 bitmap font (ASCII letters,
 * digits and punctuation, with descenders below the baseline; accented Latin and Turkish letters
 * use their base letter, and the dotted capital I keeps its dot; other characters draw as a hollow
 * box), scaled to the font's height and thickened for weights of 600 and above.
 * GetTextExtentPoint32W and GetTextMetricsW walk the same layout TextOutW draws, so the measured box
 * and the ink agree. The face name is not used: every face draws with the built-in font. Drawing is
 * immediate, with no anti-aliasing.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t BOOL;

typedef struct { int32_t cx, cy; } SIZE;

typedef struct {
    int32_t tmHeight, tmAscent, tmDescent, tmInternalLeading, tmExternalLeading;
    int32_t tmAveCharWidth, tmMaxCharWidth, tmWeight, tmOverhang, tmDigitizedAspectX, tmDigitizedAspectY;
    uint16_t tmFirstChar, tmLastChar, tmDefaultChar, tmBreakChar;
    uint8_t tmItalic, tmUnderlined, tmStruckOut, tmPitchAndFamily, tmCharSet;
} TEXTMETRICW;

/* BITMAPINFOHEADER followed by one colour-table entry, as GdiText declares it. */
typedef struct {
    int32_t biSize, biWidth, biHeight; int16_t biPlanes, biBitCount;
    int32_t biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant, bmiColors;
} BITMAPINFO;

_Static_assert(sizeof(SIZE) == 8, "SIZE");
_Static_assert(sizeof(TEXTMETRICW) == 60, "TEXTMETRICW");
_Static_assert(sizeof(BITMAPINFO) == 44, "BITMAPINFO");

enum { TAG_DC = 0x47444331, TAG_FONT = 0x47444632, TAG_BITMAP = 0x47444233 };
enum { TRANSPARENT = 1, OPAQUE = 2 };
#define CLR_INVALID 0xFFFFFFFFu

typedef struct { uint32_t tag; } Obj;
typedef struct { uint32_t tag; int stock, selected; double sy; int width, weight; } Font;
typedef struct { uint32_t tag; int stock, selected, w, h, topDown; uint32_t *px; } Bitmap;
typedef struct { uint32_t tag; Font *font; Bitmap *bmp; int bkMode; uint32_t textColor, bkColor; } Dc;

static uint32_t stockPixel;
/* The stock font: 16 pixels of character height at normal weight. */
static Font stockFont = { TAG_FONT, 1, 0, 16.0 / 9, 0, 400 };
/* The stock bitmap of a new memory DC: one pixel, so text drawn before a DIB is selected is lost. */
static Bitmap stockBitmap = { TAG_BITMAP, 1, 0, 1, 1, 1, &stockPixel };

static int tagOf(void *h) { return h ? (int)((Obj *)h)->tag : 0; }
static Dc *dcOf(void *h) { return tagOf(h) == TAG_DC ? (Dc *)h : NULL; }
static int rnd(double v) { return v >= 0 ? (int)(v + 0.5) : -(int)(-v + 0.5); }

/* Glyph rows 0-6 stand above the baseline and rows 7-8 below it; bit 4 is the leftmost column. */
static const uint8_t font5x7[94][9] = {
    {0x04,0x04,0x04,0x04,0x04,0x00,0x04,0x00,0x00}, /* ! */
    {0x0A,0x0A,0x0A,0x00,0x00,0x00,0x00,0x00,0x00}, /* " */
    {0x0A,0x0A,0x1F,0x0A,0x1F,0x0A,0x0A,0x00,0x00}, /* # */
    {0x04,0x0F,0x14,0x0E,0x05,0x1E,0x04,0x00,0x00}, /* $ */
    {0x18,0x19,0x02,0x04,0x08,0x13,0x03,0x00,0x00}, /* % */
    {0x0C,0x12,0x14,0x08,0x15,0x12,0x0D,0x00,0x00}, /* & */
    {0x04,0x04,0x04,0x00,0x00,0x00,0x00,0x00,0x00}, /* ' */
    {0x02,0x04,0x08,0x08,0x08,0x04,0x02,0x00,0x00}, /* ( */
    {0x08,0x04,0x02,0x02,0x02,0x04,0x08,0x00,0x00}, /* ) */
    {0x00,0x04,0x15,0x0E,0x15,0x04,0x00,0x00,0x00}, /* asterisk */
    {0x00,0x04,0x04,0x1F,0x04,0x04,0x00,0x00,0x00}, /* + */
    {0x00,0x00,0x00,0x00,0x00,0x0C,0x0C,0x04,0x08}, /* , */
    {0x00,0x00,0x00,0x1F,0x00,0x00,0x00,0x00,0x00}, /* - */
    {0x00,0x00,0x00,0x00,0x00,0x0C,0x0C,0x00,0x00}, /* . */
    {0x01,0x01,0x02,0x04,0x08,0x10,0x10,0x00,0x00}, /* slash */
    {0x0E,0x11,0x13,0x15,0x19,0x11,0x0E,0x00,0x00}, /* 0 */
    {0x04,0x0C,0x04,0x04,0x04,0x04,0x0E,0x00,0x00}, /* 1 */
    {0x0E,0x11,0x01,0x02,0x04,0x08,0x1F,0x00,0x00}, /* 2 */
    {0x1F,0x02,0x04,0x02,0x01,0x11,0x0E,0x00,0x00}, /* 3 */
    {0x02,0x06,0x0A,0x12,0x1F,0x02,0x02,0x00,0x00}, /* 4 */
    {0x1F,0x10,0x1E,0x01,0x01,0x11,0x0E,0x00,0x00}, /* 5 */
    {0x06,0x08,0x10,0x1E,0x11,0x11,0x0E,0x00,0x00}, /* 6 */
    {0x1F,0x01,0x02,0x04,0x08,0x08,0x08,0x00,0x00}, /* 7 */
    {0x0E,0x11,0x11,0x0E,0x11,0x11,0x0E,0x00,0x00}, /* 8 */
    {0x0E,0x11,0x11,0x0F,0x01,0x02,0x0C,0x00,0x00}, /* 9 */
    {0x00,0x0C,0x0C,0x00,0x0C,0x0C,0x00,0x00,0x00}, /* : */
    {0x00,0x0C,0x0C,0x00,0x0C,0x0C,0x04,0x08,0x00}, /* ; */
    {0x02,0x04,0x08,0x10,0x08,0x04,0x02,0x00,0x00}, /* < */
    {0x00,0x00,0x1F,0x00,0x1F,0x00,0x00,0x00,0x00}, /* = */
    {0x08,0x04,0x02,0x01,0x02,0x04,0x08,0x00,0x00}, /* > */
    {0x0E,0x11,0x01,0x02,0x04,0x00,0x04,0x00,0x00}, /* ? */
    {0x0E,0x11,0x01,0x0D,0x15,0x15,0x0E,0x00,0x00}, /* @ */
    {0x0E,0x11,0x11,0x1F,0x11,0x11,0x11,0x00,0x00}, /* A */
    {0x1E,0x11,0x11,0x1E,0x11,0x11,0x1E,0x00,0x00}, /* B */
    {0x0E,0x11,0x10,0x10,0x10,0x11,0x0E,0x00,0x00}, /* C */
    {0x1C,0x12,0x11,0x11,0x11,0x12,0x1C,0x00,0x00}, /* D */
    {0x1F,0x10,0x10,0x1E,0x10,0x10,0x1F,0x00,0x00}, /* E */
    {0x1F,0x10,0x10,0x1E,0x10,0x10,0x10,0x00,0x00}, /* F */
    {0x0E,0x11,0x10,0x17,0x11,0x11,0x0F,0x00,0x00}, /* G */
    {0x11,0x11,0x11,0x1F,0x11,0x11,0x11,0x00,0x00}, /* H */
    {0x0E,0x04,0x04,0x04,0x04,0x04,0x0E,0x00,0x00}, /* I */
    {0x07,0x02,0x02,0x02,0x02,0x12,0x0C,0x00,0x00}, /* J */
    {0x11,0x12,0x14,0x18,0x14,0x12,0x11,0x00,0x00}, /* K */
    {0x10,0x10,0x10,0x10,0x10,0x10,0x1F,0x00,0x00}, /* L */
    {0x11,0x1B,0x15,0x15,0x11,0x11,0x11,0x00,0x00}, /* M */
    {0x11,0x11,0x19,0x15,0x13,0x11,0x11,0x00,0x00}, /* N */
    {0x0E,0x11,0x11,0x11,0x11,0x11,0x0E,0x00,0x00}, /* O */
    {0x1E,0x11,0x11,0x1E,0x10,0x10,0x10,0x00,0x00}, /* P */
    {0x0E,0x11,0x11,0x11,0x15,0x12,0x0D,0x00,0x00}, /* Q */
    {0x1E,0x11,0x11,0x1E,0x14,0x12,0x11,0x00,0x00}, /* R */
    {0x0F,0x10,0x10,0x0E,0x01,0x01,0x1E,0x00,0x00}, /* S */
    {0x1F,0x04,0x04,0x04,0x04,0x04,0x04,0x00,0x00}, /* T */
    {0x11,0x11,0x11,0x11,0x11,0x11,0x0E,0x00,0x00}, /* U */
    {0x11,0x11,0x11,0x11,0x11,0x0A,0x04,0x00,0x00}, /* V */
    {0x11,0x11,0x11,0x15,0x15,0x15,0x0A,0x00,0x00}, /* W */
    {0x11,0x11,0x0A,0x04,0x0A,0x11,0x11,0x00,0x00}, /* X */
    {0x11,0x11,0x0A,0x04,0x04,0x04,0x04,0x00,0x00}, /* Y */
    {0x1F,0x01,0x02,0x04,0x08,0x10,0x1F,0x00,0x00}, /* Z */
    {0x0E,0x08,0x08,0x08,0x08,0x08,0x0E,0x00,0x00}, /* [ */
    {0x10,0x10,0x08,0x04,0x02,0x01,0x01,0x00,0x00}, /* backslash */
    {0x0E,0x02,0x02,0x02,0x02,0x02,0x0E,0x00,0x00}, /* ] */
    {0x04,0x0A,0x11,0x00,0x00,0x00,0x00,0x00,0x00}, /* ^ */
    {0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x1F,0x00}, /* _ */
    {0x08,0x04,0x00,0x00,0x00,0x00,0x00,0x00,0x00}, /* ` */
    {0x00,0x00,0x0E,0x01,0x0F,0x11,0x0F,0x00,0x00}, /* a */
    {0x10,0x10,0x16,0x19,0x11,0x11,0x1E,0x00,0x00}, /* b */
    {0x00,0x00,0x0E,0x10,0x10,0x11,0x0E,0x00,0x00}, /* c */
    {0x01,0x01,0x0D,0x13,0x11,0x11,0x0F,0x00,0x00}, /* d */
    {0x00,0x00,0x0E,0x11,0x1F,0x10,0x0E,0x00,0x00}, /* e */
    {0x06,0x09,0x08,0x1C,0x08,0x08,0x08,0x00,0x00}, /* f */
    {0x00,0x00,0x0F,0x11,0x11,0x0F,0x01,0x01,0x0E}, /* g */
    {0x10,0x10,0x16,0x19,0x11,0x11,0x11,0x00,0x00}, /* h */
    {0x04,0x00,0x0C,0x04,0x04,0x04,0x0E,0x00,0x00}, /* i */
    {0x02,0x00,0x06,0x02,0x02,0x02,0x02,0x12,0x0C}, /* j */
    {0x10,0x10,0x12,0x14,0x18,0x14,0x12,0x00,0x00}, /* k */
    {0x0C,0x04,0x04,0x04,0x04,0x04,0x0E,0x00,0x00}, /* l */
    {0x00,0x00,0x1A,0x15,0x15,0x11,0x11,0x00,0x00}, /* m */
    {0x00,0x00,0x16,0x19,0x11,0x11,0x11,0x00,0x00}, /* n */
    {0x00,0x00,0x0E,0x11,0x11,0x11,0x0E,0x00,0x00}, /* o */
    {0x00,0x00,0x1E,0x11,0x11,0x1E,0x10,0x10,0x10}, /* p */
    {0x00,0x00,0x0F,0x11,0x11,0x0F,0x01,0x01,0x01}, /* q */
    {0x00,0x00,0x16,0x19,0x10,0x10,0x10,0x00,0x00}, /* r */
    {0x00,0x00,0x0F,0x10,0x0E,0x01,0x1E,0x00,0x00}, /* s */
    {0x08,0x08,0x1C,0x08,0x08,0x09,0x06,0x00,0x00}, /* t */
    {0x00,0x00,0x11,0x11,0x11,0x13,0x0D,0x00,0x00}, /* u */
    {0x00,0x00,0x11,0x11,0x11,0x0A,0x04,0x00,0x00}, /* v */
    {0x00,0x00,0x11,0x11,0x15,0x15,0x0A,0x00,0x00}, /* w */
    {0x00,0x00,0x11,0x0A,0x04,0x0A,0x11,0x00,0x00}, /* x */
    {0x00,0x00,0x11,0x11,0x11,0x0F,0x01,0x01,0x0E}, /* y */
    {0x00,0x00,0x1F,0x02,0x04,0x08,0x1F,0x00,0x00}, /* z */
    {0x02,0x04,0x04,0x08,0x04,0x04,0x02,0x00,0x00}, /* { */
    {0x04,0x04,0x04,0x04,0x04,0x04,0x04,0x04,0x00}, /* | */
    {0x08,0x04,0x04,0x02,0x04,0x04,0x08,0x00,0x00}, /* } */
    {0x00,0x00,0x08,0x15,0x02,0x00,0x00,0x00,0x00}, /* ~ */
};
static const uint8_t notdef[9] = { 0x1F, 0x11, 0x11, 0x11, 0x11, 0x11, 0x1F, 0x00, 0x00 };

/* Base letters of U+00C0-U+00FF and U+0100-U+017F (Latin-1 and Latin Extended-A, Turkish included). */
static const char latin1[] = "AAAAAAACEEEEIIIIDNOOOOOxOUUUUYPsaaaaaaaceeeeiiiidnooooo/ouuuuypy";
static const char latinA[] =
    "AaAaAaCcCcCcCcDdDdEeEeEeEeEeGgGgGgGgHhHhIiIiIiIiIiIiJjKkkLlLlLlL"
    "lLlNnNnNnnNnOoOoOoOoRrRrRrSsSsSsSsTtTtTtUuUuUuUuUuUuWwYyYZzZzZzs";
_Static_assert(sizeof latin1 == 65 && sizeof latinA == 129, "base letter tables");

/* The ASCII character a UTF-16 unit draws as: ' ' for blank, 0 for the missing-glyph box. */
static int baseChar(uint16_t ch) {
    if (ch >= 0x21 && ch <= 0x7E) return ch;
    if (ch == 0x20 || ch == 0xA0) return ' ';
    if (ch >= 0xC0 && ch <= 0xFF) return latin1[ch - 0xC0];
    if (ch >= 0x100 && ch <= 0x17F) return latinA[ch - 0x100];
    switch (ch) {
    case 0xAB: return '<';
    case 0xBB: return '>';
    case 0xB4: case 0x2018: case 0x2019: return '\'';
    case 0x201C: case 0x201D: case 0x201E: return '"';
    case 0x201A: return ',';
    case 0xB7: case 0x2026: return '.';
    case 0x2010: case 0x2011: case 0x2013: case 0x2014: case 0x2212: return '-';
    }
    return 0;
}

/* Scale of a font: pixels per font unit. The cell is 11 units high: 2 of internal leading, 7 above
 * the baseline and 2 below; the character height is the lower 9. */
typedef struct { double sx, sy; int bold, height, ascent; } Scale;

static void scaleOf(const Font *f, Scale *k) {
    k->sy = f->sy;
    k->sx = f->width > 0 ? f->width / 6.0 : f->sy; /* width = average advance, 6 units */
    k->bold = f->weight >= 600 ? rnd(k->sx * (f->weight - 400) / 600) : 0;
    if (f->weight >= 600 && k->bold < 1) k->bold = 1;
    k->height = rnd(11 * k->sy);
    k->ascent = rnd(9 * k->sy);
}

static void fill(Bitmap *b, int x0, int y0, int x1, int y1, uint32_t px) {
    if (x0 < 0) x0 = 0;
    if (y0 < 0) y0 = 0;
    if (x1 > b->w) x1 = b->w;
    if (y1 > b->h) y1 = b->h;
    for (int y = y0; y < y1; y++) {
        uint32_t *row = b->px + (size_t)(b->topDown ? y : b->h - 1 - y) * b->w;
        for (int x = x0; x < x1; x++) row[x] = px;
    }
}

/* COLORREF 0x00BBGGRR to a 32-bit DIB pixel (bytes B, G, R, 0). */
static uint32_t pixelOf(uint32_t c) { return (c & 0xFF) << 16 | (c & 0xFF00) | (c >> 16 & 0xFF); }

/* Lays the text out left to right from (x, y), the top left of the cell, and returns its advance
 * width in pixels; with a bitmap given, also draws each glyph into it. Each character advances by
 * its ink width plus one unit (a space by three units), plus the bold thickening. */
static int layout(const Scale *k, const uint16_t *s, int c, Bitmap *b, int x, int y, uint32_t px) {
    int units = 0, glyphs = 0;
    for (int i = 0; i < c; i++) {
        uint16_t ch = s[i];
        /* the second half of a surrogate pair belongs to the box drawn for the first */
        if (ch >= 0xDC00 && ch <= 0xDFFF && i > 0 && s[i - 1] >= 0xD800 && s[i - 1] <= 0xDBFF) continue;
        int a = baseChar(ch);
        int off = glyphs++ * k->bold;
        if (a == ' ') { units += 3; continue; }
        const uint8_t *rows = a ? font5x7[a - 0x21] : notdef;
        uint8_t all = 0;
        for (int r = 0; r < 9; r++) all |= rows[r];
        int lo = 0, hi = 4;
        while (!(all & 0x10 >> lo)) lo++;
        while (!(all & 0x10 >> hi)) hi--;
        if (b)
            for (int r = 0; r < 9; r++)
                for (int col = lo; col <= hi; col++)
                    if (rows[r] & 0x10 >> col) {
                        int u = units + col - lo;
                        fill(b, x + rnd(u * k->sx) + off, y + rnd((r + 2) * k->sy),
                             x + rnd((u + 1) * k->sx) + off + k->bold, y + rnd((r + 3) * k->sy), px);
                    }
        /* the dotted capital I (U+0130) gets its dot in the leading above the letter */
        if (b && ch == 0x130) {
            int u = units + (hi - lo) / 2;
            fill(b, x + rnd(u * k->sx) + off, y + rnd(0.5 * k->sy),
                 x + rnd((u + 1) * k->sx) + off + k->bold, y + rnd(1.5 * k->sy), px);
        }
        units += hi - lo + 2;
    }
    return rnd(units * k->sx) + glyphs * k->bold;
}

void *CreateCompatibleDC(void *hdc) {
    (void)hdc;
    Dc *dc = calloc(1, sizeof *dc);
    if (!dc) return NULL;
    *dc = (Dc){ TAG_DC, &stockFont, &stockBitmap, OPAQUE, 0x000000, 0xFFFFFF };
    return dc;
}

BOOL DeleteDC(void *hdc) {
    Dc *dc = dcOf(hdc);
    if (!dc) return 0;
    dc->font->selected--;
    dc->bmp->selected--;
    dc->tag = 0;
    free(dc);
    return 1;
}

/* Selects a font or bitmap into the DC and returns the one it replaces; a bitmap can be selected
 * into one DC at a time. */
void *SelectObject(void *hdc, void *h) {
    Dc *dc = dcOf(hdc);
    if (!dc) return NULL;
    void *old;
    switch (tagOf(h)) {
    case TAG_FONT:
        old = dc->font;
        dc->font->selected--;
        dc->font = h;
        dc->font->selected++;
        return old;
    case TAG_BITMAP:
        if (((Bitmap *)h)->selected > 0 && !((Bitmap *)h)->stock && dc->bmp != h) return NULL;
        old = dc->bmp;
        dc->bmp->selected--;
        dc->bmp = h;
        dc->bmp->selected++;
        return old;
    }
    return NULL;
}

/* Stock objects are never freed; an object still selected into a DC is not deleted. */
BOOL DeleteObject(void *h) {
    int tag = tagOf(h);
    if (tag != TAG_FONT && tag != TAG_BITMAP) return 0;
    if (tag == TAG_FONT) {
        Font *f = h;
        if (f->stock) return 1;
        if (f->selected > 0) return 0;
        f->tag = 0;
        free(f);
    } else {
        Bitmap *b = h;
        if (b->stock) return 1;
        if (b->selected > 0) return 0;
        b->tag = 0;
        free(b->px);
        free(b);
    }
    return 1;
}

/* h < 0 asks for a character height of -h pixels, h > 0 for a cell height of h, 0 for the stock
 * size. w is the average character width (0: in proportion). Escapement, orientation, italic,
 * underline, strike-out, charset, precision, quality, pitch and face are accepted and not used. */
void *CreateFontW(int32_t h, int32_t w, int32_t esc, int32_t orient, int32_t weight, uint32_t italic,
                  uint32_t underline, uint32_t strike, uint32_t charset, uint32_t outPrec, uint32_t clipPrec,
                  uint32_t quality, uint32_t pitch, const uint16_t *face) {
    (void)esc; (void)orient; (void)italic; (void)underline; (void)strike; (void)charset;
    (void)outPrec; (void)clipPrec; (void)quality; (void)pitch; (void)face;
    Font *f = calloc(1, sizeof *f);
    if (!f) return NULL;
    f->tag = TAG_FONT;
    f->sy = h < 0 ? -(double)h / 9 : h > 0 ? h / 11.0 : stockFont.sy;
    f->width = w < 0 ? -w : w;
    f->weight = weight > 0 ? weight : 400;
    return f;
}

BOOL GetTextExtentPoint32W(void *hdc, const uint16_t *s, int32_t c, SIZE *size) {
    Dc *dc = dcOf(hdc);
    if (!dc || c < 0 || (c > 0 && !s) || !size) return 0;
    Scale k;
    scaleOf(dc->font, &k);
    size->cx = layout(&k, s, c, NULL, 0, 0, 0);
    size->cy = k.height;
    return 1;
}

BOOL GetTextMetricsW(void *hdc, TEXTMETRICW *tm) {
    Dc *dc = dcOf(hdc);
    if (!dc || !tm) return 0;
    Scale k;
    scaleOf(dc->font, &k);
    memset(tm, 0, sizeof *tm);
    tm->tmHeight = k.height;
    tm->tmAscent = k.ascent;
    tm->tmDescent = k.height - k.ascent;
    tm->tmInternalLeading = k.height - rnd(9 * k.sy);
    tm->tmAveCharWidth = rnd(6 * k.sx) + k.bold;
    tm->tmMaxCharWidth = rnd(6 * k.sx) + k.bold;
    tm->tmWeight = dc->font->weight;
    tm->tmDigitizedAspectX = tm->tmDigitizedAspectY = 96;
    tm->tmFirstChar = 0x20;
    tm->tmLastChar = 0x2212;
    tm->tmDefaultChar = 0x1F;
    tm->tmBreakChar = 0x20;
    tm->tmPitchAndFamily = 0x01; /* TMPF_FIXED_PITCH: set means variable pitch */
    return 1;
}

/* Draws the text with (x, y) as the top left of its cell, in the text colour; an opaque background
 * mode first fills the cell box with the background colour (white). */
BOOL TextOutW(void *hdc, int32_t x, int32_t y, const uint16_t *s, int32_t c) {
    Dc *dc = dcOf(hdc);
    if (!dc || c < 0 || (c > 0 && !s)) return 0;
    Scale k;
    scaleOf(dc->font, &k);
    if (dc->bkMode == OPAQUE)
        fill(dc->bmp, x, y, x + layout(&k, s, c, NULL, 0, 0, 0), y + k.height, pixelOf(dc->bkColor));
    layout(&k, s, c, dc->bmp, x, y, pixelOf(dc->textColor));
    return 1;
}

int32_t SetBkMode(void *hdc, int32_t mode) {
    Dc *dc = dcOf(hdc);
    if (!dc || (mode != TRANSPARENT && mode != OPAQUE)) return 0;
    int old = dc->bkMode;
    dc->bkMode = mode;
    return old;
}

uint32_t SetTextColor(void *hdc, uint32_t color) {
    Dc *dc = dcOf(hdc);
    if (!dc) return CLR_INVALID;
    uint32_t old = dc->textColor;
    dc->textColor = color & 0x00FFFFFF;
    return old;
}

/* Drawing here is never batched, so there is nothing to flush. */
BOOL GdiFlush(void) { return 1; }

/* A 32-bit uncompressed DIB in process memory, zero-filled: top-down when biHeight is negative.
 * Other bit depths, compressions and file-mapping sections are refused. */
void *CreateDIBSection(void *hdc, const BITMAPINFO *bmi, uint32_t usage, void **bits, void *section,
                       uint32_t offset) {
    (void)hdc; (void)usage; (void)offset;
    if (bits) *bits = NULL;
    if (!bmi || bmi->biSize < 40 || bmi->biWidth <= 0 || bmi->biHeight == 0 || bmi->biPlanes != 1
        || bmi->biBitCount != 32 || bmi->biCompression != 0 || section) return NULL;
    Bitmap *b = calloc(1, sizeof *b);
    if (!b) return NULL;
    b->tag = TAG_BITMAP;
    b->w = bmi->biWidth;
    b->h = bmi->biHeight < 0 ? -bmi->biHeight : bmi->biHeight;
    b->topDown = bmi->biHeight < 0;
    b->px = calloc((size_t)b->w * b->h, 4);
    if (!b->px) { free(b); return NULL; }
    if (bits) *bits = b->px;
    return b;
}
