/*
 * Builds the stadium editor's two columns of cards, one card per settings group. Rebuild works on
 * a single `StadiumConfig` held in `_work`. Each card creates its controls from `_work` and
 * registers a closure in `_readers` that copies the control values back into `_work`. Chip
 * selections live in local variables captured by the chip callbacks, so nothing reaches `_work`
 * until the readers run. Readers run in registration order, and later ones can overwrite fields
 * set by earlier ones. Some buttons write to `_work` or call the live stadium controller directly
 * instead of waiting for the readers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FM27StadiumMod
{
    internal static partial class StadiumWindow
    {
        /// <summary>
        /// Rebuilds every card from scratch. A null argument reloads the selected stadium's
        /// settings from `ConfigStore`. A non-null argument reuses that config object as the
        /// working copy, which is how buttons inside the panel redraw it without reloading from the
        /// store.
        /// </summary>
        private static void Rebuild(StadiumConfig from)
        {
            // Ends text entry and drops all old readers, cards and column contents first, so no
            // closure tied to a discarded control is left behind to run.
            TextEntry.End();
            _readers.Clear();
            _cards.Clear();
            _left.Clear();
            _right.Clear();

            if (from == null)
            {
                // The store is polled before reading, so the stadium's entry is looked up in the
                // current contents of `ConfigStore`.
                ConfigStore.Poll();
                // `had` records whether the key has its own entry. A stadium without one takes the
                // `*` entry as its starting point. When `*` has no entry either, the working copy
                // starts as a new `StadiumConfig`.
                bool had = ConfigStore.Current.Stadiums.TryGetValue(Key, out var cfg);
                if (cfg == null && Key != "*") ConfigStore.Current.Stadiums.TryGetValue("*", out cfg);
                // The stored entry is cloned, so control edits don't touch `ConfigStore` until
                // they are saved elsewhere.
                _work = ConfigStore.Clone(cfg) ?? new StadiumConfig();
                // Team colours are prefilled only for a specific stadium with no entry of its own.
                // `_prefilled` records whether `ApplyTeamColours` reported that it applied
                // anything.
                if (!had && Key != "*") _prefilled = ApplyTeamColours(_work, ResolveRec(Key));
            }
            else _work = from;

            // Every sub-config is created if missing, so the cards below can dereference them
            // without null checks.
            _work.Pitch ??= new PitchConfig();
            _work.Stands ??= new StandsConfig();
            _work.Dugouts ??= new DugoutConfig();
            _work.Ads ??= new AdsConfig();
            _work.Ads.Goal ??= new GoalLedConfig();

            // Seçili stad
            {
                // The stadium card contains a selection box showing the title, a summary line and
                // whether edits apply live, plus the key chips and the team search.
                var cl = Card(_left, "STADYUM");
                var box = new VisualElement();
                Radius(box, RCard); Pad(box, 10, RCard); Bg(box, Surface); Border(box, Line);
                box.style.marginBottom = Px(8); box.style.flexShrink = 0;
                cl.Add(box);
                // Each chip is a (label, key) pair. Order: the user's club if known, then up to
                // six registry stadiums with `Seen > 0`, newest `LastSeen` first. After that comes
                // the current match stadium, inserted at the front if it isn't already listed,
                // then the selected club if it isn't the user's and isn't already listed. `*` is
                // always last.
                var chips = new List<(string, string)>();
                var u = ClubDirectory.User;
                if (u.ClubId != 0) chips.Add(("★ " + (u.Label ?? "Kulübüm"), u.Key));
                foreach (var r in StadiumRegistry.All.Where(r => r.Seen > 0).OrderByDescending(r => r.LastSeen).Take(6))
                {
                    string rk = ConfigStore.CanonicalKey(r.Id.ToString());
                    // Stadiums whose home team is the user's club or team are skipped, because the
                    // user's own chip already covers them.
                    if (u.ClubId != 0 && (r.HomeTeamId == u.ClubId || r.HomeTeamId == u.TeamId)) continue;
                    // The key is canonicalised first, so two registry records mapping to the same
                    // key produce one chip.
                    if (chips.Exists(o => o.Item2 == rk)) continue;
                    var cc = ClubDirectory.FindById(r.HomeTeamId);
                    // Label priority is the registry name, then the home club's `Label` when the
                    // club has a name, then `StadiumRegistry.Label`.
                    string lb = !string.IsNullOrEmpty(r.Name) ? r.Name : (cc?.Name != null ? cc.Label : StadiumRegistry.Label(r));
                    chips.Add((lb, rk));
                }
                // Example: the current match is at stadium 512 and no chip has key "512". A "Bu
                // maç" chip with key "512" is inserted at index 0, ahead of even the user's club.
                if (CurrentStadiumId != 0 && chips.All(o => o.Item2 != CurrentStadiumId.ToString()))
                    chips.Insert(0, ("Bu maç", CurrentStadiumId.ToString()));
                var cur = ClubDirectory.ByKey(Key);
                if (cur != null && !cur.IsUser && chips.All(o => o.Item2 != Key)) chips.Add((cur.Label, Key));
                chips.Add(("Tüm stadyumlar", "*"));
                cl.Add(Chips(chips.ToArray(), Key, Select));

                // The search text survives rebuilds through `_searchText`. The result list is a
                // fixed 330 px scroll view kept in `_results`, and breadcrumbs go in `_crumbs`.
                _search = new TextField { value = _searchText ?? "" };
                Input(_search); _search.style.marginTop = Px(8);
                cl.Add(Caption("Takım ara")); cl.Add(_search);
                _crumbs = Row(); _crumbs.style.marginTop = Px(8);
                cl.Add(_crumbs);
                var scroll = new ScrollView(); scroll.style.height = Px(330); scroll.style.marginTop = Px(4);
                _results = scroll;
                cl.Add(scroll);
                _browserAt = -1f;

                // The summary line depends on the key. A known club shows stadium name, capacity
                // (or "?" when zero) and build year when positive. A numeric key with a registry
                // record shows that record's label, capacity and age. `*` shows an explanation
                // that it applies to stadiums without their own settings.
                string sub = cur != null
                    ? $"{cur.Stadium ?? "Stadyum"} · {(cur.Capacity > 0 ? cur.Capacity.ToString("N0") : "?")} kişi{(cur.YearBuilt > 0 ? $" · {cur.YearBuilt}" : "")}"
                    : (int.TryParse(Key, out int sid) && StadiumRegistry.Get(sid) is StadiumRegistry.Rec rr0 ? $"{StadiumRegistry.Label(rr0)} · {rr0.Capacity:N0} kişi · {rr0.Age} yıllık" : (Key == "*" ? "Kendi ayarı olmayan tüm stadyumlara uygulanır." : "Stadyum"));
                // Title priority is the club name, then the `*` caption, then the home club of the
                // registry record, then the record label, then a generic word.
                string title = cur?.Name ?? (Key == "*" ? Loc.T("Tüm stadyumlar")
                    : (int.TryParse(Key, out int sid2) && StadiumRegistry.Get(sid2) is StadiumRegistry.Rec r2 ? (ClubDirectory.FindById(r2.HomeTeamId)?.Name ?? StadiumRegistry.Label(r2)) : Loc.T("Stadyum")));
                var titleRow = Row();
                titleRow.Add(Lbl(title, 14, Text, bold: true));
                // The accent badge appears only when the selected club is the user's own.
                if (cur != null && cur.IsUser)
                {
                    var badge = Lbl("KENDİ STADIN", 9, Color.white, bold: true);
                    Pad(badge, 2, 6); Radius(badge, 5);
                    badge.style.marginLeft = Px(8);
                    Bg(badge, new Color(Accent.r, Accent.g, Accent.b, 0.85f));
                    titleRow.Add(badge);
                }
                box.Add(titleRow);
                var subLbl = Wrapped(Lbl(sub, 11, Muted, false)); subLbl.style.marginTop = Px(3);
                box.Add(subLbl);
                // Live means the key is the current match stadium's id, or resolves to the same
                // registry record. `&&` binds tighter than `||`, so the non-null check guards only
                // the reference comparison. Without it, two null records would compare equal and
                // mark any unknown key as live.
                bool matchLive = CurrentStadiumId != 0 && (Key == CurrentStadiumId.ToString() || ReferenceEquals(ResolveRec(Key), StadiumRegistry.Get(CurrentStadiumId)) && StadiumRegistry.Get(CurrentStadiumId) != null);
                var hint = Wrapped(Lbl(matchLive
                    ? "● Bu maçın stadı: değişiklikler canlı"
                    : "○ Değişiklikler bu stadın bir sonraki maçında uygulanır", 10, matchLive ? new Color(0.45f, 0.95f, 0.6f) : Muted, false));
                hint.style.marginTop = Px(4);
                box.Add(hint);
            }

            // Saha
            var p = _work.Pitch;
            {
                // Pitch pattern card. A missing `Pattern` or `Direction` shows as the "game" or
                // "length" chip, and the reader writes those chip values back.
                var c = Card(_left, "SAHA");
                string pat = p.Pattern ?? "game";
                c.Add(Caption("Desen"));
                c.Add(Chips(new[] { ("Oyun", "game"), ("Düz", "flat"), ("Şerit", "stripes"), ("Kare", "checks"), ("Çapraz", "diagonal"), ("Daire", "circles") }, pat, v => pat = v));
                string dir = p.Direction ?? "length";
                c.Add(Caption("Şerit yönü"));
                c.Add(Chips(new[] { ("Enine", "length"), ("Boyuna", "width") }, dir, v => dir = v));
                // Slider ranges cap what can be written: count 4–40, intensity 0.5–4 (2.5 when
                // unset), strength 0.05–0.25.
                var count = IntSlider("Şerit / kare sayısı", 4, 40, p.Count);
                var intensity = FloatSlider("Belirginlik", PitchPatterns.MinIntensity, PitchPatterns.MaxIntensity, p.Intensity ?? 2.5f);
                var strength = FloatSlider("Çim yatıklığı", 0.05f, 0.25f, p.Strength);
                c.Add(count); c.Add(intensity); c.Add(strength);
                _readers.Add(() => { p.Pattern = pat; p.Direction = dir; p.Count = count.value; p.Intensity = intensity.value; p.Strength = strength.value; });
            }

            // Tribünler
            var s = _work.Stands;
            // `Slots` is created here so every later card can look up and write per-stand entries.
            s.Slots ??= new Dictionary<string, StandSlotConfig>();
            var selRec0 = ResolveRec(Key);
            {
                // Stands card, with the team-colour shortcut, seat and trim colours, layout, total
                // capacity, corners, flags, scoreboard, seat text and the per-stand editors.
                var c = Scroll(Card(_left, "TRİBÜN"));
                // The team-colour row appears only when the resolved record has a home background
                // colour.
                if (selRec0 != null && !string.IsNullOrEmpty(selRec0.HomeBg))
                {
                    var row = Row();
                    row.Add(Ghost("Takım renklerini uygula", () =>
                    {
                        // `ApplyTeamColours` writes straight into `_work`, not through a reader, so
                        // the cards are redrawn from `_work` (after reading the controls) and the
                        // next LiveSave writes it. Its true/false result chooses between the success
                        // and "no colours" status messages.
                        Snapshot();
                        if (ApplyTeamColours(_work, selRec0)) { Rebuild(_work); _lastJson = null; Status($"Rails ve slotlara {selRec0.HomeBg}+{selRec0.HomeFg} uygulandı (yeniden kur ya da Kaydet)."); }
                        else Status("Bu takımın renkleri ClubCatalog'da yok.");
                    }));
                    var a1 = new VisualElement(); Size(a1, 18, 18); Radius(a1, 9);
                    ConfigStore.TryColor(selRec0.HomeBg, out var ca); Bg(a1, ca);
                    var a2 = new VisualElement(); Size(a2, 18, 18); Radius(a2, 9);
                    // A missing home foreground colour falls back to white for the second swatch.
                    ConfigStore.TryColor(selRec0.HomeFg ?? "#FFFFFF", out var cb); Bg(a2, cb);
                    a1.style.marginTop = Px(6); a2.style.marginTop = Px(6); a2.style.marginLeft = Px(4);
                    row.Add(a1); row.Add(a2);
                    c.Add(row);
                }
                var seat = ColorRow(c, "Koltuk rengi", s.SeatColor, "yeniden kur ile");
                var first = ColorRow(c, "Korkuluk ve süsler", s.Color);
                string layout = s.Layout ?? "default";
                c.Add(Caption("Düzen  ·  yeniden kur ile"));
                c.Add(Chips(new[] { ("Normal", "default"), ("Kale arkası boş", "no-ends"), ("İki tribün", "two-stands"), ("Üç tribün", "three-stands"), ("Tek tribün", "one-stand") }, layout, v => layout = v));
                // The chip value is the stored `Scale` as text, or "game" when unset.
                string scale = s.Scale?.ToString() ?? "game";
                var ladder = new[] { ("Oyun", "game"), ("5 bin", "4500"), ("10 bin", "9000"), ("20 bin", "18000"), ("30 bin", "28000"), ("40 bin", "38000"), ("50 bin", "48000"), ("75 bin", "70000"), ("90 bin", "90000"), ("110 bin", "110000"), ("140 bin", "140000") };
                c.Add(Caption("Toplam kapasite"));
                // The manual field is filled only when the stored `Scale` matches no ladder value.
                // Example: `Scale` 28000 selects the "30 bin" chip and leaves the field empty.
                // `Scale` 33000 fills the field with "33000".
                var capField = new TextField { value = (s.Scale is int cs0 && ladder.All(l => l.Item2 != cs0.ToString())) ? cs0.ToString() : "" };
                Input(capField);
                {
                    var capRow0 = Row();
                    capField.style.flexGrow = 1;
                    capRow0.Add(capField);
                    capRow0.Add(Lbl("  kişi (elle, 1.000 - 140.000)", 10, Muted));
                    c.Add(capRow0);
                }
                c.Add(Chips(ladder, scale, x => scale = x));
                _capLbl = Lbl("", 11, Muted);
                _capLbl.pickingMode = PickingMode.Ignore;
                _capLbl.style.marginTop = Px(4);
                _capLbl.style.flexShrink = 0;
                c.Add(_capLbl);

                // Corners count as closed when the `topLeft` slot has capacity zero or less. A
                // missing slot, or a null slot with no capacity (treated as 1), counts as open.
                bool noCorners = s.Slots.TryGetValue("topLeft", out var tlProbe) && (tlProbe?.Capacity ?? 1) <= 0;
                var closeCorners = Switch(c, "Köşeleri kapat", noCorners);
                var seatsOnlySw = Switch(c, "Tamamen koltuklu (ayakta tribün yok)", s.SeatsOnly == true);
                var concrete = ColorRow(c, "Merdiven ve beton rengi", s.ConcreteColor);
                string flags = s.Flags;
                // Stored values "countries" and "mixed" open in custom mode. Any other non-null
                // value is used directly as the chip key.
                string flagMode = flags == "countries" || flags == "mixed" ? "custom" : (s.Flags ?? "none");
                string flagSlots = s.FlagSlots ?? "all";
                c.Add(Caption("Çatıdan sarkan bayraklar"));
                var flagEditor = new VisualElement();
                // Choosing a mode also toggles the flag editor, which is shown only in custom
                // mode.
                c.Add(Chips(new[] { ("Yok", "none"), ("Türk bayrağı", "turkey"), ("Takım renkleri", "team"), ("Benim bayraklarım", "custom") }, flagMode, v => { flagMode = v; flagEditor.style.display = Display(v == "custom"); }));
                flagEditor.style.display = Display(flagMode == "custom");
                c.Add(flagEditor);
                // `_flagList` is the shared list the flag editor works on. The custom-mode reader
                // copies it into `FlagList`, and it starts as `tr`, `team` when nothing is stored.
                _flagList = (s.FlagList ?? new[] { "tr", "team" }).ToList();
                BuildFlagEditor(flagEditor);
                c.Add(Chips(new[] { ("Ana tribün", "top"), ("Karşı tribün", "bottom"), ("Kale arkaları", "ends"), ("Hepsi", "all") }, flagSlots, v => flagSlots = v));
                var poles = Switch(c, "Çatıda bayrak direkleri", s.FlagPoles == true);
                var bigFlag = Switch(c, "Stadın dışında büyük bayrak direği", s.BigFlag == true);
                string board = s.Scoreboard ?? "none";
                string boardStyle = s.ScoreboardStyle ?? "led";
                c.Add(Caption("Skorboard"));
                c.Add(Chips(new[] { ("Yok", "none"), ("Sol kale arkası", "left"), ("Sağ kale arkası", "right"), ("İki kale arkası", "ends"), ("Köşe direği", "corner"), ("Karşı tribün", "opposite") }, board, v => board = v));
                c.Add(Chips(new[] { ("LED ekran", "led"), ("Klasik", "classic") }, boardStyle, v => boardStyle = v));
                c.Add(Caption("Koltuklarla yazı · her tribüne ayrı (boş = yazı yok)"));
                // `SeatTextPlan` yields (slot, text) pairs. Each side's field is filled from its
                // pair, or left empty when the plan has no pair for that side.
                var seatTextPlan = StadiumExtras.SeatTextPlan(s);
                var seatFields = new Dictionary<string, TextField>();
                foreach (var (label, slot) in new[] { ("Ana tribün (kulübeler önünde, yayında görünen)", "top"), ("Karşı tribün (kamera tarafı)", "bottom"), ("Sol kale arkası", "left"), ("Sağ kale arkası", "right") })
                {
                    c.Add(Lbl(label, 11, Text));
                    var tf = new TextField { value = seatTextPlan.FirstOrDefault(x => x.Item1 == slot).Item2 ?? "" };
                    Input(tf); tf.style.marginBottom = Px(4);
                    c.Add(tf);
                    seatFields[slot] = tf;
                }
                var seatTextCol = ColorRow(c, "Yazının koltuk rengi", s.SeatTextColor, "boş = koltuk rengi 2");
                c.Add(Caption("Tribünler tek tek"));
                var pickerSlots = new[] { ("Ana tribün", "top"), ("Karşı tribün", "bottom"), ("Sol kale arkası", "left"), ("Sağ kale arkası", "right"), ("Köşeler", "corners") };
                // `_standSel` outlives rebuilds, so the same stand editor stays open. A null or
                // unknown value resets it to "top".
                if (_standSel == null || pickerSlots.All(x => x.Item2 != _standSel)) _standSel = "top";
                var editors = new Dictionary<string, VisualElement>();
                // Switching stands only toggles display on the prebuilt editors; nothing is
                // rebuilt.
                c.Add(Chips(pickerSlots, _standSel, v => {
                    _standSel = v;
                    foreach (var kv in editors) kv.Value.style.display = Display(kv.Key == v);
                }));
                var standRead = new List<Action>();
                foreach (var (title, key) in pickerSlots)
                {
                    // The corners editor drives all four corner slots at once, and its initial
                    // values are read from `topLeft` alone.
                    string[] slots = key == "corners" ? new[] { "topLeft", "topRight", "bottomLeft", "bottomRight" } : new[] { key };
                    s.Slots.TryGetValue(slots[0], out var cur0);
                    var sub = new VisualElement();
                    Radius(sub, RCard); Pad(sub, 8, 10);
                    Bg(sub, Surface); Border(sub, Line);
                    sub.style.marginTop = Px(4);
                    sub.style.flexShrink = 0;
                    sub.style.display = Display(key == _standSel);
                    editors[key] = sub;
                    c.Add(sub);
                    sub.Add(Lbl(title, RCard, Text, bold: true));
                    // Stored age maps to an era chip: null is "game", 35 or more is "old", 16–34
                    // is "mid", below 16 is "new". The reader writes 50, 25 or 5 back. Example: a
                    // stored age of 40 shows "old" and is saved as 50.
                    string eraG = cur0?.Age == null ? "game" : (cur0.Age >= 35 ? "old" : (cur0.Age >= 16 ? "mid" : "new"));
                    sub.Add(Caption("Stil (dönem)"));
                    sub.Add(Chips(new[] { ("Oyun", "game"), ("Klasik (1990 öncesi)", "old"), ("1990-2010", "mid"), ("Modern", "new") }, eraG, v => eraG = v));
                    // Roof is three-state. A null `Roof` selects the "game" chip, true selects
                    // "on" and false selects "off".
                    string roofG = cur0?.Roof == null ? "game" : (cur0.Roof == true ? "on" : "off");
                    sub.Add(Caption("Çatı"));
                    sub.Add(Chips(new[] { ("Oyun", "game"), ("Çatılı", "on"), ("Açık", "off") }, roofG, v => roofG = v));
                    // Seat count applies only to single stands. An empty or non-numeric entry is
                    // read back as null (automatic), and 0 is kept as a real value.
                    var seats = new TextField { value = (key != "corners" && cur0?.Capacity is int sc0) ? sc0.ToString() : "" };
                    if (key != "corners")
                    {
                        sub.Add(Caption("Koltuk sayısı (boş = otomatik, 0 = tribün yok)"));
                        Input(seats); sub.Add(seats);
                    }
                    var reno = Switch(sub, "İnşaat halinde göster", cur0?.Renovation == true);
                    // These stand readers run from the main stands reader after the corner loop.
                    standRead.Add(() =>
                    {
                        var era = eraG == "game" ? null : eraG;
                        bool? roof = roofG == "game" ? null : (roofG == "on");
                        int? seat0 = null;
                        if (key != "corners" && int.TryParse(seats.value, out int ss)) seat0 = ss;
                        foreach (string slot in slots)
                        {
                            // A slot with every setting at its default is deleted, except corner
                            // slots while "Köşeleri kapat" is on. Deleting those would discard the
                            // zero capacity the corner loop just wrote.
                            if (era == null && seat0 == null && roof == null && reno.value == false && !(key == "corners" && closeCorners.value)) { s.Slots.Remove(slot); continue; }
                            if (!s.Slots.TryGetValue(slot, out var one) || one == null) one = new StandSlotConfig();
                            one.Age = era == null ? null : (era == "old" ? 50 : (era == "mid" ? 25 : 5));
                            one.Roof = roof;
                            // Corner capacity is left untouched here, because the corner switch
                            // alone controls it.
                            if (key != "corners") one.Capacity = seat0;
                            one.Renovation = reno.value ? true : null;
                            s.Slots[slot] = one;
                        }
                    });
                }
                // Main stands reader. It runs the flag, scoreboard, corner and seat-text logic,
                // then the per-stand readers. Defaults are stored as null so only changes are
                // kept.
                _readers.Add(() =>
                {
                    s.Color = first.value;
                    s.ConcreteColor = concrete.value;
                    // A seat colour is kept only if `ConfigStore.TryColor` reads it. Anything
                    // else, including empty, clears it.
                    s.SeatColor = ConfigStore.TryColor(seat.value, out _) ? seat.value : null;
                    s.SeatsOnly = seatsOnlySw.value ? true : null;
                    s.Layout = layout == "default" ? null : layout;
                    // A positive manual capacity wins over the chips and is clamped to
                    // 1000–140000. Example: 500 is stored as 1000, and 200000 as 140000. Otherwise
                    // "game" stores null and any other chip is parsed as a number.
                    if (int.TryParse(capField.value?.Trim(), out int cap) && cap > 0) s.Scale = Math.Clamp(cap, 1000, 140000);
                    else s.Scale = scale == "game" ? null : int.Parse(scale);
                    if (flagMode == "none")
                    {
                        s.Flags = null;
                        s.FlagList = null;
                    }
                    else if (flagMode != "custom")
                    {
                        s.Flags = flagMode;
                        s.FlagList = null;
                    }
                    else
                    {
                        s.Flags = "custom";
                        s.FlagList = _flagList.ToArray();
                    }
                    s.FlagSlots = flagSlots == "all" ? null : flagSlots;
                    s.FlagPoles = poles.value ? true : null;
                    s.BigFlag = bigFlag.value ? true : null;
                    s.Scoreboard = board == "none" ? null : board;
                    s.ScoreboardStyle = boardStyle == "led" ? null : boardStyle;
                    // Closing corners creates any missing corner slot and sets its capacity to 0.
                    // Opening them resets capacity to null only on slots that already exist.
                    foreach (string k in new[] { "topLeft", "topRight", "bottomLeft", "bottomRight" })
                    {
                        if (!s.Slots.TryGetValue(k, out var sk) || sk == null)
                        {
                            if (!closeCorners.value) continue;
                            s.Slots[k] = sk = new StandSlotConfig();
                        }
                        sk.Capacity = closeCorners.value ? 0 : null;
                    }
                    foreach (var read in standRead) read();
                    // All three seat-text fields are cleared, then refilled from whichever side
                    // fields are non-empty after trimming.
                    s.SeatText = null;
                    s.SeatTextSlot = null;
                    s.SeatTexts = null;
                    var seatTextCfg = new List<(string, string)>();
                    foreach (var kv in seatFields)
                    {
                        string t = (kv.Value.value ?? "").Trim();
                        if (t != "") seatTextCfg.Add((kv.Key, t));
                    }
                    // With all four fields filled with the top stand's text it is stored once as
                    // `SeatText` with slot "all". Otherwise each side goes into `SeatTexts` under
                    // its slot. If top is empty, `single` starts null and the loop forces the
                    // per-side branch.
                    if (seatTextCfg.Count > 1)
                    {
                        string single = seatTextCfg.FirstOrDefault(x => x.Item1 == "top").Item2;
                        foreach (var st in seatTextCfg)
                            if (st.Item2 != single) { single = null; break; }
                        if (single != null && seatTextCfg.Count == 4)
                        {
                            s.SeatText = single;
                            s.SeatTextSlot = "all";
                        }
                        else
                        {
                            s.SeatTexts = seatTextCfg.ToDictionary(x => x.Item1, x => x.Item2);
                        }
                    }
                    else if (seatTextCfg.Count == 1)
                    {
                        s.SeatText = seatTextCfg[0].Item2;
                        s.SeatTextSlot = seatTextCfg[0].Item1 == "top" ? null : seatTextCfg[0].Item1;
                    }
                    s.SeatTextColor = ConfigStore.TryColor(seatTextCol.value, out _) ? seatTextCol.value : null;
                });
            }

            // Zemin
            {
                // Surface card. Its reader writes every value unconditionally, including the
                // default chips, unlike the null-for-default pattern used in the stands reader.
                var card = Card(_left, "ZEMİN");
                var c = new ScrollView(); c.style.flexGrow = 1;
                card.Add(c);
                string surface = p.Surface ?? "natural";
                c.Add(Caption("Zemin tipi"));
                c.Add(Chips(new[] { ("Çim", "natural"), ("Hibrit çim", "hybrid"), ("Suni çim", "artificial"), ("Seyrek çim", "sparse"), ("Köy sahası", "village"), ("Toprak", "dirt") }, surface, v => surface = v));
                var heat = Switch(c, "Alttan ısıtma (kar/don yok, çıplak alan az)", p.Heating);
                // Wear ranges from 0 to 200 percent and line width from 60 to 160 percent. Both
                // show 100 when unset.
                var wear = IntSlider("Aşınma %", 0, 200, p.Wear ?? 100);
                c.Add(wear);
                var tint = ColorRow(c, "Çim tonu", p.GrassTint, "canlı");
                var lineC = ColorRow(c, "Çizgi rengi", p.LineColor, "canlı");
                var lineW = IntSlider("Çizgi kalınlığı %", 60, 160, p.LineWidth ?? 100);
                c.Add(lineW);
                string surround = p.Surround ?? "grass";
                c.Add(Caption("Saha kenarı (saha ile tribün arası)"));
                c.Add(Chips(new[] { ("Çim", "grass"), ("Koşu pisti", "track"), ("Kırmızı tartan", "red"), ("Mavi tartan", "blue"), ("Beton", "grey"), ("Koyu yeşil", "green") }, surround, v => surround = v));
                string lineStyle = p.LineStyle ?? "normal";
                c.Add(Caption("Çizgi stili"));
                c.Add(Chips(new[] { ("Keskin", "sharp"), ("Normal", "normal"), ("Tebeşir (silik)", "chalk") }, lineStyle, v => lineStyle = v));
                _readers.Add(() => { p.Surface = surface; p.Heating = heat.value; p.Wear = wear.value; p.GrassTint = tint.value; p.LineColor = lineC.value; p.LineWidth = lineW.value; p.Surround = surround; p.LineStyle = lineStyle; });
            }

            // Çatı
            {
                // Roof and lighting card. Its reader is registered after the stands reader, so
                // when the "all roofs" switch was flipped, its value replaces the per-stand
                // choices on all eight slots; otherwise the per-stand choices stay.
                var card = Card(_left, "ÇATI & IŞIK");
                var c = new ScrollView(); c.style.flexGrow = 1;
                card.Add(c);
                // The "all roofs" switch starts on unless some existing slot has `Roof` explicitly
                // false.
                bool allRoofs = new[] { "top", "bottom", "left", "right", "topLeft", "topRight", "bottomLeft", "bottomRight" }
                    .All(k => !s.Slots.TryGetValue(k, out var so) || so?.Roof != false);
                var roofAll = Switch(c, "Tüm tribünlere çatı", allRoofs);
                var roofCol = ColorRow(c, "Çatı rengi", s.RoofColor);
                c.Add(Caption("Çatı yazısı (ör. stad adı)"));
                var roofText = new TextField { value = s.RoofText ?? "" };
                Input(roofText);
                c.Add(roofText);
                var curClub = ClubDirectory.ByKey(Key);
                // The stadium name comes from the selected club, or from the registry record when
                // the key is numeric. Without a name, no button is shown.
                string stadName = curClub?.Stadium ?? (int.TryParse(Key, out var sidN) ? StadiumRegistry.Get(sidN)?.Name : null);
                if (!string.IsNullOrEmpty(stadName))
                    c.Add(Ghost("Stad adını kullan", () => { Snapshot(); roofText.value = stadName;
                        // The controls are read first, then the old roof-text settings are copied
                        // before `s` is changed, so `LiveRebuildRoofText` receives both the old and
                        // the new state.
                        var oldLive = new StandsConfig { RoofText = s.RoofText, RoofTextSlot = s.RoofTextSlot, RoofTextColor = s.RoofTextColor, RoofTextMode = s.RoofTextMode, RoofLogo = s.RoofLogo };
                        s.RoofText = stadName;
                        // When unset, the slot and colour get defaults ("top,bottom" and white),
                        // and any roof logo is cleared. The cards are redrawn from `s`, so the
                        // readers keep these values and the next LiveSave writes them. The live
                        // call runs at once, and `GoLiveIfMatch` follows only if it returns true.
                        if (string.IsNullOrEmpty(s.RoofTextSlot)) s.RoofTextSlot = "top,bottom";
                        if (string.IsNullOrEmpty(s.RoofTextColor)) s.RoofTextColor = "#FFFFFF";
                        s.RoofLogo = null;
                        Rebuild(_work); _lastJson = null;
                        if (StadiumController.LiveRebuildRoofText(oldLive, s, _work)) GoLiveIfMatch(); }));
                // Yazının nerede duracağı: çatı önü / çatı / dev
                string roofMode = (s.RoofTextMode == "roof" || s.RoofTextMode == "giant") ? s.RoofTextMode : "front";
                c.Add(Chips(new[] { ("Çatı önüne (Old Trafford)", "front"), ("Çatının üstüne", "roof"), ("Dev yazı (kuşbakışı)", "giant") }, roofMode, v => roofMode = v));

                string roofLogo = s.RoofLogo ?? "";
                string adsDir = Path.Combine(Plugin.DataDir, "ads");
                var logos = new List<(string, string)> { ("Logo yok", "") };
                // Up to twelve PNG or JPG files from the ads folder become logo chips, keyed by
                // file name with extension. Any file-system error is swallowed, leaving only the
                // "no logo" chip.
                try
                {
                    foreach (var f in Directory.GetFiles(adsDir).Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)).Take(12))
                        logos.Add((Path.GetFileNameWithoutExtension(f), Path.GetFileName(f)));
                } catch { }
                c.Add(Caption("Dev yazının önündeki logo"));
                c.Add(Chips(logos.ToArray(), roofLogo, v => roofLogo = v));

                string roofSlot = s.RoofTextSlot ?? "top";
                c.Add(Caption("Yazının olacağı tribün"));
                c.Add(Chips(new[] { ("Ana tribün", "top"), ("Karşı tribün", "bottom"), ("İkisi", "top,bottom"), ("Kale arkaları", "left,right") }, roofSlot, v => roofSlot = v));
                var roofFg = ColorRow(c, "Yazı rengi", s.RoofTextColor ?? "#FFFFFF");

                _work.Lighting ??= new LightingConfig();
                var li = _work.Lighting;
                c.Add(Caption("Işıklandırma (maçta)"));
                // Lighting values equal to the default (the "game" colour temperature or 100 %)
                // are saved as null, so only deviations are stored.
                string kelvin = li.Kelvin?.ToString() ?? "game";
                c.Add(Caption("Projektör ışık tonu (sahaya vuran beyaz ışık)"));
                c.Add(Chips(new[] { ("Oyun", "game"), ("Sıcak 3000K", "3000"), ("Doğal 4200K", "4200"), ("Gün ışığı 5600K", "5600"), ("Soğuk 6500K", "6500"), ("Buz 8000K", "8000") }, kelvin, v => kelvin = v));
                var lightInt = IntSlider("Projektör parlaklığı %", 30, 200, li.Intensity ?? 100);
                c.Add(lightInt);
                var sunInt = IntSlider("Güneş / gökyüzü %", 30, 200, li.Sun ?? 100);
                c.Add(sunInt);

                _readers.Add(() =>
                {
                    if (roofAll.value != allRoofs)
                        foreach (string k in new[] { "top", "bottom", "left", "right", "topLeft", "topRight", "bottomLeft", "bottomRight" })
                            Slot(s, k).Roof = roofAll.value;
                    s.RoofText = string.IsNullOrWhiteSpace(roofText.value) ? null : roofText.value.Trim();
                    s.RoofLogo = string.IsNullOrWhiteSpace(roofLogo) ? null : roofLogo;
                    s.RoofTextSlot = roofSlot == "top" ? null : roofSlot;
                    s.RoofColor = roofCol.value;
                    s.RoofTextColor = !string.IsNullOrEmpty(roofFg.value) ? roofFg.value : null;
                    s.RoofTextMode = roofMode == "front" ? null : roofMode;
                    li.Kelvin = kelvin == "game" ? null : int.Parse(kelvin);
                    li.Intensity = lightInt.value == 100 ? null : lightInt.value;
                    li.Sun = sunInt.value == 100 ? null : sunInt.value;
                });
            }

            // Panolar
            var a = _work.Ads;
            {
                // LED boards card. Each group of controls registers its own reader.
                var c = Scroll(Card(_right, "LED PANOLAR"));
                var on = Switch(c, "LED panolar", a.Enabled);
                var ps = Switch(c, "Saha kenarı", a.Pitchside);
                var st = Switch(c, "Tribün arası tabelalar", a.Stands);
                var dots = Switch(c, "LED nokta görünümü", a.LedDots);
                var nextM = Switch(c, "Sonraki maç bilgisi", a.NextMatch);
                _readers.Add(() => { a.Enabled = on.value; a.Pitchside = ps.value; a.Stands = st.value; a.LedDots = dots.value; a.NextMatch = nextM.value; });
                // A null or legacy "cups" value shows as "auto", and "auto" is written back as
                // null.
                string gameAds = a.GameAds == null || a.GameAds == "cups" ? "auto" : a.GameAds;
                c.Add(Caption("Oyunun reklamları (kulüp sponsorları, UCL/UEL panoları)"));
                c.Add(Chips(new[] { ("Otomatik", "auto"), ("Sadece kupalarda", "cupsonly"), ("Her zaman karışık", "always"), ("Hiç", "never") }, gameAds, v => gameAds = v));
                _readers.Add(() => a.GameAds = gameAds == "auto" ? null : gameAds);
                // `Variety` is rounded up to a group count. Values of 1 or less give "1", 2 gives
                // "2", anything higher gives "4". Example: a stored 3 shows as "4" and is saved as
                // 4.
                string sync = a.Variety <= 1 ? "1" : a.Variety <= 2 ? "2" : "4";
                c.Add(Caption("Panolar"));
                c.Add(Chips(new[] { ("Hepsi senkron", "1"), ("2 grup", "2"), ("4 grup", "4") }, sync, v => sync = v));
                string trans = a.Transition ?? "mix";
                c.Add(Caption("Geçiş animasyonu"));
                c.Add(Chips(new[] { ("Karışık", "mix"), ("Yukarıdan", "down"), ("Aşağıdan", "up"), ("Sağdan", "left"), ("Soldan", "right"), ("Solma", "fade"), ("Yok", "none") }, trans, v => trans = v));
                // Content time is cast to int for the 2–20 second slider, so any fraction of the
                // stored value is dropped when it is written back.
                var secs = IntSlider("İçerik süresi (sn)", 2, 20, (int)a.Seconds);
                c.Add(secs);
                string cb = a.CentreBoard ?? "auto";
                c.Add(Caption("Ortadaki sabit pano (yayın tarafı)"));
                c.Add(Chips(new[] { ("Otomatik", "auto"), ("Lig adı (mod)", "league"), ("Oyunun panosu", "game") }, cb, v => cb = v));
                _readers.Add(() => { a.CentreBoard = cb; a.Variety = int.Parse(sync); a.Transition = trans; a.Seconds = secs.value; });
                string bl = a.BoardLayout ?? "split";
                c.Add(Caption("Pano düzeni"));
                c.Add(Chips(new[] { ("Tam pano", "full"), ("Bölünmüş", "split"), ("İkisi sırayla", "mixed") }, bl, v => bl = v));
                c.Add(Wrapped(Lbl("Bölünmüşte yan yana logo sayısı Logolar sayfasından seçilir. Önizleme seçtiğin düzeni gösterir.", 10, Muted, false)));
                _readers.Add(() => a.BoardLayout = bl);
                c.Add(Caption("Pano sırası"));
                var orderBox = new VisualElement();
                orderBox.style.flexShrink = 0;
                c.Add(orderBox);
                // `order` is the editable copy of `Order`, and the up, down and remove buttons
                // mutate it in place.
                List<string> order = (a.Order ?? Array.Empty<string>()).ToList();
                // Redraws the order rows from `order` and appends the add row. Every swap, removal
                // or addition calls it again, so rows always match list positions.
                void BuildOrder()
                {
                    orderBox.Clear();
                    for (int i = 0; i < order.Count; i++)
                    {
                        // The loop index is copied so each row's closures keep their own position.
                        int idx = i;
                        // Known keys get Turkish names, and unknown keys are shown raw. `texts`,
                        // `logo` and `logos` have names here but no entry in the add list, so they
                        // only appear when the stored order already contains them.
                        string nm = order[idx] switch { "board" => "Pano (pano düzenine göre)", "goals" => "Golcüler", "titles" => "Şampiyonluklar", "league" => "Ligdeki durum", "form" => "Son maçlar / puan tablosu", "talk" => "Maç sonu sözleri", "upset" => "Sürpriz sonuç", "poll" => "Oylama sonuçları", "milestone" => "Dönüm noktası", "clock" => "Canlı saat", "scores" => "Diğer maçların skorları", "next" => "Sonraki maç", "texts" => "Metinler", "logo" => "Bir logo (kendi başına)", "logos" => "Logo bloğu (yan yana sponsorların)", _ => order[idx] };
                        var row = Row(); row.style.marginTop = Px(4);
                        void Swap(int j){ (order[idx], order[j]) = (order[j], order[idx]); BuildOrder(); }
                        row.Add(Ghost("▲", () => { if (idx > 0) Swap(idx-1); }));
                        row.Add(Ghost("▼", () => { if (idx < order.Count-1) Swap(idx+1); }));
                        row.Add(Ghost("✕", () => { order.RemoveAt(idx); BuildOrder(); }));
                        row.Add(Lbl(nm, 11, Text));
                        orderBox.Add(row);
                    }
                    var pick = new[] { ("Sırala · Pano", "board"), ("Sırala · Golcüler", "goals"), ("Sırala · Şampiyonluklar", "titles"), ("Sırala · Ligdeki durum", "league"), ("Sırala · Son maçlar / puan tablosu", "form"), ("Sırala · Maç sonu sözleri", "talk"), ("Sırala · Sürpriz sonuç", "upset"), ("Sırala · Oylama", "poll"), ("Sırala · Dönüm noktası", "milestone"), ("Sırala · Saat", "clock"), ("Sırala · Diğer maçlar", "scores"), ("Sırala · Sonraki maç", "next") };
                    var addRow = Row(); addRow.style.marginTop = Px(6);
                    // `PopupField` needs an Il2Cpp list, so the labels are copied into one. The
                    // add button maps the popup's index back to the key in `pick`.
                    var choices = new Il2CppSystem.Collections.Generic.List<string>();
                    foreach (var x in pick) choices.Add(x.Item1);
                    var dd = new PopupField<string>(choices, 0);
                    dd.style.width = Px(200);
                    addRow.Add(dd); addRow.Add(Ghost("+ Ekle", () => { order.Add(pick[dd.index].Item2); BuildOrder(); }));
                    orderBox.Add(addRow);
                }
                BuildOrder();
                c.Add(Ghost("Listeyi yenile", BuildOrder));
                // An empty order is saved as null rather than an empty array.
                _readers.Add(() => { a.Order = order.Count == 0 ? null : order.ToArray(); });
            }

            // Yazılar
            {
                var card = Card(_right, "YAZILAR");
                var c = new ScrollView(); c.style.flexGrow = 1;
                card.Add(c);
                c.Add(Caption("Yazılar  ·  her satır bir içerik, sınırsız"));
                // Each line of the multiline field is one text. The reader trims every line and
                // drops blank ones.
                var texts = new TextField { multiline = true, value = string.Join("\n", a.Texts ?? Array.Empty<string>()) };
                Input(texts);
                texts.style.minHeight = Px(90);
                c.Add(texts);
                string font = a.Font ?? "sport";
                // Font names no longer offered ("classic", "bold", "narrow", "wide") show as
                // "sport" and are saved as "sport".
                font = font == "classic" || font == "bold" || font == "narrow" || font == "wide" ? "sport" : font;
                c.Add(Caption("Font"));
                c.Add(Chips(new[] { ("Spor", "sport"), ("Dar", "condensed"), ("Impact", "impact"), ("Kalın", "black"), ("Klasik LED", "dot") }, font, v => font = v));
                var txtCol = ColorRow(c, "Yazı rengi", a.TextColor ?? "#FFFFFF");
                var panelCol = ColorRow(c, "Pano arka planı", a.Background ?? "#000000");
                _readers.Add(() => { a.Texts = texts.value.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray(); a.Font = font; a.TextColor = txtCol.value; a.Background = panelCol.value; });
            }

            // Logolar
            List<string> files;
            {
                var c = Card(_right, "LOGOLAR");
                c.Add(Caption("Her logo: arka plan, boyut · 'Her arada' = sabit sponsor"));
                // `SideBySide` is clamped to 1–5 so one chip is always selected.
                string sideBy = Math.Clamp(a.SideBySide, 1, 5).ToString();
                c.Add(Caption("Panoda yan yana logo"));
                c.Add(Chips(new[] { ("1", "1"), ("2", "2"), ("3", "3"), ("4", "4"), ("5", "5") }, sideBy, v => { sideBy = v; }));
                _readers.Add(() => { a.SideBySide = int.Parse(sideBy); });

                var pinned = new HashSet<string>(a.Pinned ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                var pinSw = new List<(string, Sw)>();
                var scroll = new ScrollView(); scroll.style.flexGrow = 1;
                c.Add(scroll);
                // Club sponsors are shown only when `SponsorClubFor` finds a club for the key. A
                // club with known sponsors writes `SponsorClub` and `SponsorNames` into `_work`
                // right away, during the build.
                string sponsorClubKey = SponsorClubFor(Key);
                if (sponsorClubKey != null)
                {
                    var club = SponsorData.Get(sponsorClubKey);
                    if (club != null && club.Sponsors.Count > 0) { a.SponsorClub = sponsorClubKey; a.SponsorNames = club.Sponsors.ToArray(); }
                    scroll.Add(Caption("Kulübün sponsorları · " + sponsorClubKey));
                    // A null club shows a searching message, and a club with no sponsors shows
                    // "none recorded". Neither case registers a reader, so `SponsorsOff` stays
                    // untouched.
                    if (club == null) scroll.Add(Wrapped(Lbl("Sponsorlar Wikidata'da aranıyor…", 11, Muted, false)));
                    else if (club.Sponsors.Count == 0) scroll.Add(Wrapped(Lbl("Kayıtlı sponsor yok.", 11, Muted, false)));
                    else
                    {
                        var off = new HashSet<string>(a.SponsorsOff ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                        var spSw = new List<(string, Sw)>();
                        foreach (var sp in club.Sponsors)
                        {
                            string spFile = SponsorLibrary.Find(sp);
                            if (spFile != null) scroll.Add(Thumb(SponsorLibrary.FullPath(spFile)));
                            // Sponsors without a library file are labelled as shown as text. A
                            // switch is on unless its name is in `SponsorsOff`, compared
                            // case-insensitively.
                            spSw.Add((sp, Switch(scroll, spFile != null ? sp : sp + "  (logo yok: yazı olarak)", !off.Contains(sp))));
                        }
                        _readers.Add(() => { a.SponsorsOff = spSw.Where(x => !x.Item2.value).Select(x => x.Item1).ToArray(); });
                    }
                }
                scroll.Add(Caption("Logo kütüphanesi · tüm kulüpler (ads/library)"));
                var libRow = Row(); libRow.Add(Ghost("Klasörü aç", () => OpenFolder(SponsorLibrary.Dir))); scroll.Add(libRow);
                var libFiles = SponsorLibrary.Files();
                var libSel = new HashSet<string>(a.Library ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                var libSw = new List<(string, Sw)>();
                if (libFiles.Count == 0) scroll.Add(Wrapped(Lbl("Kütüphane boş.", 11, Muted, false)));
                // Only the first 80 library files get switches. The reader saves only switched-on
                // files from those 80 into `Library`.
                foreach (var lf in libFiles.Take(80))
                {
                    scroll.Add(Thumb(SponsorLibrary.FullPath(lf)));
                    libSw.Add((lf, Switch(scroll, Path.GetFileNameWithoutExtension(lf), libSel.Contains(lf))));
                }
                _readers.Add(() => { a.Library = libSw.Where(x => x.Item2.value).Select(x => x.Item1).ToArray(); });

                scroll.Add(Caption("Kendi logoların"));
                a.LogoScales ??= new Dictionary<string, int>();
                var logoScale = new Dictionary<string, SliderInt>();
                // The "Takım" background colour is the record's home colour, then the stand seat
                // colour, then a fixed red.
                string homeBg = selRec0?.HomeBg ?? _work.Stands?.SeatColor ?? "#C8102E";
                a.LogoBackgrounds ??= new Dictionary<string, string>();
                // Background choices are edited in a copy, which the reader writes back whole.
                var logoBg = new Dictionary<string, string>(a.LogoBackgrounds);
                string adsDir = Path.Combine(Plugin.DataDir, "ads");
                Directory.CreateDirectory(adsDir);
                // The folder is created first, so listing the files can't fail on a missing
                // folder. `files` is sorted and reused by the dugout badge chips further down.
                files = Directory.GetFiles(adsDir).Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)).Select(Path.GetFileName).OrderBy(x => x).ToList();
                // With no saved `Logos`, every file in the folder starts switched on.
                var sel = a.Logos == null || a.Logos.Length == 0 ? new HashSet<string>(files) : new HashSet<string>(a.Logos);
                var logoSw = new List<(string, Sw)>();
                // `_selLogo` survives rebuilds, and falls back to the first file when its file is
                // gone.
                if (_selLogo == null || !files.Contains(_selLogo)) _selLogo = files.FirstOrDefault();
                var logoRows = new List<(string, VisualElement, VisualElement)>();
                if (files.Count > 0) scroll.Add(Wrapped(Lbl("Düzenlemek istediğin logonun önizlemesine tıkla.", 11, Muted, false)));
                foreach (string file in files)
                {
                    string full = Path.Combine(adsDir, file);
                    var row = new VisualElement(); Radius(row, 10); Pad(row, 8, 8);
                    row.style.marginTop = Px(6);
                    row.style.flexShrink = 0;

                    var head = Row();
                    var thumbBtn = new Button { text = "" };
                    Pad(thumbBtn, 0, 0); Radius(thumbBtn, 6);
                    Bg(thumbBtn, new Color(0, 0, 0, 0)); Border(thumbBtn, new Color(0, 0, 0, 0), 0);
                    thumbBtn.style.marginLeft = Px(0); thumbBtn.style.marginRight = Px(8);
                    thumbBtn.style.marginTop = Px(0); thumbBtn.style.marginBottom = Px(0);
                    // `cur` is this row's background key. It defaults to "auto" and changes
                    // through the background chips.
                    string cur = logoBg.TryGetValue(file, out string bg) ? bg : "auto";
                    thumbBtn.Add(ImageBox(full, 96, 34, LogoBackgroundColour(cur), 1f));
                    head.Add(thumbBtn);
                    var nameCell = new VisualElement(); nameCell.style.flexGrow = 1;
                    head.Add(nameCell);
                    row.Add(head);
                    logoSw.Add((file, Switch(nameCell, Path.GetFileNameWithoutExtension(file), sel.Contains(file))));

                    var bigSlot = new VisualElement(); bigSlot.style.marginTop = Px(8); row.Add(bigSlot);
                    var big = new VisualElement(); big.style.flexShrink = 0; bigSlot.Add(big);
                    int curZoom = a.LogoScales.TryGetValue(file, out int zz) ? zz : 100;
                    // Redraws the large preview at the given background and zoom, where a percent
                    // of 100 means a scale of 1.
                    void Preview(string bgKey, int pct)
                    {
                        big.Clear();
                        big.Add(ImageBox(full, 2048, 220, LogoBackgroundColour(bgKey), pct / 100f));
                    }
                    Preview(cur, curZoom);
                    pinSw.Add((file, Switch(bigSlot, "Her arada göster (sabit sponsor)", pinned.Contains(file))));

                    bigSlot.Add(Caption("Arka plan"));
                    var opts = new List<(string, string)> { ("Otomatik", "auto"), ("Yok", "none"), ("Beyaz", "#FFFFFF"), ("Siyah", "#000000"), ("Takım", homeBg) };
                    // A custom hex background not among the presets gets its own chip, so it stays
                    // selectable.
                    if (cur.StartsWith("#") && opts.All(o => o.Item2 != cur)) opts.Add((cur, cur));
                    SliderInt zoom = null;
                    // `zoom` is assigned after the chips are created. The callback reads it
                    // through `zoom?.value` and keeps the previous zoom while it is null.
                    bigSlot.Add(Chips(opts.ToArray(), cur, v => { cur = v; logoBg[file] = v; curZoom = zoom?.value ?? curZoom; Preview(cur, curZoom); }));
                    zoom = IntSlider("Boyut %", 40, 300, curZoom);
                    zoom.style.marginBottom = Px(4);
                    bigSlot.Add(zoom);
                    bigSlot.Add(Ghost("Önizlemeyi güncelle", () => { curZoom = zoom.value; Preview(cur, curZoom); }));
                    logoScale[file] = zoom;
                    // `_logoZoom` points to the shared slider dictionary. Every row assigns the
                    // same object.
                    _logoZoom = logoScale;
                    var acts = Row(); acts.style.flexWrap = Wrap.Wrap;
                    // Placement drops any logo the live boards hold, then toggles this file's hold
                    // (ToggleHold rebuilds from `_work` so the button label shows the change).
                    acts.Add(Ghost(LedPreview.Holding == file ? "✓ Konumlanıyor" : "Konumla", () => { StadiumController.DropHolding(); ToggleHold(file); }));
                    // Centring removes the file's saved offset and clears it on the live boards.
                    // Nothing is cleared when there was no offset.
                    acts.Add(Ghost("Ortala", () => { if (_work.Ads.LogoOffsets?.Remove(file) == true) StadiumController.LiveSetLogoMark(file, null); Status(Loc.T("Ortaya dönecek.")); }));
                    // DeleteLogo moves the file to ads/silinen and drops every reference to it. The
                    // cached image is dropped and another file is selected before its rebuild.
                    acts.Add(Danger("Sil", () => { _thumbs.Remove(full); _thumbRT.Remove(full); _selLogo = files.FirstOrDefault(f => f != file); DeleteLogo(adsDir, file); }));
                    bigSlot.Add(acts);
                    // Clicking a thumbnail only changes the selection and toggles row visibility,
                    // with no rebuild.
                    thumbBtn.clicked += new Action(() => { _selLogo = file; ShowSelected(); });
                    logoRows.Add((file, row, bigSlot));
                    scroll.Add(row);
                }
                _readers.Add(() =>
                {
                    // Logos and pinned entries are replaced with the switched-on files. Zoom
                    // values are merged into `LogoScales`, so entries for files no longer listed
                    // are kept.
                    a.Logos = logoSw.Where(x => x.Item2.value).Select(x => x.Item1).ToArray();
                    a.Pinned = pinSw.Where(x => x.Item2.value).Select(x => x.Item1).ToArray();
                    foreach (var kv in logoScale) a.LogoScales[kv.Key] = kv.Value.value;
                    a.LogoBackgrounds = new Dictionary<string, string>(logoBg);
                });
                ShowSelected();
                // The game's file dialog picks a file; AddLogo copies it into ads/ and lists it.
                scroll.Add(Ghost("+  Logo ekle…", () => AddLogo(adsDir)));

                // Kulüp sponsorları
                var builtIn = BuiltInSponsors.Files();
                if (builtIn.Count > 0)
                    scroll.Add(Wrapped(Lbl("Mod içinde sabit sponsor: " + string.Join(", ", builtIn.Select(b => Path.GetFileNameWithoutExtension(b.Item1))) + " (maçta 3 kez)", 11, Muted, false)));
                scroll.Add(Caption("Kulüp sponsorları (oyundan, otomatik)"));
                // Game sponsor images come from `GameAdCache` for the preview team. Each one gets
                // an index-based switch, and `ClubAdsOff` stores the indices switched off, so it
                // follows the cache's order.
                var ads = GameAdCache.Get(PreviewTeamId());
                if (ads == null || ads.Count == 0)
                    scroll.Add(Wrapped(Lbl("İlk maçtan sonra otomatik eklenir.", 11, Muted, false)));
                else
                {
                    var off = new HashSet<int>(a.ClubAdsOff ?? Array.Empty<int>());
                    var adSw = new List<(int, Sw)>();
                    for (int i = 0; i < ads.Count; i++)
                    {
                        var box = new VisualElement();
                        Size(box, 320, 40); Radius(box, 4); box.style.marginTop = Px(6);
                        box.style.backgroundImage = new StyleBackground(ads[i]);
                        scroll.Add(box);
                        adSw.Add((i, Switch(scroll, $"Sponsor {i + 1}", !off.Contains(i))));
                    }
                    _readers.Add(() => { a.ClubAdsOff = adSw.Where(x => !x.Item2.value).Select(x => x.Item1).ToArray(); });
                }

                // Shows the editor section only for the selected logo's row, and highlights that
                // row. Every other row shows just its header.
                void ShowSelected()
                {
                    foreach (var (lf, lrow, lslot) in logoRows)
                    {
                        bool isSel = lf == _selLogo;
                        lslot.style.display = Display(isSel);
                        Bg(lrow, isSel ? Surface : new Color(0, 0, 0, 0));
                    }
                }
            }

            // Gol ani
            {
                var c = Scroll(Card(_right, "GOL ANI"));
                // Effects settings are created if missing. Their reader writes the three switches
                // back unconditionally.
                _work.Effects ??= new EffectsConfig();
                var fx = _work.Effects;
                var fxConf = Switch(c, "Golde konfeti (ev sahibi)", fx.Confetti);
                var fxShow = Switch(c, "Maç öncesi ışık şovu", fx.LightShow);
                var fxFire = Switch(c, "Galibiyette havai fişek (şampiyonlukta iki kat)", fx.Fireworks);
                // The test calls the controller directly and writes no setting.
                c.Add(Ghost("Havai fişeği dene (maçta)", () => { StadiumController.TestFireworks(); Status("Havai fişek: maç ekranındaysan statın üstünde."); }));
                _readers.Add(() => { fx.Confetti = fxConf.value; fx.LightShow = fxShow.value; fx.Fireworks = fxFire.value; });
                bool goalOn = a.Goal.Enabled;
                var gOn = Switch(c, "Golde panolarda animasyon", goalOn);
                // An empty text, "GOOOOL" or "auto" shows as "Otomatik". The "GOOOOL" chip's value
                // has an exclamation mark, so an old "GOOOOL" setting isn't matched to that chip.
                string word = string.IsNullOrWhiteSpace(a.Goal.Text) || a.Goal.Text == "GOOOOL" || a.Goal.Text == "auto" ? "auto" : a.Goal.Text;
                c.Add(Caption($"Gol yazısı · otomatik: {GoalWords.Auto} ({ClubDirectory.User.Nation ?? "ülke okunuyor"})"));
                var gOpts = new List<(string, string)> { ("Otomatik", "auto"), ("GOOOOL", "GOOOOL!"), ("GOAL", "GOAL"), ("TOR", "TOR"), ("BUT", "BUT"), ("GOLO", "GOLO") };
                // A custom goal word gets its own chip so it stays selected.
                if (gOpts.All(o => o.Item2 != word)) gOpts.Add((word, word));
                c.Add(Chips(gOpts.ToArray(), word, v => word = v));
                var gSecs = IntSlider("Süre (sn)", 6, 30, (int)a.Goal.Seconds);
                c.Add(gSecs);
                c.Add(Caption("Slogan · ev sahibi golünün sonunda takım renklerinde"));
                var sloganF = new TextField { value = a.Goal.Slogan ?? "" };
                Input(sloganF);
                c.Add(sloganF);
                var lineup = Switch(c, "Maç önü kadro (numara + isim)", a.Lineup);
                var subsW = Switch(c, "Oyuncu değişiklikleri", a.Subs);

                // The dugout card is built inside the goal section and placed in the right column
                // after it.
                var d = _work.Dugouts;
                var dug = Card(_right, "YEDEK KULÜBESİ");
                // Each seat colour comes from its position in `SeatColors`, with null when that
                // position doesn't exist. The reader always writes a two-element array back.
                var d1 = ColorRow(dug, "Koltuk rengi 1", d.SeatColors?.ElementAtOrDefault(0));
                var d2 = ColorRow(dug, "Koltuk rengi 2", d.SeatColors?.ElementAtOrDefault(1));
                var dBody = ColorRow(dug, "Kulübe gövdesi", d.BodyColor);
                string dStyle = d.Style ?? "game";
                dug.Add(Caption("Kulübe tipi"));
                dug.Add(Chips(new[] { ("Oyunun kulübesi", "game"), ("Modern kavisli", "modern"), ("Kapalı kulübe", "box") }, dStyle, v => dStyle = v));
                _readers.Add(() => { d.Style = dStyle == "game" ? null : dStyle; });
                string badge = d.Badge ?? "none";
                dug.Add(Caption("Kulübe arka duvarı"));
                var badges = new List<(string, string)> { ("Yok", "none"), ("Kulüp arması", "club") };
                // Besides "none" and "club", the back wall can use one of the first six own logo
                // files listed above.
                foreach (var f in files.Take(6)) badges.Add((Path.GetFileNameWithoutExtension(f), f));
                dug.Add(Chips(badges.ToArray(), badge, v => badge = v));
                _readers.Add(() => { d.Badge = badge == "none" ? null : badge; });

                _readers.Add(() =>
                {
                    a.Goal.Enabled = gOn.value;
                    a.Goal.Slogan = sloganF.value.Trim();
                    a.Lineup = lineup.value;
                    a.Subs = subsW.value;
                    a.Goal.Seconds = gSecs.value;
                    a.Goal.Text = word;
                    d.SeatColors = new[] { d1.value, d2.value };
                    d.BodyColor = dBody.value;
                });

                FinishTabs();
            }

            // When team colours were prefilled, `_lastJson` is set to null instead of a snapshot
            // of the working config. `_prefilled` is then cleared so it affects only this rebuild.
            _lastJson = _prefilled ? null : Snapshot();
            _prefilled = false;
            RefreshSchema();
            // An empty status clears any message left from before the rebuild.
            Status("");
        }
    }
}
