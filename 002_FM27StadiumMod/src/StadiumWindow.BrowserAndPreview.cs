/*
 * Builds the stadium editor's club browser, its LED board preview and the small themed controls
 * that the editor cards are made of. RenderBrowser refills the crumb and result containers from
 * ClubDirectory on every call. It shows search hits when the search text has two or more
 * characters, and otherwise the list for the current browse level; picking a row calls Select with
 * that club's key. TickLedPreview runs repeatedly: it watches the logo zoom sliders, keeps the
 * pause label in step, reconfigures the shared LedPreview board only when the serialized ads or
 * the previewed team change, then renders and blits it into the strip. The Preview methods play
 * demo sequences on that same board, while Card, Switch, Chips and ColorRow build the inputs,
 * returning an Sw or a text field that the caller reads when saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UIElements;

namespace FM27StadiumMod;

internal static partial class StadiumWindow
{
    /// <summary>
    /// True only while the current level's list is still being fetched and nothing has arrived yet;
    /// once any entries exist they are shown even if loading continues. The league level and any
    /// unknown level never count as loading.
    /// </summary>
    static bool Loading =>
        _bLevel switch
        {
            "nations" => ClubDirectory.NationsLoading && ClubDirectory.Nations.Count == 0,
            "comps" => ClubDirectory.CompsLoading && ClubDirectory.Comps.Count == 0,
            "teams" => ClubDirectory.TeamsLoading && ClubDirectory.Teams.Count == 0,
            _ => false,
        };

    // ---- club browser ----
    private static void RenderBrowser()
    {
        // Both containers are rebuilt from scratch, so this can run again whenever the level, the
        // search text or the directory data changes.
        _crumbs.Clear();
        _results.Clear();

        // The first two crumbs are always present and jump back to the user's league and to the
        // nation list.
        _crumbs.Add(Ghost("Kendi ligim", () => Browse("league", null)));
        _crumbs.Add(Ghost("Ülkeler", () => Browse("nations", null)));

        // A nation crumb appears only below the nation level (on the comps and teams levels) and
        // only once a nation has been picked.
        if (_bLevel != "nations" && _bLevel != "league" && _bNation != null)
            _crumbs.Add(Ghost(_bNation.Name ?? "…", () => Browse("comps", _bNation)));

        void Msg(string t)
        {
            _results.Add(Lbl(t, 11, Muted));
        }

        if (_bLevel == "teams" && _bComp != null)
            _crumbs.Add(Lbl("›  " + (_bComp.Name ?? "…"), 11, Muted, true));

        // The retry row appears only after six seconds of unscaled time since _browseStart with
        // the level still empty and loading. Retrying restarts the directory and re-browses the
        // same level, passing the competition on the teams level and the nation otherwise; a null
        // level falls back to comps.
        if (Loading && UnityEngine.Time.unscaledTime - _browseStart > 6f)
        {
            Msg("Oyundan liste gelmedi.");
            _results.Add(
                ListButton(
                    "Yeniden dene",
                    () =>
                    {
                        ClubDirectory.Restart();
                        Browse(_bLevel ?? "comps", _bLevel == "teams" ? _bComp : _bNation);
                    },
                    false
                )
            );
        }

        // Typing two or more characters lists the matching clubs from the game's
        // club database instead of the current level.
        if ((_searchText ?? "").Trim().Length >= 2)
        {
            // Search is capped at 40 hits. An empty result while the directory is still searching
            // shows a wait message instead of a no-match message, and the return below keeps the
            // level list out of the results while a search is active.
            var hits = ClubDirectory.Search(_searchText.Trim(), 40);
            if (hits.Count == 0)
                Msg(ClubDirectory.Searching ? "Oyunun veritabanında aranıyor…" : "Eşleşen takım yok.");
            foreach (var c in hits)
            {
                // The key is held per row so that each button's click selects its own club, and
                // the row is highlighted when its key equals the entry being edited. Capacity is
                // shown with group separators only when positive; for example, 52000 appears as
                // (52,000) under an en-US culture.
                var k = c.Key;
                var stadium = c.Stadium ?? "?";
                var cap = c.Capacity > 0 ? $"  ({c.Capacity:N0})" : "";
                _results.Add(ListButton(c.Name + "   ·   " + stadium + cap, () => Select(k), k == Key));
            }
            return;
        }

        switch (_bLevel)
        {
            case "league":
                // An empty league list is always reported as still being read; this level has no
                // separate failure message.
                var mine = ClubDirectory.LeagueClubs();
                if (mine.Count == 0)
                {
                    Msg("Lig takımları oyundan okunuyor…");
                    break;
                }

                // The heading is the user's division name, or a translated default when the
                // division is null.
                _results.Add(Lbl(ClubDirectory.User.Division ?? Loc.T("Kendi ligim"), 11, Muted, true));
                foreach (var c in mine)
                {
                    var k = c.Key;
                    var stadium = c.Stadium ?? "?";
                    var cap = c.Capacity > 0 ? $"  ({c.Capacity:N0})" : "";
                    _results.Add(ListButton(c.Name + "   ·   " + stadium + cap, () => Select(k), k == Key));
                }

                Msg("Başka bir takım için yukarıdaki kutuya adını yaz.");
                break;

            case "nations":
                if (ClubDirectory.Nations.Count == 0)
                {
                    Msg(ClubDirectory.NationsLoading ? "Ülkeler oyundan okunuyor…" : "Ülke listesi alınamadı.");
                    break;
                }

                // Nations with a null name are dropped and the rest are sorted with the current
                // culture's string order, so the list follows the player's locale.
                foreach (
                    var n in ClubDirectory.Nations.Where(x => x.Name != null).OrderBy(x => x.Name, StringComparer.CurrentCulture)
                )
                {
                    var e = n;
                    _results.Add(ListButton(e.Name, () => Browse("comps", e), false));
                }
                break;

            case "comps":
                if (ClubDirectory.Comps.Count == 0)
                {
                    Msg(ClubDirectory.CompsLoading ? "Ligler oyundan okunuyor…" : "Bu ülke için lig bulunamadı.");
                    break;
                }

                // Competitions keep the directory's own order; only null-named ones are skipped.
                foreach (var c in ClubDirectory.Comps.Where(x => x.Name != null))
                {
                    var e = c;
                    _results.Add(ListButton(e.Name, () => Browse("teams", e), false));
                }
                break;

            case "teams":
                if (ClubDirectory.Teams.Count == 0)
                {
                    Msg(ClubDirectory.TeamsLoading ? "Takımlar oyundan okunuyor…" : "Bu ligde takım bulunamadı.");
                    break;
                }

                foreach (var dupe in ClubDirectory.Teams)
                {
                    // Each team is resolved to its canonical club — the same one the
                    // search hands over, so what is picked from a list is what the
                    // stadium profile names.
                    var c = ClubDirectory.Canonical(dupe);
                    // Clubs that resolve without a name or with ClubId 0 get no row, so they
                    // cannot be selected from this level.
                    if (c.Name == null || c.ClubId == 0)
                        continue;
                    var k = c.Key;
                    var stadium = c.Stadium ?? "?";
                    var cap = c.Capacity > 0 ? $"  ({c.Capacity:N0})" : "";
                    _results.Add(ListButton(c.Name + "   ·   " + stadium + cap, () => Select(k), k == Key));
                }
                break;
        }
    }

    /// <summary>
    /// Created on first use and then shared by the tick and every Preview method, so a demo started
    /// below plays on the same board that TickLedPreview renders.
    /// </summary>
    static LedBoard LedPreview => _ledPreview ?? (_ledPreview = new LedBoard(0));

    /// <summary>
    /// The team whose board the preview shows: the home team when editing the
    /// current stadium or the global entry, else the team a club key names (the
    /// one with cached game ads first), else the stadium's home team.
    /// </summary>
    static long PreviewTeamId()
    {
        // This branch applies only while CurrentStadiumId is non-zero; with no stadium loaded, the
        // "*" key falls through to the key parsing below.
        if (CurrentStadiumId != 0 && (Key == CurrentStadiumId.ToString() || Key == "*"))
            return SeatColorOverride.HomeTeamId;
        // For a club key, a team with cached game ads wins, checking svid before cid; when neither
        // is cached, svid is used unless it is 0. For example, cid 12 and svid 0 with nothing
        // cached gives 12.
        if (ClubDirectory.TryParseKey(Key, out var cid, out var svid))
            return GameAdCache.Get(svid) != null ? svid
                 : GameAdCache.Get(cid) != null ? cid
                 : (svid != 0 ? svid : cid);
        // Otherwise the key is read as a numeric stadium id and the registry record's home team is
        // returned; a non-numeric key or an unknown stadium yields 0.
        return int.TryParse(Key, out var sid) && StadiumRegistry.Get(sid) is { } rec ? rec.HomeTeamId : 0;
    }

    /// <summary>Pause holds the current frame; pressing again releases any hold.</summary>
    static void TogglePause()
    {
        // next is true only when the board is neither paused nor holding. One press pauses a
        // running board, and a press on a paused or held board clears both the pause and the hold.
        var next = !LedPreview.Paused && LedPreview.Holding == null;
        LedPreview.Paused = next;
        if (!next)
            LedPreview.Hold(null);
        if (_pauseBtn != null)
            _pauseBtn.text = Loc.T(next ? "Oynat" : "Durdur");
    }

    static void TickLedPreview()
    {
        // Watch the zoom sliders directly (every 150 ms): a changed value holds the
        // board on that logo so the change can be seen.
        if (_logoZoom != null && UnityEngine.Time.unscaledTime > _zoomCheck)
        {
            _zoomCheck = UnityEngine.Time.unscaledTime + 0.15f;
            foreach (var (key, s) in _logoZoom)
                if (s != null)
                {
                    // A slider seen for the first time only has its value recorded, so building
                    // the sliders never freezes the board; only a later change triggers the hold.
                    if (_zoomSeen.TryGetValue(key, out var was) && was != s.value)
                        LedPreview.Hold(key);
                    _zoomSeen[key] = s.value;
                }
        }

        if (_pauseBtn != null)
        {
            // Keep the label honest about whether the board is actually being held still.
            var want = Loc.T(LedPreview.Paused || LedPreview.Holding != null ? "Oynat" : "Durdur");
            // The text is written only when it differs, which also corrects the label when a hold
            // starts or ends through the zoom sliders rather than through the button.
            if (_pauseBtn.text != want)
                _pauseBtn.text = want;
        }

        // Without a working copy holding ads, nothing is rendered and the strip keeps its last
        // frame.
        if (_work?.Ads == null)
            return;
        // Any failure is logged as a warning and _ledPreviewJson is cleared, which forces a full
        // reconfigure on the next tick.
        try
        {
            // The working copy's ads serialized: the board is re-configured only
            // when they or the previewed team change.
            var json = System.Text.Json.JsonSerializer.Serialize(_work.Ads);

            // Comparing the serialized text catches any edit inside the ads, including nested
            // settings, without tracking individual fields; a change of the previewed team alone
            // also reconfigures.
            var viewed = PreviewTeamId();
            if (json != _ledPreviewJson || viewed != _ledPreviewTeam)
            {
                _ledPreviewJson = json;
                _ledPreviewTeam = viewed;

                // The board is configured from the cloned config rather than from _work.Ads
                // directly, and its team colours are set before Configure runs.
                var snapshot = ConfigStore.Clone(new StadiumConfig { Ads = _work.Ads }).Ads;
                var (bg, fg) = PreviewColours();
                LedPreview.TeamBg = bg;
                LedPreview.TeamFg = fg;

                LedPreview.Configure(snapshot);

                var src = snapshot.GameAds;
                // A null mode and "cups" are both treated as "auto" in the preview; other values
                // such as "always" pass through unchanged.
                var gameAds = (src == null || src == "cups") ? "auto" : snapshot.GameAds;

                // The team's game ads from the cache: auto = they play when the board
                // has no content of its own, always = they always play.
                var ads = GameAdCache.Get(viewed);
                if (ads != null &&
                    (gameAds == "always" || (gameAds == "auto" && !LedPreview.HasOwnContent)))
                {
                    // Textures listed in ClubAdsOff are removed first; if nothing remains, no game
                    // ads are set on the board.
                    var owned = LedBoard.WithoutOff(ads.Cast<UnityEngine.Texture>().ToList(), snapshot.ClubAdsOff);
                    if (owned.Count > 0)
                        LedPreview.SetGameAds(owned, !LedPreview.HasOwnContent);
                }
            }
            // Render and blit run on every tick, not only after a reconfigure, so running
            // animations keep moving; the blit waits until the render texture exists.
            LedPreview.Render();
            if (_ledRT != null) UnityEngine.Graphics.Blit(LedPreview.Texture, _ledRT);
            _ledStrip?.MarkDirtyRepaint();
        }
        catch (Exception ex) { Plugin.Logger.LogWarning($"LED preview: {ex.Message}"); _ledPreviewJson = null; }
    }

    /// <summary>
    /// Preview colours from the entry's record: its home background (else the seat
    /// colour, else red) and its home foreground (else white).
    /// </summary>
    static (Color Bg, Color Fg) PreviewColours()
    {
        var rec = ResolveRec(Key);
        // The background falls back from the record's HomeBg to the working copy's seat colour and
        // then to a fixed red.
        var bg = rec?.HomeBg ?? _work?.Stands?.SeatColor ?? "#C8102E";
        ConfigStore.TryColor(bg, out var bgCol);
        ConfigStore.TryColor(rec?.HomeFg ?? "#FFFFFF", out var fgCol);
        // Contrast is judged by luminance. For example, a background of 0.8 and a foreground of
        // 0.7 differ by only 0.1, so the foreground becomes black because the background is above
        // 0.5.
        if (Mathf.Abs(LedBoard.Lum(bgCol) - LedBoard.Lum(fgCol)) < 0.25f)
            // too little contrast: black text on a light band, white on a dark one
            fgCol = LedBoard.Lum(bgCol) > 0.5f ? Color.black : Color.white;
        return (bgCol, fgCol);
    }

    /// <summary>
    /// Plays a goal on the preview board and, when a stadium is selected, asks for
    /// the test goal on the real board as well.
    /// </summary>
    static void PreviewGoal()
    {
        var (bgCol, fgCol) = PreviewColours();
        // The slogan is read null-safely, so a missing Goal section still plays the goal without
        // one.
        LedPreview.StartGoal("9 OYUNCU", bgCol, fgCol, _work?.Ads?.Goal?.Slogan);
        // The flag is rewritten on each press: true with a stadium loaded and false otherwise, so
        // with no stadium only the preview plays.
        TestGoalRequested = CurrentStadiumId != 0;
    }

    /// <summary>
    /// Starting XI preview: the live line-up when available, else four demo players.
    /// </summary>
    static void PreviewLineup()
    {
        var (bgCol, fgCol) = PreviewColours();
        // The line-up always opens with a 2-second title frame; each live player then gets a
        // 2.2-second frame, with shirt numbers below 1 shown as 1.
        var live = GoalWatcher.StartingXI(0);
        var frames = new List<LedBoard.Frame>
        {
            new LedBoard.Frame { Line1 = BoardText.T("İLK 11"), Bg = bgCol, Fg = fgCol, Seconds = 2.0f, Stripes = true }
        };
        if (live.Count > 0)
            foreach (var (num, nm, isSub) in live)
                frames.Add(new LedBoard.Frame
                {
                    Line1 = nm, Number = Math.Max(1, num),
                    Bg = bgCol, Fg = fgCol, Seconds = 2.2f,
                });
        else
            foreach (var (num, name) in new[] { (1, "KALECI"), (4, "STOPER"), (10, "ORTA SAHA"), (9, "FORVET UZUN ISIMLI") })
                frames.Add(new LedBoard.Frame { Line1 = Loc.T(name), Number = num, Bg = bgCol, Fg = fgCol, Seconds = 2.2f });
        LedPreview.PlaySequence(frames, clubOwned: false);
    }

    static void PreviewAddedTime()
    {
        // A single six-second frame with 3 filled into the added-time text over a near-black
        // background; unlike the other demos, it ignores the entry's colours.
        LedPreview.PlaySequence(new[]
        {
            new LedBoard.Frame { Line1 = BoardText.T("+{0} DK UZATMA", 3),
                LeftLogo = DemoBadge(new Color32(200, 16, 46, 255)),   // the game's angular badge,
                RightLogo = DemoBadge(new Color32(20, 60, 160, 255)),  // not a blob — the preview must show what ships
                Bg = new Color32(8, 8, 12, 255), Fg = new Color32(255, 255, 255, 255), Seconds = 6.0f },

        }, clubOwned: false);
    }

    /// <summary>
    /// NEXT_MATCH demo — "SONRAKİ MAÇ" over the home team's badge, as it appears on
    /// a board that has a fixture.
    /// </summary>
    static void PreviewNextMatch()
    {
        var (bgCol, fgCol) = PreviewColours();
        // The home team's logo appears on both sides when TeamLogos has one, otherwise a demo
        // crest in the foreground colour. The second line falls back to a translated placeholder
        // when there is no next-match text.
        var badge = TeamLogos.Get(SeatColorOverride.HomeTeamId) ?? DemoBadge(fgCol);
        LedPreview.PlaySequence(new[]
        {
            new LedBoard.Frame
            {
                Line1 = BoardText.T("SONRAKİ MAÇ"),
                Line2 = ClubDirectory.NextMatchText ?? Loc.T("EV SAHİBİ - DEPLASMAN"),
                LeftLogo = badge, RightLogo = badge,
                Bg = bgCol, Fg = fgCol, Seconds = 6.0f,
            },
        }, clubOwned: false);
    }

    /// <summary>A generic crest for previews that have no real badge.</summary>
    static Color32[] DemoBadge(Color32 c)
    {
        // Each pixel is sampled at its centre, so nx runs from about -0.48 to 0.48 and ny from
        // about 0.016 to 0.98. Pixels outside the shape keep the Color32 default, which is fully
        // transparent.
        const int n = 32;
        var px = new Color32[n * n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                var nx = (x + 0.5f) / n - 0.5f;
                var ny = (y + 0.5f) / n;
                // angular crest: straight sides cut in at the top corners
                var edge = ny > 0.4f ? 0.42f : 0.42f * (ny / 0.4f);
                if (Math.Abs(nx) <= edge && ny > 0.04f && ny < 0.96f)
                    px[y * n + x] = Math.Abs(nx) > edge - 0.06f || ny > 0.9f
                        ? new Color32(255, 255, 255, 255) // white trim along the rim
                        : c;
            }
        return px;
    }

    static void PreviewSub()
    {
        var (bgCol, fgCol) = PreviewColours();
        // Two three-second frames play in order: number 8 with Marker -1, then number 14 with
        // Marker 1.
        LedPreview.PlaySequence(new[]
        {
            new LedBoard.Frame { Line1 = Loc.T("ÇIKAN OYUNCU"), Number = 8, Marker = -1, Bg = bgCol, Fg = fgCol, Seconds = 3.0f },
            new LedBoard.Frame { Line1 = Loc.T("GİREN OYUNCU"), Number = 14, Marker = 1, Bg = bgCol, Fg = fgCol, Seconds = 3.0f },
        }, clubOwned: false);
    }

    // ---- one place that knows how to say something, and how to edit a slot ----
    static void Status(string s)
    {
        // Does nothing before the status label exists. The text passes through Loc.T, so callers
        // pass the untranslated string.
        if (_status != null)
            _status.text = Loc.T(s);
    }

    /// <summary>The named stand slot, created when it is missing.</summary>
    static StandSlotConfig Slot(StandsConfig s, string name)
    {
        // Both a missing dictionary and a null entry under the name are replaced, so callers can
        // write straight into the returned slot and the change lands in s.
        s.Slots ??= new Dictionary<string, StandSlotConfig>();
        if (!s.Slots.TryGetValue(name, out var slot) || slot == null)
            s.Slots[name] = slot = new StandSlotConfig();
        return slot;
    }

    /// <summary>
    /// Card with a title and an optional one-line purpose note (kept plain, not bold,
    /// so the eye still scans the real control values first). The card is registered
    /// under its nav key.
    /// </summary>
    static VisualElement Card(VisualElement col, string title)
    {
        // CardInfo, the nav key and the input bindings all use the untranslated title, so the
        // lookup and the key must be taken before the title is overwritten with its translation.
        CardInfo.TryGetValue(title, out var info); // looked up before the title is translated
        var key = title;
        title = Loc.T(title); // TRANSLATE display labels — all input bindings keyed on `key`
        var card = new VisualElement();
        Pad(card, 2, 2);
        var head = Row();
        // Three long titles map to short nav keys. The heading shows NavName's translated label
        // for that key when one exists, and the translated title otherwise.
        var nav = key switch { "LED PANOLAR" => "LED", "GOL ANI" => "GOL", "YEDEK KULÜBESİ" => "KULÜBE", _ => key };
        var h = Lbl(NavName.TryGetValue(nav, out var navT) ? Loc.T(navT) : title, 16, Text, true);
        head.Add(h);
        // With a purpose note, the heading sits 2 px above it and the note carries the larger gap
        // below; without one, the heading keeps 6 px.
        head.style.marginBottom = Px(info != null ? 2 : 6);
        card.Add(head);
        if (info != null)
        {
            var note = Wrapped(Lbl(info, 11, Muted));
            note.style.marginBottom = RCard;
            note.style.marginTop = 2;
            note.style.flexShrink = 0;
            card.Add(note);
        }

        card.style.flexGrow = 1;
        col.Add(card);
        var navKey = key switch { "LED PANOLAR" => "LED", "GOL ANI" => "GOL", "YEDEK KULÜBESİ" => "KULÜBE", _ => key };
        // The card is recorded together with its column and nav key, and it is also returned so
        // that the caller can fill it.
        _cards.Add((col, navKey, card));
        return card;
    }

    /// <summary>
    /// A small uppercase caption above a control group (SES, ZAMAN GÖLGESİ, …) — 10 px
    /// free-standing text so related controls read as labelled groups, not as one tall
    /// stack of naked widgets.
    /// </summary>
    static Label Caption(string t)
    {
        var l = Lbl(t, 10, Muted, uppercase: true);
        l.style.marginTop = RCard;
        l.style.marginBottom = 5;
        // A long caption under a narrow card must WRAP, not bleed across the next card.
        l.style.whiteSpace = WhiteSpace.Normal;
        return l;
    }

    /// <summary>Card helper text wraps within the card's width.</summary>
    static Label Wrapped(Label l)
    {
        l.style.whiteSpace = WhiteSpace.Normal;
        return l;
    }

    /// <summary>
    /// Scrollable body for a card: a column whose cards overflow scrolls instead of
    /// pushing the whole window taller than the screen.
    /// </summary>
    static VisualElement Scroll(VisualElement card)
    {
        // The scroll view is added inside the card and returned, so callers put content into the
        // scroll view rather than into the card.
        var sv = new ScrollView(ScrollViewMode.Vertical);
        sv.style.flexGrow = 1;
        card.Add(sv);
        return sv;
    }

    // ---- roomy themed controls ----
    static VisualElement Chips((string Label, string Value)[] opts, string current, Action<string> onPick)
    {
        var rw = Row();
        rw.style.flexWrap = Wrap.Wrap; // chips wrap when the card narrows
        rw.style.flexShrink = 0;
        var list = new List<(Button b, string v)>();
        // Repaints every chip: the selected value gets a yellow fill with dark text, and the
        // others get a faint fill with muted text. If current matches no option, none is
        // highlighted; duplicate values would both light up.
        void Refresh(string cur)
        {
            foreach (var (b, v) in list)
            {
                var sel = v == cur;
                Bg(b, sel ? new Color(1f, 0.82f, 0.31f) : new Color(1, 1, 1, 0.07f));
                b.style.color = sel ? new StyleColor(new Color(0.08f, 0.16f, 0.25f)) : new StyleColor(Muted);
            }
        }
        foreach (var (label, value) in opts)
        {
            var b = new Button { text = Loc.T(label) };
            b.style.height = 26;
            Radius(b, 7);
            Pad(b, 0, 10);
            b.style.marginRight = 4;
            b.style.marginBottom = 4;
            b.style.marginLeft = 0;
            b.style.marginTop = 0;
            b.style.fontSize = 11;
            b.style.whiteSpace = WhiteSpace.NoWrap;
            var captured = value;
            // A click reports the value through onPick first and then re-highlights; the row keeps
            // no selected value of its own beyond these colours.
            b.clicked += new Action(() => { onPick(captured); Refresh(captured); });
            list.Add((b, value));
            rw.Add(b);
        }
        Refresh(current);
        return rw;
    }

    static Sw Switch(VisualElement parent, string label, bool value)
    {
        label = Loc.T(label); // TRANSLATE control label
        // The returned Sw holds the state the caller reads. A click only flips t.value and
        // repaints, with no callback raised.
        var t = new Sw { value = value };
        var rw = Row();
        rw.style.justifyContent = Justify.SpaceBetween;
        rw.style.marginTop = 4; rw.style.marginBottom = 4;
        var l = Lbl(label, RCard, Text);
        l.style.flexShrink = 1;
        l.style.whiteSpace = WhiteSpace.Normal;
        rw.Add(l);
        var track = new Button { text = "" };
        Size(track, 34, 18); Radius(track, 9);
        Pad(track, 0, 0);
        track.style.flexShrink = 0; // in a wrapping row a freed pill nudges inward and reads as displaced
        track.style.marginLeft = 8; track.style.marginRight = 0;
        var knob = new VisualElement { pickingMode = PickingMode.Ignore };
        Size(knob, 14, 14); Radius(knob, 7); Bg(knob, Color.white); Abs(knob);
        knob.style.top = 2;
        track.Add(knob);
        void Sync()
        {
            // The knob sits 2 px from the left when off and 18 px when on: the 34 px track minus
            // the 14 px knob minus a 2 px inset gives 18.
            knob.style.left = Px(t.value ? 18 : 2);
            Bg(track, t.value ? new Color(1f, 0.82f, 0.31f) : new Color(1, 1, 1, 0.16f));
        }
        track.clicked += new Action(() => { t.value = !t.value; Sync(); });
        Sync();
        rw.Add(track);
        parent.Add(rw);
        return t;
    }

    /// <summary>
    /// Colour row: hex field + an "Oyun" button for the game's own colour + a row of
    /// swatches for one-tap picks. Returns the hex field, whose value the caller reads
    /// when saving.
    /// </summary>
    static TextField ColorRow(VisualElement parent, string label, string current, string note = "")
    {
        // TRANSLATE control label
        label = Loc.T(label);
        note = Loc.T(note);
        var top = Row();
        top.style.justifyContent = Justify.SpaceBetween;
        top.style.marginTop = 8;
        top.Add(Lbl(label, RCard, Text));
        top.Add(Lbl(note, 10, Muted));
        parent.Add(top);

        var row = Row();
        row.style.flexWrap = Wrap.Wrap;
        row.style.marginTop = 4;
        // A null current value becomes an empty field.
        var field = new TextField { value = current ?? "" };
        Input(field);
        field.style.width = 86;
        field.style.marginRight = 6;

        // colour of each swatch button (TryColor accepts #RRGGBB and #AARRGGBB)
        var dots = new List<(Button b, string hex)>();
        void PaintDots()
        {
            foreach (var (b, hex) in dots)
                if (ConfigStore.TryColor(hex, out var c))
                    Bg(b, c);
        }

        var def = new Button { text = "Oyun" };
        def.style.height = 22;
        Radius(def, 11);
        Pad(def, 0, 8);
        def.style.fontSize = 10;
        Bg(def, new Color(1, 1, 1, 0.07f));
        def.style.color = new StyleColor(Muted);
        // The Oyun button clears the field, and the getter then returns the empty text.
        def.clicked += new Action(() => field.value = "");

        row.Add(field);
        row.Add(def);
        parent.Add(row);

        var sw = Row();
        sw.style.flexWrap = Wrap.Wrap;
        sw.style.marginTop = 4;
        foreach (var hex in Swatches)
        {
            // Swatches are painted as they are built, and PaintDots, run once afterwards, repaints
            // only the hex values that parse.
            ConfigStore.TryColor(hex, out var c);
            var b = new Button { text = "" };
            Size(b, 20, 20);
            Radius(b, 6);
            Bg(b, c);
            Pad(b, 0, 0);
            b.style.marginRight = 5;
            b.style.marginBottom = 4;
            b.style.marginLeft = 0;
            b.style.marginTop = 0;
            var captured = hex;
            b.clicked += new Action(() => field.value = captured);
            dots.Add((b, hex));
            sw.Add(b);
        }
        parent.Add(sw);
        PaintDots();
        // The caller reads the field's value at save time, so it gets whatever was typed or
        // picked last, not the value the row was built with.
        return field;
    }
}
