/*
 * Builds the stadium window's layout pieces: it picks a panel size from the root view or the
 * screen, builds the floating glass side columns, and fills the right column's tab bar with
 * grouped category tabs. Column stores each new tab bar in _leftBar or _rightBar. FinishTabs later
 * clears and refills _rightBar from _cards, so the right Column must be built first. Tab clicks
 * record _rightTab, which a later FinishTabs reuses to keep the same category open.
 * ApplyTeamColours copies a registry record's home colours into a config's stand and dugout seats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FM27StadiumMod;

internal static partial class StadiumWindow
{
    private static (int w, int h) ViewSize()
    {
        float vw = 0f, vh = 0f;
        // Any exception while reading the layout leaves both values at zero, which the check below
        // treats as unusable.
        try { vw = _view!.layout.width; vh = _view!.layout.height; } catch { }
        // A NaN or tiny layout means the view has no usable size yet, so the screen size less
        // fixed margins is used instead.
        if (float.IsNaN(vw) || float.IsNaN(vh) || vw < 200f || vh < 200f)
        {
            vw = UnityEngine.Screen.width - 572;
            vh = UnityEngine.Screen.height - 32;
        }
        // One factor scales both sides so the width never exceeds 1600: a 2000x1200 view gives s =
        // 0.8 and (1600, 960), while views up to 1600 wide keep s = 1; the 320x240 floor applies
        // after scaling.
        float s = Math.Min(1f, 1600f / Math.Max(1f, vw));
        int w = Math.Max(320, (int)(vw * s));
        int h = Math.Max(240, (int)(vh * s));
        return (w, h);
    }

    // Hover text goes to the status line, never inside controls.
    private static void Purpose(VisualElement el, string text)
    {
        el.RegisterCallback<PointerEnterEvent>(new Action<PointerEnterEvent>(_ => Status(text)), TrickleDown.NoTrickleDown);
        // Leaving clears the status line so a hint does not outlast the hover.
        el.RegisterCallback<PointerLeaveEvent>(new Action<PointerLeaveEvent>(_ => Status("")), TrickleDown.NoTrickleDown);
    }

    // Column glass card with its tab bar; returns the inner container that receives content.
    private static VisualElement Column(bool left, out VisualElement wrap)
    {
        wrap = new VisualElement();
        Abs(wrap);
        if (left) wrap.style.left = Px(16f); else wrap.style.right = Px(16f);
        wrap.style.top = Px(86f); wrap.style.bottom = Px(110f); wrap.style.width = Px(380f);
        GlassBox(wrap, 1.0f);
        Radius(wrap, 20f);
        Pad(wrap, RCard, RCard);
        var bar = Row();
        bar.style.marginBottom = Px(10f);
        wrap.Add(bar);
        if (left) _leftBar = bar; else _rightBar = bar;
        var inner = new VisualElement { style = { flexGrow = new StyleFloat(1f),
            overflow = new StyleEnum<Overflow>(Overflow.Hidden) } };
        wrap.Add(inner);
        return inner;
    }

    private static void FinishTabs()
    {
        // Category tabs navigate the right column.
        var bar = _rightBar!;
        bar.Clear();
        var cards = _cards.ToList();
        if (cards.Count == 0) return;
        string? sel = _rightTab;
        // A remembered tab whose card no longer exists falls back to the first card's key.
        if (sel == null || !cards.Any(c => c.page == sel)) sel = cards[0].page;
        var buttons = new List<(Button b, VisualElement strip, string key)>();
        // The strip shows one card's page and marks its button (TabStrip.Show).
        var tabs = new TabStrip { cards = _cards, buttons = buttons };
        var groups = NavGroups.ToList();
        // Any category not assigned to a group still gets a tab (under DİĞER).
        var grouped = new HashSet<string>(NavGroups.SelectMany(x => x.pages));
        // Keys are taken in _cards order, so leftover tabs follow card order.
        var leftover = cards.Select(c => c.page).Where(k => !grouped.Contains(k)).ToArray();
        if (leftover.Length > 0) groups.Add(("DİĞER", leftover));
        foreach (var (gname, names) in groups)
        {
            var hdr = Lbl(gname, 9f, new Color(Muted.r, Muted.g, Muted.b, 0.7f), true);
            hdr.style.letterSpacing = Px(2f);
            // The small top margin goes to every header printed before any tab exists, normally
            // only the first; later groups get 16 of spacing.
            hdr.style.marginTop = Px(buttons.Count == 0 ? 2 : 16);
            hdr.style.marginBottom = Px(6f);
            // The accent bar sits at left 0..3; push the label clear of it.
            hdr.style.marginLeft = Px(8f);
            bar.Add(hdr);
            foreach (var t in names)
            {
                // Group entries without a matching card are skipped, so a group with no cards
                // shows only its header.
                if (!cards.Any(c => c.page == t)) continue;
                // Each click handler captures its own copy of the key.
                var tab = t;
                var b = new Button();
                b.text = Loc.T(NavName.TryGetValue(t, out var nn) ? nn : t);
                b.style.height = Px(30f);
                Radius(b, 8f);
                Pad(b, 0f, RCard);
                b.style.marginLeft = Px(0f); b.style.marginRight = Px(0f);
                b.style.marginTop = Px(0f); b.style.marginBottom = Px(2f);
                // Left-anchored label, not a centred button.
                b.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleLeft);
                b.style.fontSize = Px(RCard);
                Border(b, new Color(0, 0, 0, 0), 0f);
                var strip = new VisualElement { pickingMode = PickingMode.Ignore };
                Abs(strip);
                strip.style.left = Px(0f); strip.style.top = Px(8f);
                Size(strip, 3f, 14f); Radius(strip, 2f); Bg(strip, Accent);
                b.Add(strip);
                // Storing _rightTab lets a later FinishTabs reopen the same category.
                b.clicked += new Action(() => { _rightTab = tab; tabs.Show(tab); });
                buttons.Add((b, strip, t));
                bar.Add(b);
            }
        }
        // The chosen tab is shown once every button exists.
        tabs.Show(sel);
    }

    private static bool ApplyTeamColours(StadiumConfig c, StadiumRegistry.Rec rec)
    {
        // Without a home background colour the config is left unchanged and false is returned; a
        // missing foreground becomes white below.
        if (rec == null || string.IsNullOrEmpty(rec.HomeBg)) return false;
        c.Stands ??= new(); c.Dugouts ??= new();
        c.Stands.SeatColor = rec.HomeBg;
        c.Stands.Color = rec.HomeFg ?? "#FFFFFF";
        // Dugout seats follow the pattern background, foreground, background.
        c.Dugouts.SeatColors = new[] { rec.HomeBg, rec.HomeFg ?? "#FFFFFF", rec.HomeBg };
        return true;
    }

    // No selected profile = wildcard.
    private static string Key => string.IsNullOrEmpty(_selKey) ? "*" : _selKey;
    private static void Rebuild() => Rebuild(null);
}
