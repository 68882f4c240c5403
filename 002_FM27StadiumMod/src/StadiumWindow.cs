/*
 * Hosts the stadium studio inside the game's own UI Toolkit tree. Tick is meant to run once per
 * frame, since it reads wasPressedThisFrame: it drains queued game-thread actions, handles F9 and
 * Esc, and, while the studio is open, drives the camera, the preview, live saving and the other
 * per-frame updates. About once a second, EnsureAttached parents the host that BuildHost creates
 * into the front-most UIDocument. Toggle opens the studio by choosing a stadium key and restarting
 * club data. UpdateView then picks the live match camera, a 3D preview stadium or a flat schema
 * image, which RefreshSchema and UpdateCapacity redraw from the working config.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FM27StadiumMod;

/// <summary>RSE Stadyum Stüdyosu: stadları incele ve ayarla. Oyunun kendi UI Toolkit'i üzerinde — F9 ile açılır, Esc kapatır.</summary>
internal static partial class StadiumWindow
{
    /// <summary>Aktif takım/maç yüzeyindeki STADYUM id'si (0 = ana menü/genel).</summary>
    public static int CurrentStadiumId;
    /// <summary>
    /// _host is the root element that EnsureAttached adds to a game UIDocument; it is built once
    /// and re-added when its panel disappears, so every element below it keeps its state across
    /// re-attaches.
    /// </summary>
    private static VisualElement _host, _tab, _studio, _left, _right, _hint, _view, _backdrop;
    public static bool TestGoalRequested;
    private static Label _status, _title;
    private static bool _open, _live3d;
    private static string _selKey;              // seçili stadın anahtarı
    private static StadiumConfig _work;         // çalışan kopya
    private static string _lastJson;
    /// <summary>
    /// Unscaled-time deadlines: _nextLive spaces live saves 0.5 s apart; _nextAttach spaces attach
    /// checks 1 s apart, or 10 s after an attach error.
    /// </summary>
    private static float _nextLive, _nextAttach;

    private static Texture2D _grad, _icon;
    private static bool _preview3d;   // önizleme de aynı 3D stadyumu gösteriyor
    private const float RControl = 8f, RCard = 12f; // universal radii
    private static Label _capLbl;
    private static bool _roofAllTouched;
    private static VisualElement _leftBar, _rightBar;   // side option bars
    private static bool _prefilled;
    private static string _leftTab, _rightTab;            // active tabs
    private static string _selLogo, _standSel;             // selected slot
    private static bool _sponsorRefresh, _sponsorHooked;
    private static bool _ledDrag;
    private static Vector2 _dragAcc;
    /// <summary>
    /// Sentinel selection key meaning "the user's club, once club data knows it"; Toggle swaps it
    /// for the real key as soon as ClubDirectory.User.ClubId is non-zero.
    /// </summary>
    private const string UserPending = "user";
    private static VisualElement _results;
    private static string _lastQuery, _renderedQuery;
    private static float _renderedAt;
    private static VisualElement _crumbs;
    private static string _bLevel;
    private static ClubDirectory.Entry _bNation, _bComp;
    private static TextField _search;
    private static float _browseStart;
    private static bool _timeoutShown, _autoNation;
    private static float _flagGridAt;
    private static VisualElement _flagEditor, _flagGrid;
    private static bool _flagGridOpen;
    private static VisualElement _ledStrip;
    private static RenderTexture _ledRT;
    private static Dictionary<string, SliderInt> _logoZoom;
    private static LedBoard _ledPreview;
    private static string _ledPreviewJson;
    private static Button _pauseBtn;
    private static float _zoomCheck;
    private static bool _relang;

    public static void Tick()
    {
        // The sponsor handler is subscribed only once per session, guarded by this flag. It only
        // raises _sponsorRefresh, so the rebuild itself happens later in Tick, on the game thread.
        if (!_sponsorHooked)
        {
            _sponsorHooked = true;
            SponsorData.Updated += e =>
            {
                // The event is ignored unless the studio is open and the update is for the club
                // whose sponsors the selected stadium uses; the club comparison ignores case.
                if (_open && string.Equals(e.Club, SponsorClubFor(Key), StringComparison.OrdinalIgnoreCase)) _sponsorRefresh = true;
            };
        }
        // Game thread kuyruğu: oyuna yazan işler buradan yürür.
        while (_main.TryDequeue(out var a)) { try { a(); } catch (Exception e) { Plugin.Logger.LogError($"Studio: {e}"); } }
        // Each queued action runs in its own try, so one failing action is logged and the rest of
        // the queue still runs this frame.
        try
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && kb.f9Key.wasPressedThisFrame) Toggle();
            // Esc only closes the studio; it is ignored while a text field owns input, so that Esc
            // can finish the edit without closing the window. F9 toggles in both directions.
            if (_open && kb != null && kb.escapeKey.wasPressedThisFrame && TextEntry.Active == null) Toggle();
        }
        catch { }

        // Input errors are swallowed above so that the open-state work below still runs every
        // frame.
        if (_open)
        {
            // Camera orbit and zoom get input only when the pointer is over the 3D view and not
            // over the LED strip card.
            StudioCamera.Tick(PointerInViewport());
            PreviewStadium.Tick();
            // The preview's status text is copied into the footer label only when it differs,
            // which avoids reassigning the label text every frame.
            if (!string.IsNullOrEmpty(PreviewStadium.Status) && _status != null && _status.text != PreviewStadium.Status)
                _status.text = PreviewStadium.Status;
            // Canlı kayıt en fazla 0.5 sn'de bir.
            if (Time.unscaledTime >= _nextLive) { _nextLive = Time.unscaledTime + 0.5f; LiveSave(); }
            TickClubs();
            TickFieldFocus();
            // A sponsor change rebuilds the panels from the working copy, but it waits while a
            // text field is active, so the user's typing is not replaced mid-edit.
            if (_sponsorRefresh && TextEntry.Active == null) { _sponsorRefresh = false; Snapshot(); Rebuild(_work); _lastJson = null; }
            TickLogoDrag();
            TickLedPreview();
        }
        // Attach checks run whether the studio is open or closed, so the host stays available for
        // F9 after the game swaps its UI documents.
        if (Time.unscaledTime < _nextAttach) return;
        _nextAttach = Time.unscaledTime + 1f;
        try { EnsureAttached(); }
        catch (Exception e) { Plugin.Logger.LogError($"Studio attach: {e.Message}"); _nextAttach = Time.unscaledTime + 10f; }
    }

    /// <summary>
    /// Makes sure _host sits in a live panel. If it is already attached, this only keeps it as the
    /// last child while the studio is open, so it draws above the game's UI. Otherwise it attaches
    /// it to the highest-ranked active UIDocument.
    /// </summary>
    private static void EnsureAttached()
    {
        // En öndeki UIDocument: önce panel ayarlarının, sonra belgenin sıralaması.
        float Rank(UIDocument h) => (h.panelSettings != null ? h.panelSettings.sortingOrder : 0f) * 100000f + h.sortingOrder;
        // The panel-settings order is weighted by 100000 so it dominates. For example, panel 2
        // with document 5 ranks 200005, which beats panel 1 with document 900 at 100900.
        if (_host != null && _host.panel != null)
        {
            var parent = _host.hierarchy.parent;
            if (!_open || parent == null) return;
            // BringToFront is only called when the host is not already last, avoiding a hierarchy
            // change on every check.
            if (parent.hierarchy.IndexOf(_host) != parent.hierarchy.childCount - 1) _host.BringToFront();
            return;
        }
        UIDocument best = null;
        foreach (var d in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            if (d != null && d.isActiveAndEnabled && d.rootVisualElement != null && (best == null || Rank(d) > Rank(best))) best = d;
        // No active document this time: the next attempt follows one second later.
        if (best == null) return;
        if (_host == null) _host = BuildHost();
        best.rootVisualElement.Add(_host);
        _host.BringToFront();
        Plugin.Logger.LogInfo($"Studio attached to UIDocument '{best.gameObject.name}' (sorting {best.sortingOrder})");
        // After re-attaching while open, the camera and view texture are set up again for the new
        // panel.
        if (_open) UpdateView();
    }

    /// <summary>
    /// Needs BuildHost to have run, because _studio is only created there. Opening sets up the
    /// selection and club data before anything is shown. Closing saves first, then releases text
    /// entry, camera and preview.
    /// </summary>
    private static void Toggle()
    {
        if (_studio == null) return;
        _open = !_open;
        if (_open)
        {
            // The selection is reset to a default only when none exists or the game's current
            // stadium has changed since the last default. Otherwise the stadium the user last
            // picked stays selected.
            if (_selKey == null || _defaultedFor != CurrentStadiumId)
            {
                _defaultedFor = CurrentStadiumId;
                _selKey = CurrentStadiumId != 0 ? ConfigStore.CanonicalKey(CurrentStadiumId.ToString()) : UserKey;
            }
            try
            {
                GameData.Probe();
                var oldKey = ClubDirectory.User.ClubId != 0 ? ClubDirectory.User.Key : null;
                ClubDirectory.Restart();
                // If the selection pointed at the user's previous club, it becomes the pending
                // sentinel, so it follows the user's current club after the directory restarts
                // instead of staying on the old club's stadium.
                if (oldKey != null && _selKey == oldKey) _selKey = UserPending;                // old club's stadium, not the new one's
                _bLevel = null; _bComp = null; _bNation = null;                            // browsing restarts at the top level
            }
            catch (Exception e) { Plugin.Logger.LogWarning($"club data: {e.Message}"); }
            // If club data is still not ready (ClubId 0), the selection stays pending and is
            // resolved on a later open.
            if (_selKey == UserPending && ClubDirectory.User.ClubId != 0) _selKey = ClubDirectory.User.Key;
            // The panels are rebuilt before the studio becomes visible, so the first frame shows
            // the resolved selection.
            Rebuild();
            _studio.style.display = Display(true);
            _tab.style.display = Display(false);
            _host.BringToFront();
            UpdateView();
            return;
        }
        // Pending edits are saved before the camera and preview are torn down, so closing never
        // loses the last changes.
        LiveSave();
        ClubDirectory.RestoreSearch();
        TextEntry.End();
        StudioCamera.Exit();
        PreviewStadium.Hide();
        _studio.style.display = Display(false);
    }

    /// <summary>
    /// Picks how the stadium is shown. Live 3D is used when the game has a stadium loaded and the
    /// edited key targets it: either the key is its id or "*", or the key resolves to the same
    /// non-null registry record. Note that &amp;&amp; binds tighter than || here. In every other
    /// case a 3D preview is tried.
    /// </summary>
    private static void UpdateView()
    {
        bool managed = EditsLive;
        _hint.style.display = Display(false);
        if (managed)
        {
            PreviewStadium.Hide();
            _preview3d = false;
            var (vw, vh) = ViewSize();
            _live3d = StudioCamera.Enter(vw, vh, false);
        }
        else
        {
            // Maç dışında stüdyo aynı 3D stadyumu önizleme olarak kurar.
            _live3d = false;
            // _preview3d is raised before RefreshSchema so that RefreshSchema builds the preview
            // stadium instead of a 2D image. It is then overwritten with whether the preview
            // camera actually started.
            _preview3d = true;
            RefreshSchema();
            var (vw, vh) = ViewSize();
            _preview3d = StudioCamera.Enter(vw, vh, true);
        }
        // If neither camera started, RefreshSchema runs again with _preview3d now false, so the
        // view falls back to the flat schema image.
        if (_live3d || _preview3d) _view.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(StudioCamera.Texture));
        else RefreshSchema();
    }

    /// <summary>
    /// True when the edited key targets the stadium loaded in the game (the test UpdateView
    /// describes).
    /// </summary>
    internal static bool EditsLive => CurrentStadiumId != 0 && (Key == CurrentStadiumId.ToString() || Key == "*"
        || ResolveRec(Key) == StadiumRegistry.Get(CurrentStadiumId) && StadiumRegistry.Get(CurrentStadiumId) != null);

    /// <summary>
    /// After a live change to the match's stadium: the view switches to the live camera and the
    /// next LiveSave writes the working copy. Other keys are left as they are.
    /// </summary>
    private static void GoLiveIfMatch()
    {
        if (!EditsLive) return;
        _lastJson = null;
        if (!_live3d) UpdateView();
    }

    /// <summary>
    /// Builds the capacity line from the current record and the working stand settings.
    /// </summary>
    private static void UpdateCapacity()
    {
        if (_capLbl == null || _work == null) return;
        try
        {
            // When no stored record resolves, a record is synthesised from the club directory
            // entry. If both are missing, the current capacity counts as 0 and only the new total
            // is shown.
            var rec = ResolveRec(Key) ?? ClubDirectory.Synth(ClubDirectory.ByKey(Key));
            int cur = rec?.Capacity ?? 0;
            int newCap = SchemaPreview.EffectiveStands(_work.Stands, rec).Values.Sum(x => x.Capacity);
            // A positive Scale overrides the summed stands and is capped at 140,000, so a Scale of
            // 200,000 shows 140,000. A Scale that is null or 0 leaves the sum in place.
            if (_work.Stands?.Scale is int s && s > 0) newCap = Math.Min(140_000, s);
            // For example, current 40,000 and new 45,500 shows "→ yeni 45,500 (+5,500)". A drop to
            // 38,000 shows "(-2,000)", because the negative difference formats with its own minus
            // sign. Equal values add no suffix. Digit grouping follows the current culture.
            _capLbl.text = Loc.T(cur > 0
                ? $"Mevcut kapasite {cur:N0}  →  yeni {newCap:N0}" + (newCap > cur ? $"  (+{newCap - cur:N0})" : newCap < cur ? $"  ({newCap - cur:N0})" : "")
                : $"Kapasite {newCap:N0}");
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Capacity is refreshed even in live mode. The rest only applies when the studio draws the
    /// stadium itself: the preview stadium or the 2D schema.
    /// </summary>
    private static void RefreshSchema()
    {
        UpdateCapacity();
        if (_view == null || _live3d || _work == null) return;
        try
        {
            // The record falls back from the stored record, to one synthesised from the directory,
            // to the home stadium for the "*" key. It may still be null, and that null is passed
            // on as is.
            var rec = ResolveRec(Key) ?? ClubDirectory.Synth(ClubDirectory.ByKey(Key)) ?? (Key == "*" ? StadiumRegistry.Home : null);
            PreviewStadium.LedTexture = LedPreview.Texture;
            // The dugout shows the edited club's badge (the home team when no club is selected).
            var club = ClubDirectory.ByKey(Key);
            Texture2D badge;
            if (club == null) badge = TeamLogos.Texture(SeatColorOverride.HomeTeamId);
            else badge = TeamLogos.Texture(club.ClubId) ?? TeamLogos.Texture(club.TeamId);
            PreviewStadium.DugoutBadge = badge;
            // In preview mode the 3D stadium gets the working config and the method returns,
            // leaving the view's background as the camera texture that UpdateView set.
            if (_preview3d) { PreviewStadium.Show(_work, rec); return; }     // outside a match: the SAME 3D stadium
            _view.style.backgroundImage = new StyleBackground(SchemaPreview.Render(_work, rec));
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Schema: {e.Message}"); }
    }

    /// <summary>The pointer is over the 3D image → to the orbit/zoom controls.</summary>
    private static bool PointerInViewport()
    {
        try
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // Returns false without a mouse, before the view exists, or while the host is
            // detached, so the camera receives no input then.
            if (mouse == null || _view == null || _host?.panel == null) return false;
            var p = mouse.position.ReadValue();   // bottom-left origin (Screen coordinates) → panel space
            var b = _host.worldBound;
            if (b.width <= 0) return false;
            // The screen position is scaled by the host's size relative to the screen, and y is
            // flipped. For example, with a 1920×1080 screen and a 960×540 host, the mouse at (400,
            // 1000) maps to (200, 40).
            float kx = b.width / Screen.width, ky = b.height / Screen.height;
            var pp = new Vector2(p.x * kx, (Screen.height - p.y) * ky);
            bool inView = _view.worldBound.Contains(pp);
            // The LED strip sits inside the view but stays clear of the 3D controls.
            return inView && !(_ledStrip?.parent?.worldBound.Contains(pp) ?? false);
        }
        catch { return false; }
    }

    // ----------------------------------------------------------------------
    // UI construction
    // ----------------------------------------------------------------------

    private static VisualElement BuildHost()
    {
        // Creates the shared textures and the whole element tree once. The elements it creates are
        // also kept in static fields for the rest of the class.
        _grad = Gradient(Pink, Purple);
        _icon = StadiumIcon();

        var host = new VisualElement { name = "FM27StadiumModHost" };
        // Metin girişi açıkken tuş olayları oyunun kısayollarına ulaşmasın.
        host.RegisterCallback<KeyDownEvent>(new Action<KeyDownEvent>(e => { if (_open && TextEntry.Active != null) e.StopPropagation(); }),
            TrickleDown.NoTrickleDown);
        host.RegisterCallback<KeyUpEvent>(new Action<KeyUpEvent>(e => { if (_open && TextEntry.Active != null) e.StopPropagation(); }),
            TrickleDown.NoTrickleDown);
        // The host, and below it the studio, ignore picking so that clicks on their empty areas
        // reach the game's UI underneath.
        host.pickingMode = PickingMode.Ignore;
        Fill(host);

        // Launch button is a gradient RSE chip (right-anchored)
        var tab = new Button { text = "RSE" };
        _tab = tab;
        Abs(_tab);
        _tab.style.right = Px(14); _tab.style.top = Px(64);
        Size(_tab, 44, 32); Radius(_tab, 9); Pad(_tab, 0, 0);
        _tab.style.backgroundImage = new StyleBackground(_grad); Bg(_tab, Purple);
        Border(_tab, new Color(1, 1, 1, 0.35f), 1);
        _tab.style.color = new StyleColor(Color.white);
        _tab.style.fontSize = Px(13); _tab.style.letterSpacing = Px(1);
        _tab.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
        _tab.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
        _tab.tooltip = "Stadyum Stüdyosu (F9)";
        tab.clicked += new Action(Toggle);
        // The launch chip starts hidden, and Toggle hides it again on open.
        _tab.style.display = Display(false);
        host.Add(_tab);

        _studio = new VisualElement { name = "FM27Studio" };
        _studio.pickingMode = PickingMode.Ignore;
        Fill(_studio);
        _studio.style.display = Display(false);
        host.Add(_studio);

        // Sağdaki ayar paneli
        var panel = new VisualElement();
        Abs(panel);
        panel.style.right = Px(16); panel.style.top = Px(16); panel.style.bottom = Px(16);
        // The panel is 540 px wide at 16 px from the right edge, so it covers the rightmost 556
        // px. The view and LED strip end 572 px from the right, which leaves a 16 px gap.
        panel.style.width = Px(540);
        Bg(panel, new Color(0.055f, 0.06f, 0.1f, 0.96f));
        Border(panel, new Color(1, 1, 1, 0.1f), 1);
        Radius(panel, 22);
        panel.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
        _studio.Add(panel);

        var header = Row();
        Pad(header, RCard, 16);
        header.style.borderBottomWidth = new StyleFloat(1f);
        header.style.borderBottomColor = new StyleColor(new Color(1, 1, 1, 0.07f));
        var badge = Lbl("RSE", 11, Color.white, true);
        Size(badge, 34, 24); Radius(badge, RControl); Bg(badge, Accent);
        badge.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
        badge.style.marginRight = Px(RCard);
        header.Add(badge);
        var titles = new VisualElement();
        titles.style.flexGrow = new StyleFloat(1f);
        _title = Lbl("STADYUM STÜDYOSU", 13, Text, true);
        _title.style.letterSpacing = Px(1.5f);
        titles.Add(_title);
        titles.Add(Lbl("FM27 · RSE Stadium Studio", 10, Muted, false));
        header.Add(titles);
        // A language change only records the new language and raises _relang; nothing is rebuilt
        // in this handler.
        header.Add(Chips(new[] { ("TR", "tr"), ("EN", "en") }, Loc.Lang, v =>
        {
            if (v != Loc.Lang) { Loc.Lang = v; _relang = true; }
        }));
        panel.Add(header);

        var body = Row();
        body.style.alignItems = new StyleEnum<Align>(Align.Stretch);
        body.style.flexGrow = new StyleFloat(1f);
        body.style.minHeight = Px(0);
        _rightBar = new VisualElement();
        _rightBar.style.width = Px(140);
        _rightBar.style.flexShrink = new StyleFloat(0f);
        Pad(_rightBar, RCard, 10);
        _rightBar.style.borderRightWidth = new StyleFloat(1f);
        _rightBar.style.borderRightColor = new StyleColor(new Color(1, 1, 1, 0.07f));
        body.Add(_rightBar);
        _right = new VisualElement();
        _right.style.flexGrow = new StyleFloat(1f);
        _right.style.minWidth = Px(0);
        Pad(_right, 14, 14);
        _right.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
        body.Add(_right);
        panel.Add(body);
        // Single-column layout: _left and _leftBar are the same elements as _right and _rightBar,
        // so content written to either side lands in one container.
        _left = _right;          // tek sütun: sol ve sağ aynı kap
        _leftBar = _rightBar;

        var footer = new VisualElement();
        Pad(footer, RCard, 16);
        footer.style.borderTopWidth = new StyleFloat(1f);
        footer.style.borderTopColor = new StyleColor(new Color(1, 1, 1, 0.07f));
        var actions = Row();
        var rebuild = Primary("Tribünleri yeniden kur", RebuildStands);
        Purpose(rebuild, "3D önizlemedeki tribünleri yeni ayarlarla yeniden kurar.");
        actions.Add(rebuild);
        var reset = Danger("Varsayılana dön", Reset);
        Purpose(reset, "Bu stadın tüm ayarlarını siler; oyunun kendi görünümü geri gelir.");
        actions.Add(reset);
        var close = Ghost("Kapat  (Esc)", Toggle);
        close.style.marginTop = Px(0);
        Purpose(close, "Stüdyoyu kapatır. Ayarlar otomatik kaydedilir.");
        actions.Add(close);
        footer.Add(actions);
        _status = Wrapped(Lbl("", 11, Muted, false));
        _status.style.marginTop = Px(8);
        _status.style.minHeight = Px(16);
        footer.Add(_status);
        panel.Add(footer);

        // 3D görünüm alanı
        _view = new VisualElement { name = "FM27StudioView" };
        Abs(_view);
        _view.style.left = Px(16); _view.style.right = Px(572);
        _view.style.top = Px(16); _view.style.bottom = Px(16);
        Radius(_view, 22);
        Border(_view, new Color(1, 1, 1, 0.1f), 1);
        Bg(_view, new Color(0.02f, 0.03f, 0.06f, 1f));
        _view.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
        _studio.Add(_view);

        // Kamera hazır ayarları
        var camWrap = new VisualElement();
        Abs(camWrap);
        camWrap.style.left = Px(32); camWrap.style.top = Px(32);
        var camBar = Row();
        Bg(camBar, new Color(0.04f, 0.05f, 0.09f, 0.78f));
        Border(camBar, new Color(1, 1, 1, 0.12f), 1);
        Radius(camBar, 18);
        Pad(camBar, 6, 10);
        camBar.Add(Lbl("KAMERA", 10, Muted, true));
        camBar.Add(Gap(8));
        // The chips start on the camera's current mode, and picking one applies that preset.
        camBar.Add(Chips(new[] { ("Döner", "orbit"), ("Kuşbakışı", "top"), ("Tribün", "stand"), ("Saha", "pitch") }, StudioCamera.Mode,
            v => StudioCamera.SetPreset(v)));
        camWrap.Add(camBar);
        _studio.Add(camWrap);

        // Pano önizleme şeridi
        var ledWrap = new VisualElement { pickingMode = PickingMode.Ignore };
        Abs(ledWrap);
        ledWrap.style.left = Px(16); ledWrap.style.right = Px(572); ledWrap.style.bottom = Px(32);
        ledWrap.style.alignItems = new StyleEnum<Align>(Align.Center);
        var ledCard = new VisualElement();
        Bg(ledCard, new Color(0.04f, 0.05f, 0.09f, 0.84f));
        Border(ledCard, new Color(1, 1, 1, 0.12f), 1);
        Radius(ledCard, 16);
        Pad(ledCard, 10, RCard);
        var ledBar = Row();
        ledBar.style.alignItems = new StyleEnum<Align>(Align.Center);
        ledBar.Add(Lbl("PANO ÖNİZLEME", 10, Muted, true));
        ledBar.Add(Gap(10));
        // The pause button is kept in a field so its state can be changed outside this method.
        _pauseBtn = Ghost("Durdur", () => TogglePause());
        Purpose(_pauseBtn, "Pano akışını durdurur; logoyu sabit görüp konumlamak için.");
        ledBar.Add(_pauseBtn);
        foreach (var (label, play, purpose) in new (string, Action, string)[]
        {
            ("Gol", PreviewGoal, "Panoda gol animasyonunu oynatır."),
            ("Kadro", PreviewLineup, "Maç önü ilk 11 gösterimini oynatır."),
            ("Değişiklik", PreviewSub, "Oyuncu değişikliği kartlarını oynatır."),
            ("Uzatma", PreviewAddedTime, "Uzatma süresi kartını oynatır."),
            ("Sonraki maç", PreviewNextMatch, "85. dakikadaki sonraki maç kartını oynatır."),
        })
        {
            var btn = Ghost(label, play);
            btn.style.marginTop = Px(0);
            btn.style.height = Px(28);
            Purpose(btn, purpose);
            ledBar.Add(btn);
        }
        ledCard.Add(ledBar);
        _ledStrip = new VisualElement();
        Size(_ledStrip, 768, 96);
        _ledStrip.style.marginTop = Px(8);
        Radius(_ledStrip, 6);
        // The render texture matches the 768×96 strip, so the board preview is shown one texture
        // pixel per layout pixel.
        _ledRT = new RenderTexture(768, 96, 0, RenderTextureFormat.ARGB32) { name = "FM27StadiumMod_LedPreviewRT" };
        _ledRT.Create();
        _ledStrip.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(_ledRT));
        ledCard.Add(_ledStrip);
        ledWrap.Add(ledCard);
        _studio.Add(ledWrap);

        _backdrop = new VisualElement();
        Fill(_backdrop);
        Bg(_backdrop, new Color(0.02f, 0.02f, 0.05f, 0.96f));
        // Inserting at index 0 makes the near-opaque backdrop draw behind every other studio
        // element, because UI Toolkit draws children in order.
        _studio.Insert(0, _backdrop);

        _hint = Lbl("Stadyum yüklü değil.\nMaç önü ekranında (ör. Takım Haberleri) açarsan stadı burada canlı görürsün.", 15, Text, false);
        Abs(_hint);
        // The 120 px margins on each side (692 = 572 + 120) center the hint over the view area,
        // clear of the panel.
        _hint.style.left = Px(120); _hint.style.right = Px(692);
        _hint.style.top = new StyleLength(new Length(40f, LengthUnit.Percent));
        _hint.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
        _hint.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
        GlassBox(_hint, 1);
        Radius(_hint, 16);
        Pad(_hint, 16, 20);
        _studio.Add(_hint);
        return host;
    }
}
