/*
 * Holds the small handler objects behind the stadium editor panel, and the form state that turns
 * control values into the pitch, stands, roof, lighting and advert settings. Chip groups,
 * switches, colour pickers and tab strips keep their own buttons and repaint them whenever a value
 * changes. DesignForm collects every choice: its Set methods only store a picked chip value, and
 * its Apply and Read methods copy the stored values and the live control values into the config
 * objects p, s, li and a. In those methods a default choice becomes null, so only settings that
 * differ from the default are written. Several handlers also read or write shared fields such as
 * _work, _lastJson, _rightTab, _standSel, _flagList and _roofAllTouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FM27StadiumMod;

internal static partial class StadiumWindow
{
    private sealed partial class StaticHandlers
    {
        /// <summary>
        /// Matches only .png and .jpg endings, ignoring case, so "LOGO.PNG" passes and ".jpeg" does
        /// not.
        /// </summary>
        internal bool IsImageFile(string f)
        {
            return f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase);
        }

        internal string Same(string x) => x;

        internal string FileStem((string, string) b) => System.IO.Path.GetFileNameWithoutExtension(b.Item1);

        internal void TestFireworks()
        {
            StadiumController.TestFireworks();
            Status("Havai fişek: maç ekranındaysan statın üstünde.");
        }

        internal string TrimText(string x) => x.Trim();

        internal bool IsNotEmpty(string x) => x.Length > 0;

        /// <summary>
        /// These one-line members serve as delegates for LINQ filters and projections elsewhere, so
        /// each takes a tuple or a key/value pair as it is stored.
        /// </summary>
        internal bool IsLibraryOn((string, Sw) c) => c.Item2.value;

        internal string LibraryName((string, Sw) c) => c.Item1;

        internal string KeyOf(KeyValuePair<string, string> x) => x.Key;

        internal string ValueOf(KeyValuePair<string, string> x) => x.Value;

        /// <summary>
        /// A value of 100 counts as unscaled, so only sliders moved away from 100 pass this filter.
        /// </summary>
        internal bool IsScaled(KeyValuePair<string, SliderInt> x) => x.Value.value != 100;

        internal string ScaleKey(KeyValuePair<string, SliderInt> x) => x.Key;

        internal int ScaleValue(KeyValuePair<string, SliderInt> x) => x.Value.value;

        internal bool IsPinOn((string, Sw) c) => c.Item2.value;

        internal string PinName((string, Sw) c) => c.Item1;
    }

    /// <summary>
    /// Paints one set of mutually exclusive buttons; each button is paired with the string value it
    /// stands for, and the selected one gets a tinted accent fill, an accent border and bold white
    /// text.
    /// </summary>
    private sealed class ChipGroup
    {
        public List<(Button, string)> list;
        public Action<string> onPick;

        internal void Select(string sel)
        {
            foreach (var (b, value) in list)
            {
                // Comparison is plain string equality, so a selection that matches no value leaves
                // every button unhighlighted.
                bool on = value == sel;
                Bg(b, on ? new Color(Accent.r, Accent.g, Accent.b, 0.2f) : Surface);
                Border(b, on ? new Color(Accent.r, Accent.g, Accent.b, 0.75f) : Line, 1f);
                b.style.color = new StyleColor(on ? Color.white : Muted);
                b.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(on ? FontStyle.Bold : FontStyle.Normal);
            }
        }
    }

    private sealed class ChipClick
    {
        public string v;
        public ChipGroup outer;

        internal void Click()
        {
            // The chips are repainted before the callback runs, so the highlight is already
            // current while onPick updates the form state.
            outer.Select(v);
            outer.onPick(v);
        }
    }

    private sealed class SwitchView
    {
        public Button track;
        public Sw sw;
        public VisualElement knob;

        internal void Paint()
        {
            Bg(track, sw.value ? Accent : new Color(1f, 1f, 1f, 0.14f));
            Border(track, new Color(1f, 1f, 1f, sw.value ? 0.2f : 0.1f), 1f);
            // The knob moves between 2 and 17 pixels from the track's left edge, depending on the
            // value.
            knob.style.left = Px(sw.value ? 17 : 2);
        }

        internal void Toggle()
        {
            sw.value = !sw.value;
            Paint();
        }
    }

    /// <summary>
    /// Keeps the text field and the preset dots consistent: a typed or picked colour is normalised
    /// to "#" plus uppercase hex before it is compared or read.
    /// </summary>
    private sealed class ColourPicker
    {
        public TextField field;
        public List<(Button, string)> dots;

        internal void Paint()
        {
            // A colour that ConfigStore rejects becomes an empty string, so no dot matches; "
            // ff0000" is trimmed and uppercased to "#FF0000" and highlights a dot stored as
            // "#FF0000".
            string hex = ConfigStore.TryColor(field.value, out Color _) ? "#" + field.value.Trim().TrimStart('#').ToUpperInvariant() : "";
            foreach (var (dot, h) in dots)
            {
                bool on = h == hex;
                Border(dot, on ? Color.white : new Color(1f, 1f, 1f, 0.25f), on ? 2f : 1f);
            }
        }

        internal void Clear()
        {
            field.value = "";
            Paint();
        }

        internal string Read()
        {
            // Returns null for text that does not parse as a colour, and an empty field is read
            // the same way, which lets callers treat it as unset.
            if (!ConfigStore.TryColor(field.value, out Color _)) return null;
            return "#" + field.value.Trim().TrimStart('#').ToUpperInvariant();
        }
    }

    private sealed class ColourDot
    {
        public string h;
        public ColourPicker outer;

        internal void Pick()
        {
            // The dot's stored value goes into the field as it is, and Paint then normalises it
            // again for the comparison.
            outer.field.value = h;
            outer.Paint();
        }
    }

    private sealed class TabStrip
    {
        public string sel;
        public List<(VisualElement, string, VisualElement)> cards;
        public List<(Button, VisualElement, string)> buttons;
        public HashSet<string> known;

        internal bool IsOtherCard((VisualElement, string, VisualElement) c) => c.Item2 != sel;

        /// <summary>
        /// Records the chosen tab in the shared _rightTab field, shows only the card tagged with
        /// that tab, and gives only the matching button its tint, bold text and visible marker.
        /// </summary>
        internal void Show(string t)
        {
            _rightTab = t;
            foreach (var (_, tab, card) in cards)
                card.style.display = Display(tab == t);
            foreach (var (btn, mark, tab) in buttons)
            {
                bool on = tab == t;
                Bg(btn, on ? new Color(Accent.r, Accent.g, Accent.b, 0.16f) : new Color(0f, 0f, 0f, 0f));
                btn.style.color = new StyleColor(on ? Color.white : Muted);
                btn.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(on ? FontStyle.Bold : FontStyle.Normal);
                mark.style.display = Display(on);
            }
        }

        /// <summary>
        /// The known set holds the tab names that have buttons, so this finds cards whose tab has
        /// no button.
        /// </summary>
        internal bool IsUnknownCard((VisualElement, string, VisualElement) c) => !known.Contains(c.Item2);
    }

    private sealed class TabCard
    {
        public string t;
        public TabStrip outer;

        internal bool IsOther((VisualElement, string, VisualElement) c) => c.Item2 != t;
    }

    private sealed class TabClick
    {
        public string tab;
        public TabCard outer;

        /// <summary>
        /// The button's own tab name is passed on to the strip two levels up, which sets the
        /// visible card.
        /// </summary>
        internal void Click() => outer.outer.Show(tab);
    }

    /// <summary>
    /// The order list that DesignForm.RebuildOrder draws, shared by its rows.
    /// </summary>
    private sealed class OrderEditor
    {
        public DesignForm form;
        public List<string> list;
    }

    /// <summary>
    /// One order row: MoveUp moves its item up, MoveDown moves it down; the list goes back to the form's
    /// order and the rows are drawn again. A move past either end does nothing.
    /// </summary>
    private sealed class OrderRow
    {
        public OrderEditor editor;
        public int idx;

        internal void MoveUp() => Move(idx - 1);

        internal void MoveDown() => Move(idx + 1);

        private void Move(int j)
        {
            if (j < 0 || j >= editor.list.Count) return;
            (editor.list[idx], editor.list[j]) = (editor.list[j], editor.list[idx]);
            editor.form.order = editor.list;
            editor.form.RebuildOrder();
        }
    }

    private sealed partial class DesignForm
    {
        /// <summary>
        /// The string fields hold the current chip choice for each setting until an Apply method
        /// maps it into config; the Func fields return the colour picked in each picker.
        /// </summary>
        public string pat;
        public string dir;
        public PitchConfig p;
        public SliderInt count;
        public Slider intensity;
        public Slider strength;
        public StadiumRegistry.Rec selRec;
        public string layout;
        /// <summary>
        /// The starting scale value; the scale presets are compared against it as text.
        /// </summary>
        public int startScale;
        public string scale;
        public TextField capField;
        public string flagMode;
        public VisualElement flagEditor;
        public string flagSlots;
        public string board;
        public string boardStyle;
        public Dictionary<string, VisualElement> editors;
        public StandsConfig s;
        public Func<string> seat;
        public Func<string> rail;
        public List<Action> standRead;
        public Sw seatsOnly;
        public Dictionary<string, TextField> seatFields;
        public Func<string> seatTextCol;
        public Func<string> concrete;
        public Sw poles;
        public Sw bigFlag;
        public Sw corners;
        public string surface;
        public string surroundV;
        public string lineStyle;
        public Sw heat;
        public SliderInt wear;
        public Func<string> tint;
        public Func<string> lineC;
        public SliderInt lineW;
        public TextField roofText;
        public string stadName;
        public string roofMode;
        public string roofLogo;
        public string roofSlot;
        public string kelvin;
        public Sw roofAll;
        public bool allRoofs;
        public Dictionary<string, bool?> roofRawAll;
        public Func<string> roofCol;
        public Func<string> roofFg;
        public LightingConfig li;
        public SliderInt lightInt;
        public SliderInt sunInt;
        public AdsConfig a;
        public Sw nextM;
        public string gameAds;
        public string sync;
        public string trans;
        public string cb;
        public string bl;
        public VisualElement orderBox;
        public List<string> order;
        public string font;
        public Func<string> txtCol;
        public Func<string> panelCol;
        public string sideBy;
        public List<(string, Sw)> libSw;
        public HashSet<string> libSel;
        public List<string> libFiles;
        public List<(string, VisualElement, VisualElement)> logoRows;
        public Dictionary<string, string> logoBg;
        public string adsDir;
        public EffectsConfig fx;
        public Sw fxConf;
        public Sw fxShow;
        public Sw fxFire;
        public string gWord;
        public string dStyle;
        public DugoutConfig d;
        public string badge;
        public Func<string> dBody;
        public Sw on;
        public Sw ps;
        public Sw st;
        public Sw dots;
        public SliderInt secs;
        public TextField texts;
        public List<(string, Sw)> logoSw;
        public List<string> files;
        public Dictionary<string, SliderInt> logoScale;
        public List<(string, Sw)> pinSw;
        public Sw lineup;
        public Sw subs;
        public TextField slogan;
        public Sw gOn;
        public SliderInt gSecs;
        public Func<string> d1;
        public Func<string> d2;

        internal void SetPattern(string v) => pat = v;

        internal void SetDirection(string v) => dir = v;

        internal void ReadPitch()
        {
            p.Pattern = pat; p.Direction = dir;
            p.Count = count.value; p.Intensity = intensity.value;
            p.Strength = strength.value;
        }

        /// <summary>
        /// Snapshot runs before the team colours are written into _work, and the venue is rebuilt
        /// from _work afterwards; _lastJson is set to null, as SetBoardLayout also does.
        /// </summary>
        internal void UseTeamColours()
        {
            Snapshot();
            ApplyTeamColours(_work, selRec);
            Rebuild(_work);
            _lastJson = null;
            Status("Takım renkleri uygulandı.");
        }

        internal void SetLayout(string v) => layout = v;

        internal bool IsOtherScale((string, string) preset) => preset.Item2 != startScale.ToString();

        /// <summary>
        /// The capacity field is cleared because ApplyStands prefers a positive number typed there
        /// over the preset, so a leftover entry would hide the chosen preset.
        /// </summary>
        internal void SetScale(string v)
        {
            scale = v;
            capField.value = "";
        }

        internal void SetFlagMode(string v)
        {
            flagMode = v;
            // The flag editor is shown only in "custom" mode, the only mode in which ApplyStands
            // writes the flag list.
            flagEditor.style.display = Display(v == "custom");
        }

        internal void SetFlagSlots(string v) => flagSlots = v;

        internal void SetBoard(string v) => board = v;

        internal void SetBoardStyle(string v) => boardStyle = v;

        internal void SelectStand(string v)
        {
            // Stores the chosen stand in the shared _standSel field and shows only the editor
            // whose key matches it.
            _standSel = v;
            foreach (var (key, editor) in editors)
                editor.style.display = Display(key == v);
        }

        internal void ApplyStands()
        {
            // Each standRead action copies one stand editor's controls into config, and runs after
            // the base colours and layout are set.
            s.SeatColor = seat(); s.Color = rail(); s.Layout = layout == "default" ? null : layout;
            foreach (var it in standRead) it();
            s.SeatsOnly = seatsOnly.value ? (bool?)true : null;
            // Only seat-text fields with non-blank text are kept, trimmed and keyed by slot;
            // SeatText and SeatTextSlot are always cleared next, so only the per-slot map is
            // written.
            var st = seatFields.Where(x => !string.IsNullOrWhiteSpace(x.Value.value)).ToDictionary(x => x.Key, x => x.Value.value.Trim());
            s.SeatTexts = st.Count > 0 ? st : null; s.SeatText = null; s.SeatTextSlot = null;
            s.SeatTextColor = seatTextCol(); s.ConcreteColor = concrete();
            s.Flags = flagMode == "none" ? null : flagMode;
            s.FlagSlots = flagSlots == "all" ? null : flagSlots;
            s.FlagList = flagMode == "custom" && _flagList.Count > 0 ? _flagList.ToArray() : null;
            s.FlagPoles = poles.value ? (bool?)true : null; s.BigFlag = bigFlag.value ? (bool?)true : null;
            s.Scoreboard = board == "none" ? null : board;
            s.ScoreboardStyle = boardStyle == "led" ? null : boardStyle;
            // With corners on, each corner slot gets a capacity of 1200 and is created if it does
            // not exist; with corners off, only an existing corner's capacity is cleared and no
            // slot is added.
            foreach (var c in new[] { "topLeft", "topRight", "bottomLeft", "bottomRight" })
                if (corners.value) Slot(s, c).Capacity = 1200;
                else if (s.Slots.TryGetValue(c, out var sl) && sl != null)
                    sl.Capacity = null;
            // Dots and commas are stripped as thousands separators, so "45.000" becomes 45000; a
            // positive entry is clamped to 1000 through 140000, so 500 gives 1000, and an empty or
            // non-numeric entry falls back to the scale preset, or null if that is not numeric
            // either.
            var digits = (capField.value ?? "").Replace(".", "").Replace(",", "").Trim();
            s.Scale = int.TryParse(digits, out var n) && n > 0 ? Math.Clamp(n, 1000, 140000) : int.TryParse(scale, out var o) ? o : (int?)null;
            // The keys are copied to a list because slots are removed inside the loop; null slots
            // and slots with every override unset are dropped, so only slots with a real override
            // stay in config.
            foreach (var k in s.Slots.Keys.ToList())
            {
                var sl = s.Slots[k]; if (sl == null) { s.Slots.Remove(k); continue; }
                if (sl.Capacity == null && sl.Age == null && sl.Roof == null && sl.Hidden == null && sl.Renovation == null) s.Slots.Remove(k);
            }
        }

        internal void SetSurface(string v) => surface = v;

        internal void SetSurround(string v) => surroundV = v;

        internal void SetLineStyle(string v) => lineStyle = v;

        internal void ApplyPitch()
        {
            // Each default choice (natural surface, 100 percent wear or line width, normal lines,
            // grass surround) is stored as null; heating is always written as the switch value.
            p.Surface = surface == "natural" ? null : surface;
            p.Heating = heat.value;
            p.Wear = wear.value != 100 ? wear.value : (int?)null;
            p.GrassTint = tint();
            p.LineColor = lineC();
            p.LineWidth = lineW.value != 100 ? lineW.value : (int?)null;
            p.LineStyle = lineStyle == "normal" ? null : lineStyle;
            p.Surround = surroundV == "grass" ? null : surroundV;
        }

        /// <summary>
        /// A missing or null slot and an unset roof all read as false here, while RoofOf returns
        /// null for them, keeping "unset" apart from "no roof".
        /// </summary>
        internal bool HasRoof(string k) => s.Slots.TryGetValue(k, out var sx) && sx != null && (sx.Roof ?? false);

        internal bool? RoofOf(string k) => s.Slots.TryGetValue(k, out var sx) ? sx?.Roof : null;

        internal void ResetRoofText() => roofText.value = stadName;

        internal void SetRoofMode(string v) => roofMode = v;

        internal void SetRoofLogo(string v) => roofLogo = v;

        internal void SetRoofSlot(string v) => roofSlot = v;

        internal void SetKelvin(string v) => kelvin = v;

        internal void ApplyRoof()
        {
            // If the all-roofs switch differs from its starting value, every slot in roofRawAll
            // gets that roof value. If it was flipped back since the last apply, the starting
            // values are restored, except for "bottom", which keeps the value last written. For
            // example, starting false, switching on sets every roof true and marks the switch
            // touched; switching off again restores the raw values and clears the mark.
            if (roofAll.value != allRoofs)
            {
                foreach (var key in roofRawAll.Keys) Slot(s, key).Roof = roofAll.value;
            }
            else if (_roofAllTouched)
            {
                foreach (var (key, v0) in roofRawAll) if (key != "bottom") Slot(s, key).Roof = v0;
            }
            _roofAllTouched = roofAll.value != allRoofs;
            s.RoofColor = roofCol();
            s.RoofText = string.IsNullOrWhiteSpace(roofText.value) ? null : roofText.value.Trim();
            s.RoofTextSlot = roofSlot == "top" ? null : roofSlot;
            s.RoofTextMode = roofMode == "front" ? null : roofMode;
            s.RoofTextColor = roofFg();
            // The lighting colour is always cleared; Kelvin comes from the preset and is null when
            // the preset is not numeric, and the two sliders at 100 count as default.
            li.Color = null;
            li.Kelvin = int.TryParse(kelvin, out var kv) ? kv : (int?)null;
            li.Intensity = lightInt.value != 100 ? (int?)lightInt.value : null;
            li.Sun = sunInt.value != 100 ? (int?)sunInt.value : null;
            // When Kelvin, intensity and sun are all unset, the lighting block is removed from
            // _work entirely instead of being kept with only nulls.
            if (li.Kelvin == null && li.Intensity == null && li.Sun == null) _work.Lighting = null; else _work.Lighting = li;
        }

        internal void ApplyNextMatch() => a.NextMatch = nextM.value;

        internal void SetGameAds(string v) => gameAds = v;

        internal void ApplyGameAds() => a.GameAds = gameAds;

        internal void SetSync(string v) => sync = v;

        internal void SetTransition(string v) => trans = v;

        internal void SetCentreBoard(string v) => cb = v;

        internal void ApplyCentreBoard() => a.CentreBoard = cb == "auto" ? null : cb;

        internal void SetBoardLayout(string v)
        {
            bl = v;
            // The board layout is written to config as soon as it is picked, with the same mapping
            // as ApplyBoardLayout: "split" is stored as null.
            a.BoardLayout = v == "split" ? null : v;
            _lastJson = null;
        }

        internal void ApplyBoardLayout() => a.BoardLayout = bl == "split" ? null : bl;

        /// <summary>
        /// Rebuilds the list of order rows from scratch; with no board items it shows a message and
        /// returns, and order is left as it was.
        /// </summary>
        internal void RebuildOrder()
        {
            var state = new OrderEditor();
            state.form = this;
            orderBox.Clear();
            var names = LedPreview.ItemNames.ToList();
            if (names.Count == 0)
            {
                orderBox.Add(Wrapped(Lbl("Panoda henüz içerik yok.", 11f, Muted, false)));
                return;
            }
            // The saved order keeps only the names that still exist and then appends new ones in
            // their own order, so order [B, X] with names [A, B] gives [B, A].
            state.list = order.Where(names.Contains).Concat(names.Where(n => !order.Contains(n))).ToList();
            for (int i = 0; i < state.list.Count; i++)
            {
                var item = new OrderRow();
                item.editor = state;
                item.idx = i;
                var row = Row(); Radius(row, 8f); Pad(row, 2f, 8f); Bg(row, Surface);
                row.style.marginTop = Px(2f); row.style.flexShrink = new StyleFloat(0f);
                var num = Lbl($"{i + 1}", 10f, Muted, true); num.style.width = Px(18f);
                row.Add(num);
                // Items with the "[sponsor] " prefix are shown with a friendlier "Sponsor: "
                // label, while the list keeps the raw names.
                var name = Lbl(state.list[i].Replace("[sponsor] ", "Sponsor: "), 11f, Text, false);
                name.style.flexGrow = new StyleFloat(1f);
                name.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
                name.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.NoWrap);
                // An exception from setting the ellipsis style is swallowed, so the row is still
                // built and the name is just clipped.
                try { name.style.textOverflow = new StyleEnum<TextOverflow>(TextOverflow.Ellipsis); } catch { }
                row.Add(name);
                var up = Ghost("↑", item.MoveUp);
                up.style.height = Px(22f); up.style.width = Px(26f); Pad(up, 0f, 0f);
                up.style.marginTop = Px(0f); up.style.marginRight = Px(2f);
                var down = Ghost("↓", item.MoveDown);
                down.style.height = Px(22f); down.style.width = Px(26f); Pad(down, 0f, 0f);
                down.style.marginTop = Px(0f); down.style.marginRight = Px(0f);
                row.Add(up); row.Add(down);
                orderBox.Add(row);
            }
        }

        /// <summary>
        /// An empty order is written as null rather than as an empty array.
        /// </summary>
        internal void ApplyOrder() => a.Order = order.Count == 0 ? null : order.ToArray();

        internal void SetFont(string v) => font = v;

        internal void ApplyFont()
        {
            a.Font = font;
            // When a picker is empty or invalid, the text falls back to white and the panel to
            // black, so these two colours are always written.
            a.TextColor = txtCol() ?? "#FFFFFF";
            a.Background = panelCol() ?? "#000000";
        }

        internal void SetSideBySide(string v) => sideBy = v;

        internal void ApplySideBySide() => a.SideBySide = int.Parse(sideBy);

        /// <summary>
        /// The library is every file whose entry is switched on, plus selected files that have no
        /// entry in libFiles, so those selections are kept; an empty result is written as null.
        /// </summary>
        internal void ApplyLibrary()
        {
            var lib = libSw.Where(c => c.Item2.value).Select(c => c.Item1).ToList();
            foreach (var f in libSel.Where(IsExtraFile)) lib.Add(f);
            a.Library = lib.Count == 0 ? null : lib.ToArray();
        }

        internal bool IsExtraFile(string x) => !libFiles.Contains(x);
    }
}
