/*
 * Supplies the shared look and widget builders for the stadium editor window: theme colours,
 * navigation and tooltip tables, styled sliders and buttons, read-only text boxes, two generated
 * textures and small inline-style helpers. Every builder passes its label through Loc.T before
 * creating the element, then styles it with the same Px, Bg, Border, Radius and Pad helpers, so
 * all controls share one palette. Text boxes made by Input are recorded in _fields, and
 * TickFieldFocus checks them on each call: a fresh left click is mapped from screen to panel
 * space, and the field under it goes to TextEntry.Begin, while a click anywhere else calls
 * TextEntry.End. When _relang is set, TickFieldFocus calls RebuildHost instead, which swaps the
 * host element in place and restores the open or closed view.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using FM.GamePlugin;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using Screen = UnityEngine.Screen;

namespace FM27StadiumMod
{
    internal static partial class StadiumWindow
    {
        // ---- theme: pink + purple ----
        static readonly Color Pink = new Color(0.90f, 0.00f, 0.49f);
        static readonly Color Purple = new Color(0.48f, 0.18f, 0.97f);
        static readonly Color Accent = new Color(0.91f, 0.16f, 0.52f);   // active tab = pink
        /// <summary>
        /// The white tints have low alpha, so they lighten whatever lies behind them rather than
        /// hiding it.
        /// </summary>
        static readonly Color Surface = new Color(1f, 1f, 1f, 0.045f);
        static readonly Color SurfaceHi = new Color(1f, 1f, 1f, 0.08f);
        static readonly Color Line = new Color(1f, 1f, 1f, 0.09f);
        // glassmorphism: translucent slabs
        static readonly Color Glass = new Color(0.05f, 0.06f, 0.11f, 0.62f);
        /// <summary>
        /// GlassHi and Edge are white at low alpha as well; Edge is the one-pixel outline that
        /// GlassBox puts on every glass slab.
        /// </summary>
        static readonly Color GlassHi = new Color(1f, 1f, 1f, 0.06f);
        static readonly Color Edge = new Color(1f, 1f, 1f, 0.14f);
        static readonly Color Text = new Color(0.94f, 0.95f, 1f);
        static readonly Color Muted = new Color(0.68f, 0.70f, 0.80f);
        static int _defaultedFor = -1;                                   // stadium already defaulted from category
        /// <summary>
        /// A ConcurrentQueue lets actions be added from any thread without a lock.
        /// </summary>
        static readonly ConcurrentQueue<Action> _main = new ConcurrentQueue<Action>();
        static readonly List<Action> _readers = new List<Action>();
        static readonly List<(VisualElement col, string page, VisualElement card)> _cards = new List<(VisualElement, string, VisualElement)>();

        /// <summary>
        /// Each hub key owns an ordered list of page keys, and every page key is also a key in
        /// NavName; "STADYUM" is both a hub and a page of that hub.
        /// </summary>
        static readonly (string hub, string[] pages)[] NavGroups = new[]
        {
            ("STADYUM", new[] { "STADYUM", "TRİBÜN", "ÇATI & IŞIK", "SAHA", "ZEMİN", "KULÜBE" }),
            ("PANOLAR", new[] { "LED", "LOGOLAR", "YAZILAR", "GOL" }),
        };
        // user-facing names for the nav keys
        static readonly Dictionary<string, string> NavName = new Dictionary<string, string>
        {
            ["STADYUM"]     = "Stadyum",
            ["TRİBÜN"]      = "Tribünler",
            ["ÇATI & IŞIK"] = "Çatı & Işık",
            ["SAHA"]        = "Saha deseni",
            ["ZEMİN"]       = "Zemin",
            ["KULÜBE"]      = "Yedek kulübesi",
            ["LED"]         = "LED panolar",
            ["LOGOLAR"]     = "Logolar",
            ["YAZILAR"]     = "Yazılar",
            ["GOL"]         = "Gol anı",
        };

        static readonly Dictionary<string, Texture2D> _thumbs = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Both caches are keyed by string, so each entry is built once and reused.
        /// </summary>
        static readonly Dictionary<string, RenderTexture> _thumbRT = new Dictionary<string, RenderTexture>();  // per-tile render textures, cached

        // ----- browser state -----
        static float _browserAt = -1f;
        static string _searchText = "";
        static List<string> _flagList = new List<string>();
        static int _flagGridVersion = -1;
        /// <summary>
        /// Keyed by the Texture object itself, so each flag texture maps to at most one render
        /// texture.
        /// </summary>
        static readonly Dictionary<Texture, RenderTexture> _flagRT = new Dictionary<Texture, RenderTexture>();  // cached per flag texture
        static long _ledPreviewTeam = -1;
        static readonly Dictionary<string, int> _zoomSeen = new Dictionary<string, int>();

        // tooltip text per card
        static readonly Dictionary<string, string> CardInfo = new Dictionary<string, string>
        {
            ["STADYUM"]       = "Düzenlediğin stadı seç. Tüm ayarlar seçili stada kaydedilir.",
            ["SAHA"]          = "Çim biçme deseni ve yönü. Maçta canlı değişir.",
            ["TRİBÜN"]        = "Tribün düzeni, dönemi, kapasite ve koltuk renkleri. Düzen bir sonraki maçta kurulur.",
            ["ZEMİN"]         = "Zemin tipi, aşınma, çim tonu ve saha çizgileri.",
            ["ÇATI & IŞIK"]   = "Çatı rengi, çatı yazısı, projektör tonu ve parlaklığı.",
            ["LED PANOLAR"]   = "Saha kenarı ve tribün panolarının nasıl döneceği.",
            ["YAZILAR"]       = "Panolarda dönecek yazılar. Her satır bir yazı.",
            ["LOGOLAR"]       = "Panolarda dönecek logolar. Bir logoyu seçince büyük önizlemede düzenlersin.",
            ["GOL ANI"]       = "Ev sahibi gol attığında panolarda oynayan animasyon.",
            ["YEDEK KULÜBESİ"] = "Kulübe koltukları, gövde rengi ve arka duvar logosu.",
        };

        // ---------- field builders ----------
        static readonly string[] Swatches = new[]
        {
            "#FFFFFF", "#111111", "#C8102E", "#E30613", "#7B1F2B", "#0050C8",
            "#002B7F", "#87CEEB", "#FFD000", "#F28C00", "#009A44", "#6A1B9A"
        };

        /// <summary>
        /// Filled only by Input; TickFieldFocus removes entries whose element is null or no longer
        /// attached to a panel.
        /// </summary>
        static readonly List<TextField> _fields = new List<TextField>();          // friendly in-game text boxes

        /// <summary>
        /// A reference type holding a single bool, so closures that capture the same instance read
        /// and write one shared value.
        /// </summary>
        sealed class Sw
        {
            public bool value;
        }

        /// <summary>
        /// "none" and "auto" become fixed near-black colours so they still show a visible swatch;
        /// any other string goes to ConfigStore.TryColor, and null is returned when that fails.
        /// </summary>
        internal static Color? LogoBackgroundColour(string mode)
        {
            // hex stored directly, or none/auto markers; null = unset
            if (mode == "none") return new Color(0.12f, 0.12f, 0.15f);
            if (mode == "auto") return new Color(0.06f, 0.06f, 0.08f);
            return ConfigStore.TryColor(mode, out Color c) ? c : (Color?)null;
        }

        static SliderInt IntSlider(string label, int lo, int hi, int value)
        {
            label = Loc.T(label);
            // The start value is clamped into range, so a stored 15 on a 0–10 slider opens at 10;
            // showInputField adds the numeric box beside the track.
            var s = new SliderInt { label = label, lowValue = lo, highValue = hi, value = Math.Clamp(value, lo, hi), showInputField = true };
            StyleField(s);
            return s;
        }

        static Slider FloatSlider(string label, float lo, float hi, float value)
        {
            label = Loc.T(label);
            // Same clamping as IntSlider, using Mathf.Clamp for floats.
            var s = new Slider { label = label, lowValue = lo, highValue = hi, value = Mathf.Clamp(value, lo, hi), showInputField = true };
            StyleField(s);
            return s;
        }

        // themed to match the app: dark outlined input, white ink on the typed value
        static void StyleField<T>(BaseField<T> f)
        {
            f.style.marginTop = Px(8);
            f.style.color = new StyleColor(Text);
            if (f.labelElement != null)
            {
                f.labelElement.style.color = new StyleColor(Text);
                f.labelElement.style.fontSize = Px(12);
                f.labelElement.style.minWidth = Px(120);
            }
            // The two USS class names are tried in turn; if neither is found, only the label and
            // margin get styled.
            var input = FindByClass(f, "unity-base-text-field__input") ?? FindByClass(f, "unity-text-field__input");
            if (input != null)
            {
                Bg(input, new Color(0.09f, 0.10f, 0.15f));       // DARKER than the dark box: the glyphs read white
                Border(input, new Color(1, 1, 1, 0.14f));
                input.style.color = new StyleColor(Text);        // typed value — always white ink
                Radius(input, 6);
            }
        }

        // Text boxes are read-only and not focusable: typing goes through
        // TextEntry, which TickFieldFocus starts when a click lands on one.
        static void Input(TextField t)
        {
            t.style.color = new StyleColor(Text);
            t.style.fontSize = Px(12);
            t.style.minHeight = Px(30);
            // placing the caret must not select the whole value
            try { t.textSelection.selectAllOnFocus = false; t.textSelection.selectAllOnMouseUp = false; }
            catch { /* the flag not present in this engine version */ }
            // Being read-only and non-focusable stops the engine from starting its own focus or
            // typing, so TickFieldFocus and TextEntry stay the only way into the box.
            t.isReadOnly = true;
            t.focusable = false;
            VisualElement inner = FindByClass(t, "unity-text-field__input") ?? FindByClass(t, "unity-base-text-field__input");
            // The inner input element is made non-focusable as well; otherwise a click could still
            // give it keyboard focus directly.
            if (inner != null) { inner.style.minHeight = Px(28); inner.style.flexGrow = new StyleFloat(1); Bg(inner, new Color(0.09f, 0.10f, 0.15f)); Border(inner, new Color(1, 1, 1, 0.14f)); inner.style.color = new StyleColor(Text); Radius(inner, 8); Pad(inner, 4, 10); inner.focusable = false; }
            // Registering here is what makes the box clickable, because TickFieldFocus hit-tests
            // only the fields in _fields.
            _fields.Add(t);
        }

        // depth-first search for the first element carrying a USS class
        static VisualElement FindByClass(VisualElement e, string cls)
        {
            if (e == null) return null;
            // The element itself is tested before its children, so a match on the starting element
            // returns at once.
            if (e.ClassListContains(cls)) return e;
            // It walks hierarchy rather than the content container, which reaches the internal
            // children of composite controls such as TextField.
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var hit = FindByClass(e.hierarchy.ElementAt(i), cls);
                if (hit != null) return hit;
            }
            return null;
        }

        // language changed: rebuild the host so every string is captured
        // again in the new language
        static void RebuildHost()
        {
            try
            {
                // Entry is ended first, so it is never left bound to a text box inside the host
                // that is about to be removed.
                TextEntry.End();
                // The parent is read before removal, because once detached the old host no longer
                // reports it.
                var parent = _host?.hierarchy.parent; _host?.RemoveFromHierarchy();
                _host = BuildHost();
                // With no parent, the new host is built but not attached, and the view state is
                // left untouched.
                if (parent == null) return;
                parent.Add(_host); _host.BringToFront();
                // The studio's visibility follows _open, and the tab is hidden in either case.
                _studio.style.display = Display(_open); _tab.style.display = Display(false);
                if (_open) { Rebuild(); UpdateView(); }
            }
            catch (Exception e) { Plugin.Logger.LogError($"Language switch: {e}"); }
        }

        static void TickFieldFocus()
        {
            try
            {
                // Runs before any early return, so text entry keeps advancing on frames with no
                // click.
                TextEntry.Tick();
                // A language switch uses up the whole call; click handling resumes on the next
                // one.
                if (_relang) { _relang = false; RebuildHost(); return; }
                if (_host?.panel == null) return;

                var mouse = Mouse.current;
                if (mouse == null || !mouse.leftButton.wasPressedThisFrame) return;
                var root = _host.worldBound;
                // Zero width means layout has not run yet, and the scaling below would then map
                // every click to zero.
                if (root.width <= 0f) return;
                // Screen space (bottom-left origin) -> panel space, scaled by
                // the host's world bounds.
                var msp = mouse.position.ReadValue();
                // Y is flipped and both axes are scaled: with a 1920×1080 screen, a 1600×900 host
                // and the mouse at (960, 270), this gives (800, 675).
                var ms = new Vector2(msp.x * root.width / Screen.width, (Screen.height - msp.y) * root.height / Screen.height);
                _fields.RemoveAll(f => f == null || f.panel == null);
                foreach (var f in _fields)
                {
                    // Only the field's own display value is tested, and the first visible field
                    // containing the point wins.
                    bool visible = f.resolvedStyle.display != DisplayStyle.None;
                    if (visible && f.worldBound.Contains(ms))
                    {
                        TextEntry.Begin(f);
                        return;
                    }
                }
                // A click that hits no text box ends any entry in progress.
                TextEntry.End();
            }
            catch { }
        }

        static VisualElement Inner(TextField f) => FindByClass(f, "unity-text-field__input") ?? FindByClass(f, "unity-base-text-field__input");
        static bool IsInside(VisualElement e, VisualElement root)
        {
            // Checks e itself and then up to seven ancestors, so deeper nesting returns false;
            // root must be non-null because its Pointer is read.
            for (int i = 0; e != null && i < 8; i++, e = e.hierarchy.parent)
                if (e.Pointer == root.Pointer) return true;      // compare native pointers, not wrappers
            return false;
        }

        // move keyboard focus without an in-game pointer click
        static void FocusField(TextField f, bool toEnd)
        {
            (Inner(f) ?? f).Focus();
            // The inner input is focused first, then the field itself.
            f.Focus();
            if (toEnd)
            {
                // A zero-length selection at the value's length puts the caret at the end, so
                // "abc" gives SelectRange(3, 3); a null value gives 0.
                int n = f.value?.Length ?? 0;
                try { f.SelectRange(n, n); } catch { }
            }
        }

        static void ButtonBase(Button b)
        {
            b.style.height = Px(30);
            Radius(b, 8);
            Pad(b, 0, 14);
            b.style.fontSize = Px(12);
            b.style.marginLeft = Px(0); b.style.marginRight = Px(6);
            b.style.marginTop = Px(6);   b.style.marginBottom = Px(0);
            b.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
            // A flex-shrink of 0 keeps a button at its full width when a row is crowded.
            b.style.flexShrink = new StyleFloat(0);
        }

        static Button Primary(string text, Action a)
        {
            var b = new Button { text = Loc.T(text) }; ButtonBase(b);
            // The filled accent background with white bold text marks the main action.
            Bg(b, Accent); Border(b, new Color(1, 1, 1, 0.18f)); b.style.color = new StyleColor(Color.white);
            b.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
            b.clicked += a; return b;
        }

        static Button Danger(string text, Action a)
        {
            string label = Loc.T(text);
            const string WarnQuestion = "Emin misin? Tekrar tıkla";
            var b = new Button { text = label }; ButtonBase(b);
            Color red = new Color(0.86f, 0.16f, 0.24f);
            Bg(b, new Color(red.r, red.g, red.b, 0.10f)); Border(b, new Color(red.r, red.g, red.b, 0.45f));
            b.style.color = new StyleColor(new Color(1f, 0.62f, 0.66f));
            // Each button captures its own armed time; -10 makes the very first click always count
            // as unarmed.
            float armed = -10f;                                          // two-tap guard for destructive acts
            b.clicked += new Action(() =>
            {
                // If more than 4 seconds have passed since arming, this click only arms the
                // button, showing the warning and a solid red fill, and the action does not run.
                if (Time.unscaledTime - armed > 4f)
                {
                    armed = Time.unscaledTime;
                    b.text = Loc.T(WarnQuestion);
                    Bg(b, new Color(red.r, red.g, red.b, 0.85f));
                    b.style.color = new StyleColor(Color.white);
                    return;
                }
                // A second click within 4 seconds disarms the button, restores its label and
                // colours, and then runs the action; for example, arming at t=100 and clicking at
                // t=103 runs it. The armed look stays until the next click, and after 4 seconds
                // that click arms again.
                armed = -10f; b.text = label;
                Bg(b, new Color(red.r, red.g, red.b, 0.10f));
                b.style.color = new StyleColor(new Color(1f, 0.62f, 0.66f));
                a();
            });
            return b;
        }

        static Button Ghost(string text, Action a)
        {
            var b = new Button { text = Loc.T(text) }; ButtonBase(b);
            // A faint fill and outline give a low-emphasis button.
            Bg(b, SurfaceHi); Border(b, new Color(1, 1, 1, 0.12f));
            b.style.color = new StyleColor(Text);
            b.clicked += a; return b;
        }

        // a horizontal gradient image
        static Texture2D Gradient(Color a, Color b)
        {
            const int W = 64;
            var t = new Texture2D(W, 1, TextureFormat.RGBA32, false);
            // Clamp wrapping stops the two end colours from bleeding into each other when the
            // strip is stretched.
            t.wrapMode = TextureWrapMode.Clamp;
            // DontUnloadUnusedAsset keeps an unused-asset sweep from freeing a texture that is
            // held only by script.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var px = new Color32[W];
            for (int x = 0; x < W; x++)
                px[x] = Color.Lerp(a, b, x / (float)(W - 1));
            t.SetPixels32(px);
            t.Apply(false, false);
            return t;
        }

        // the tab icon: an oval stadium bowl around a marked pitch
        static Texture2D StadiumIcon()
        {
            const int N = 64;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            t.filterMode = FilterMode.Bilinear;
            var px = new Color32[N * N];
            var rim = new Color32(232, 234, 242, 255);
            var ring = new Color32(150, 120, 230, 255);
            var grass = new Color32(46, 170, 80, 255);
            var chalk = new Color32(255, 255, 255, 255);
            var clear = new Color32(0, 0, 0, 0);
            // A centre of 31.5 puts the axes between pixels 31 and 32, so the 64-pixel grid is
            // drawn symmetrically.
            const float cx = 31.5f, cy = 31.5f;
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float dx = x - cx, dy = y - cy;
                    // The distances are scaled by the bowl's half-axes, 30 and 24, so r is 1 on
                    // the ellipse edge.
                    float ex = dx / 30f, ey = dy / 24f;
                    float r = Mathf.Sqrt(ex * ex + ey * ey);
                    Color32 c = clear;
                    // r in (0.86, 1] is rim and r in (0.78, 0.86] is ring, with everything else
                    // clear; pixel (61, 31) gives r ≈ 0.98, which is rim.
                    if (r <= 1f) c = r > 0.86f ? rim : r > 0.78f ? ring : clear;
                    float ax = Mathf.Abs(dx), ay = Mathf.Abs(dy);
                    // The pitch rectangle, 35×23 pixels around the centre, overwrites whatever the
                    // bowl pass chose.
                    if (ax <= 17f && ay <= 11f)
                    {
                        c = grass;
                        if (ax < 0.8f) c = chalk;                                             // halfway line
                        // Pixels within 0.7 of radius 4.5 form the centre circle.
                        if (Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - 4.5f) < 0.7f) c = chalk; // centre circle
                        // A band about 0.8 pixels wide inside the rectangle's edge draws the
                        // touchlines and goal lines.
                        if (ax > 16.2f || ay > 10.2f) c = chalk;                              // outer lines
                    }
                    px[y * N + x] = c;
                }
            }
            t.SetPixels32(px);
            t.Apply(false, false);
            return t;
        }

        // ---------- layout helpers: no flex-grow gaps, explicit pixel sizes ----------
        static StyleLength Px(float v) => new StyleLength(new Length(v, LengthUnit.Pixel));
        static StyleEnum<DisplayStyle> Display(bool on) => new StyleEnum<DisplayStyle>(on ? DisplayStyle.Flex : DisplayStyle.None);

        static void Bg(VisualElement e, Color c) => e.style.backgroundColor = new StyleColor(c);
        static void Abs(VisualElement e) => e.style.position = new StyleEnum<Position>(Position.Absolute);
        static void Fill(VisualElement e)
        {
            Abs(e);
            e.style.left = Px(0); e.style.top = Px(0); e.style.right = Px(0); e.style.bottom = Px(0);
        }
        static void Size(VisualElement e, float w, float h) { e.style.width = Px(w); e.style.height = Px(h); }
        /// <summary>
        /// Picking is ignored, so clicks pass through the spacer to whatever lies beneath it.
        /// </summary>
        static VisualElement Gap(float w) => new VisualElement { pickingMode = PickingMode.Ignore, style = { width = Px(w) } };

        /// <summary>
        /// The row lays out its children horizontally and centres them vertically.
        /// </summary>
        static VisualElement Row() =>
            new VisualElement { style = { flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row), alignItems = new StyleEnum<Align>(Align.Center) } };

        static Label Lbl(string t, float size, Color c, bool bold = false, bool uppercase = false)
        {
            var l = new Label(uppercase ? Loc.T(t)?.ToUpper(System.Globalization.CultureInfo.GetCultureInfo(Loc.En ? "en-US" : "tr-TR")) : Loc.T(t));
            l.style.fontSize = Px(size);
            l.style.color = new StyleColor(c);
            if (bold) l.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
            return l;
        }

        static void GlassBox(VisualElement e, float alpha)
        {
            // The alpha blends between the glass alpha and 0.30: 1 gives 0.62, 0 gives 0.30, and
            // 0.5 gives 0.31 + 0.15 = 0.46.
            Bg(e, new Color(Glass.r, Glass.g, Glass.b, Glass.a * alpha + (1f - alpha) * 0.30f));
            Border(e, Edge, 1f);
        }

        static void Border(VisualElement e, Color c, float w = 1f)
        {
            var col = new StyleColor(c);
            // One colour and one width are set on all four sides at once.
            e.style.borderTopColor = e.style.borderBottomColor = e.style.borderLeftColor = e.style.borderRightColor = col;
            var wid = new StyleFloat(w);
            e.style.borderTopWidth = e.style.borderBottomWidth = e.style.borderLeftWidth = e.style.borderRightWidth = wid;
        }

        static void Pad(VisualElement e, float v, float h)
        {
            // v sets top and bottom padding, and h sets left and right.
            e.style.paddingTop = e.style.paddingBottom = Px(v);
            e.style.paddingLeft = e.style.paddingRight = Px(h);
        }

        static void Radius(VisualElement e, float r)
        {
            var l = Px(r);
            // All four corners get the same pixel radius.
            e.style.borderTopLeftRadius = l; e.style.borderTopRightRadius = l;
            e.style.borderBottomLeftRadius = l; e.style.borderBottomRightRadius = l;
        }
    }
}
