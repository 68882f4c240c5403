/*
 * Keeps an in-memory copy of one stadium's settings in step with the on-screen controls and the
 * config file, and builds the logo, flag and club-browser parts of the window. Control reads go
 * through Snapshot, whose JSON is compared with _lastJson; LiveSave writes only when that text
 * differs, and any handler that sets _lastJson to null forces the next save. Logo thumbnails and
 * flag images are decoded once and cached as render textures keyed by path or texture. Logo
 * dragging and the club browser are driven each frame by TickLogoDrag and TickClubs, which read
 * mouse and timer state kept in shared static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace FM27StadiumMod
{
    /// <summary>Stadium settings window: the per-stadium work copy with auto-save,
    /// the LED logo list (files picked with the game's own file dialog are COPIED
    /// into the mod's ads folder), the club browser and the roof flag editor.</summary>
    internal static partial class StadiumWindow
    {
        /// <summary>
        /// Runs every registered reader, each of which copies a control's value into _work, and
        /// then serialises _work. The JSON text is only used for change detection, never parsed
        /// back.
        /// </summary>
        static string Snapshot()
        {
            foreach (var r in _readers) r();
            return System.Text.Json.JsonSerializer.Serialize(_work);
        }

        /// <summary>Auto-save: copy the controls into the work copy and write it
        /// to disk, but only when something changed since the last save, so the
        /// save file mirrors what is on screen.</summary>
        static void LiveSave()
        {
            // With no work copy or no readers there is nothing to compare, so no save happens.
            if (_work == null || _readers.Count == 0) return;
            string json;
            // A reader that throws skips this save but leaves _lastJson as it was, so the next
            // call tries again.
            try { json = Snapshot(); }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"Studio read: {e.Message}");
                return;
            }
            // Equal JSON means no control changed since the last write, so the disk is not touched
            // on idle frames.
            if (json == _lastJson) return;
            _lastJson = json;
            // The order matters: the file is written first, then the controller is polled so the
            // live stadium picks up the new file, then the schema view is redrawn.
            SaveWork(null);
            StadiumController.PollNow();
            RefreshSchema();
        }

        static void SaveWork(string msg)
        {
            // UserPending means no club or stadium is known yet, so there is no key to store under
            // and nothing is written.
            if (Key == UserPending) return;
            try
            {
                // STADIUMS, not the top level: every stadium is its own entry.
                var cfg = ConfigStore.Clone(ConfigStore.Current) ?? new ModConfig();
                cfg.Stadiums ??= new Dictionary<string, StadiumConfig>();
                var st = ConfigStore.Clone(_work);
                // An empty slot list is not stored at all.
                if (st.Stands?.Slots != null && st.Stands.Slots.Count == 0) st.Stands.Slots = null;
                cfg.Stadiums[Key] = st;
                ConfigStore.Save(cfg);
                if (msg != null) Status(msg);
            }
            catch (Exception e) { Status("Kaydedilemedi: " + e.Message); Plugin.Logger.LogError($"Save: {e}"); }
        }

        static void RebuildStands()
        {
            // The baseline is taken from the controls before saving, so the following LiveSave
            // sees no change and does not write the same data a second time.
            _lastJson = Snapshot();
            SaveWork(null);
            // Preview (or no live stadium): rebuild the preview copy right away.
            if (_preview3d || CurrentStadiumId == 0)
            {
                PreviewStadium.ForceRebuild();
                RefreshSchema();
                Status("Önizleme yeniden kuruldu. Maçta bu stadyum bu ayarlarla kurulacak.");
            }
            else Status("Kaydedildi. Tribün düzeni bir sonraki maçta kurulur.");
        }

        static void Reset()
        {
            try
            {
                // Removes this club's/stadium's override from disk.
                var cfg = ConfigStore.Clone(ConfigStore.Current) ?? new ModConfig();
                // When Stadiums is null there is nothing to remove and the unchanged config is
                // saved.
                cfg.Stadiums?.Remove(Key);
                ConfigStore.Save(cfg);
                // The store is re-read before the window is rebuilt, so the rebuilt controls show
                // the settings that are still left after the removal. Team colours the rebuild
                // prefills are shown but not saved back over the removal.
                ConfigStore.Poll();
                Rebuild();
                _lastJson = Snapshot();
                StadiumController.PollNow();     // this very instant, not on the next poll
                Status(Key == "*" ? "Genel ayar silindi." : $"Stadyum {Key} ayarı silindi.");
            }
            catch (Exception e) { Status("Silinemedi: " + e.Message); }
        }

        /// <summary>Owner row: the CLUB for the club keys, the home side for
        /// numeric stadium keys (a stadium's owner is its home side).</summary>
        static string SponsorClubFor(string key)
        {
            // A name from the club directory wins. For a numeric key of an unknown club this falls
            // through to the stadium lookups below.
            var club = ClubDirectory.ByKey(key);
            if (club?.Name != null) return club.Name;
            // Example: with live stadium 1234, the keys "1234" and "*" both take the home team
            // from the live match rather than from the registry.
            if (CurrentStadiumId != 0 && (key == CurrentStadiumId.ToString() || key == "*"))
                return ClubDirectory.FindById(SeatColorOverride.HomeTeamId)?.Name;
            // For any other numeric stadium id the registry's home team is used. An unknown
            // stadium gives team id 0, which FindById is asked about like any other id.
            if (int.TryParse(key, out int s))
                return ClubDirectory.FindById(StadiumRegistry.Get(s)?.HomeTeamId ?? 0)?.Name;
            return null;
        }

        /// <summary>The logo file decoded once and copied into a cached render
        /// texture (at most 512 px on its longer side) for the UI; also returns
        /// the original size. Null when the file cannot be read.</summary>
        static (RenderTexture rt, int w, int h)? LogoImage(string path)
        {
            try
            {
                // The decoded texture is cached by path. A texture that Unity has destroyed
                // compares equal to null and is decoded again.
                if (!_thumbs.TryGetValue(path, out var tex) || tex == null)
                {
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        { hideFlags = HideFlags.DontUnloadUnusedAsset };
                    // A failed decode returns null before anything is cached, so the next call
                    // reads the file again.
                    if (!ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(path), false)) return null;
                    _thumbs[path] = tex;
                }
                // The render texture is rebuilt when it is missing, destroyed or lost (IsCreated
                // false), while the decoded texture is reused.
                if (!_thumbRT.TryGetValue(path, out var rt) || rt == null || !rt.IsCreated())
                {
                    // Only shrinks, never enlarges. Example: 2048x1024 gives s = 512/2048 = 0.25
                    // and a 512x256 target, while 300x100 keeps s = 1.
                    float s = Math.Min(1f, 512f / Math.Max(tex.width, tex.height));
                    rt = new RenderTexture(Math.Max(1, (int)(tex.width * s)),
                                           Math.Max(1, (int)(tex.height * s)), 0, RenderTextureFormat.ARGB32)
                        { name = "FM27StadiumMod_Thumb", hideFlags = HideFlags.DontUnloadUnusedAsset };
                    rt.Create();
                    Graphics.Blit(tex, rt);
                    _thumbRT[path] = rt;
                }
                // The original size is returned, not the render texture's size, so the aspect
                // ratio used for layout matches the file.
                return (rt, tex.width, tex.height);
            }
            catch { return null; }
        }

        /// <summary>A w x h framed box holding the logo, centred and scaled to fit
        /// (times <paramref name="scale"/>). Without a colour the box gets a faint
        /// default background; pass a colour to preview over one.</summary>
        static VisualElement ImageBox(string path, float w, float h, Color? bg, float scale = 1f)
        {
            var cell = new VisualElement();
            Size(cell, w, h); Radius(cell, 6);
            cell.style.flexShrink = 0;
            // Border and background use low-alpha white, so the cell stays visible on both dark
            // and light panels.
            Bg(cell, bg ?? new Color(1, 1, 1, 0.06f));
            Border(cell, new Color(1, 1, 1, 0.1f), 1);
            cell.style.alignItems = Align.Center;
            cell.style.justifyContent = Justify.Center;
            cell.style.overflow = Overflow.Hidden;

            var img = LogoImage(path);
            if (img.HasValue)
            {
                var (rt, iw, ih) = img.Value;
                // The fit keeps a 4 px margin on each side. Example: a 2048x1024 logo in 160x40
                // gives min(152/2048, 32/1024) = 0.03125, which makes a 64x32 image. Scale is held
                // to 0.2–4, and overflow is hidden, so anything scaled up past the cell is
                // clipped.
                float k = Math.Min((w - 8) / iw, (h - 8) / ih) * Mathf.Clamp(scale, 0.2f, 4f);
                // Ignoring picks lets clicks reach the cell or button underneath instead of
                // stopping on the image.
                var inner = new VisualElement { pickingMode = PickingMode.Ignore };
                Size(inner, Math.Max(1f, iw * k), Math.Max(1f, ih * k));
                inner.style.flexShrink = 0;
                inner.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rt));
                cell.Add(inner);
            }
            else cell.Add(Lbl("?", RCard, Muted, true));
            return cell;
        }

        /// <summary>Row preview: the logo in a small box.</summary>
        static VisualElement Thumb(string path)
        {
            var wrap = ImageBox(path, 160, 40, null, 1f);
            wrap.style.marginTop = Px(6);
            return wrap;
        }

        static void OpenFolder(string dir)
        {
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                // The path is quoted so folders with spaces reach the shell as one argument.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch (Exception e) { Status("Klasör açılamadı: " + e.Message); }
        }

        /// <summary>Placement mode: while a logo is held, dragging over the LED
        /// strip moves it (TickLogoDrag). Holding another logo switches the
        /// subject; holding the same one again ends placement.</summary>
        static void ToggleHold(string file)
        {
            // If the same file is already held, start is false and the hold is released, so the
            // same button both starts and ends placement.
            bool start = LedPreview.Holding != file;
            LedPreview.Hold(start ? file : null);
            // The rebuild relabels the placement button; the status line follows it.
            Rebuild(_work);
            Status(start ? $"{file}: önizlemede sürükleyerek yerini ayarla, bitince tekrar 'Konumla'."
                         : "Konumlama bitti.");
        }

        /// <summary>The file is MOVED into a "silinen" (deleted) subfolder rather
        /// than destroyed, so an accidental click is recoverable by moving it
        /// back. Everything that refers to it - playlist, pin, per-logo
        /// background/scale/offset - is dropped with it.</summary>
        static void DeleteLogo(string adsDir, string file)
        {
            try
            {
                string dest = System.IO.Path.Combine(adsDir, "silinen");
                System.IO.Directory.CreateDirectory(dest);
                string to = System.IO.Path.Combine(dest, file);
                // An older file of the same name in the deleted folder is removed first, because
                // File.Move fails when the target exists.
                if (System.IO.File.Exists(to)) System.IO.File.Delete(to);
                // The move happens before the references are pruned. If it throws, the catch
                // reports the error and the settings keep every reference to the file.
                System.IO.File.Move(System.IO.Path.Combine(adsDir, file), to);

                // Null lists stay null through the ?. chain, and every entry equal to the file is
                // removed, duplicates included.
                _work.Ads.Logos = _work.Ads.Logos?.Where(x => x != file).ToArray();
                _work.Ads.Pinned = _work.Ads.Pinned?.Where(x => x != file).ToArray();
                _work.Ads.LogoBackgrounds?.Remove(file);
                _work.Ads.LogoScales?.Remove(file);
                _work.Ads.LogoOffsets?.Remove(file);
                if (LedPreview.Holding == file) LedPreview.Hold(null);
                Rebuild(_work);
                // Clearing the baseline makes the next LiveSave write the pruned lists.
                _lastJson = null;
                Status($"{file} kaldırıldı (ads/silinen klasörüne taşındı).");
            }
            catch (Exception e) { Status("Silinemedi: " + e.Message); }
        }

        /// <summary>Drag the HELD logo. A drag only starts when the button goes
        /// down over the LED strip; the pointer movement is converted to LED
        /// pixels (the strip's own width maps to 256 px) and added to the logo's
        /// offset, clamped to +-256 x +-32.</summary>
        static void TickLogoDrag()
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;

            // Without a mouse, strip, held logo or ads settings any drag in progress is cancelled,
            // so a drag cannot resume later with a stale flag.
            if (mouse == null || _ledStrip == null
                || LedPreview.Holding == null || _work?.Ads == null)
            {
                _ledDrag = false;
                return;
            }

            // Only a press that starts over the strip arms the drag, and the leftover fraction is
            // reset so sub-pixel remainders from an earlier drag are not carried over.
            if (mouse.leftButton.wasPressedThisFrame) { _ledDrag = PointerOver(_ledStrip); _dragAcc = Vector2.zero; }
            if (!mouse.leftButton.isPressed) { _ledDrag = false; return; }
            if (!_ledDrag) return;

            var worldR = _host.worldBound;
            // Converts screen pixels to the host's world units. Example: a 960-wide host on a 1920
            // screen gives 0.5.
            float toPhys = worldR.width / Screen.width;
            const float LedCard = 256f;
            // The Max keeps the division away from zero or tiny widths. Example: a 512-unit-wide
            // strip gives 256/512 = 0.5 LED px per unit.
            float perCard = LedCard / Math.Max(1f, _ledStrip.worldBound.width);

            // Example: a 10 px mouse move with toPhys 0.5 and perCard 0.5 gives 2.5 LED px. The y
            // delta is added as the Input System reports it.
            var d = mouse.delta.ReadValue() * toPhys * perCard;     // screen drag -> LED px
            _dragAcc += d;
            // The cast truncates toward zero, so 2.5 becomes 2 and -1.7 becomes -1.
            int dx = (int)_dragAcc.x, dy = (int)_dragAcc.y;
            if (dx == 0 && dy == 0) return;
            // Only the whole pixels applied are taken off, so the remainders (0.5 or -0.7) add up
            // across frames and slow drags still move the logo.
            _dragAcc -= new Vector2(dx, dy);

            var a = _work.Ads;
            a.LogoOffsets ??= new Dictionary<string, int[]>();
            string f = LedPreview.Holding;
            // A missing offset or one of the wrong length starts from (0, 0).
            var cur = a.LogoOffsets.TryGetValue(f, out var o) && o?.Length == 2 ? o : new int[2];
            // A new array is stored rather than the old one edited. Example: x 250 + 10 is clamped
            // to 256.
            a.LogoOffsets[f] = new[] { Math.Clamp(cur[0] + dx, -256, 256),
                                       Math.Clamp(cur[1] + dy, -32, 32) };
        }

        /// <summary>Whether the pointer is over a given element: the mouse position
        /// mapped into the host's space and tested against the element's bounds.
        /// Guarded - a bad frame simply does not capture this time.</summary>
        static bool PointerOver(VisualElement e)
        {
            try
            {
                var mouse = UnityEngine.InputSystem.Mouse.current;
                if (mouse == null || e == null || _host?.panel == null) return false;
                var r = _host.worldBound;
                var sp = mouse.position.ReadValue();
                // The Input System measures from the bottom-left corner while UI Toolkit measures
                // from the top-left, so y is flipped and both axes are scaled to the host.
                // Example: on a 1920x1080 screen with a host of the same size, (100, 1000) maps to
                // (100, 80).
                var p = new Vector2(sp.x * r.width / Screen.width,
                                    (Screen.height - sp.y) * r.height / Screen.height);
                return e.worldBound.Contains(p);
            }
            catch { return false; }
        }

        /// <summary>The game's file dialog picks a file; we copy it into the ads
        /// folder and register it on the main thread.</summary>
        static void AddLogo(string adsDir)
        {
            // The controls are copied into _work before the dialog opens, so the later
            // Rebuild(_work) starts from what is on screen.
            _lastJson = Snapshot();
            // The filter uses the Windows dialog format: pairs of label and pattern separated by
            // \0, ended by a double \0. A false result means a dialog is already open.
            if (!FileDialog.Open("LED için logo seç",
                    "Resimler (*.png;*.jpg)\0*.png;*.jpg;*.jpeg\0Tüm dosyalar\0*.*\0\0", path =>
            {
                // A null path means the dialog was cancelled.
                if (path == null) return;
                try
                {
                    string name = System.IO.Path.GetFileName(path);
                    // Overwrite is on, so a file with the same name replaces the copy already in
                    // the ads folder.
                    System.IO.File.Copy(path, System.IO.Path.Combine(adsDir, name), true);
                    // Only the file copy runs inside the dialog callback; the list edit and the UI
                    // rebuild are queued for the main thread.
                    _main.Enqueue(() =>
                    {
                        var list = (_work.Ads.Logos ?? Array.Empty<string>()).ToList();
                        // A re-added name is not listed twice, though its file content was
                        // replaced above.
                        if (!list.Contains(name)) list.Add(name);
                        _work.Ads.Logos = list.ToArray();
                        // A replaced file's cached image is dropped so the new one shows, and the
                        // new logo is the one selected.
                        var full = System.IO.Path.Combine(adsDir, name);
                        _thumbs.Remove(full); _thumbRT.Remove(full); _selLogo = name;
                        Rebuild(_work);
                        // Clearing the baseline makes the next LiveSave store the new logo list.
                        _lastJson = null;
                        Status("Logo eklendi: " + name);
                    });
                }
                catch (Exception e) { _main.Enqueue(() => Status("Logo kopyalanamadı: " + e.Message)); }
            }))
                Status("Dosya seçici zaten açık.");
        }

        /// <summary>The user's club key; before the club is known, the home
        /// stadium's id, or UserPending when neither is available yet.</summary>
        static string UserKey
        {
            get
            {
                // A club id of 0 means the user's club is not known yet. The home stadium id is
                // used until it is, and TickClubs later switches to the club key.
                if (ClubDirectory.User.ClubId == 0)
                    return StadiumRegistry.Home?.Id.ToString() ?? UserPending;
                return ClubDirectory.User.Key;
            }
        }

        static void Select(string key)
        {
            // Keys are made canonical so the same stadium or club always maps to one entry in
            // Stadiums.
            _selKey = ConfigStore.CanonicalKey(key);
            // With no baseline, the first LiveSave after switching writes the newly selected key's
            // copy.
            _lastJson = null;
            Rebuild();
            UpdateView();
        }

        /// <summary>The stadium record for a key: a numeric key is the stadium id;
        /// a club key picks the most often seen stadium of that club that has
        /// stand data.</summary>
        static StadiumRegistry.Rec ResolveRec(string key)
        {
            // A numeric key that is not in the registry returns null.
            if (int.TryParse(key, out int id)) return StadiumRegistry.Get(id);
            if (!ClubDirectory.TryParseKey(key, out long cid, out long tid)) return null;
            // Either of the two ids parsed from the club key may match, team 0 is excluded, and
            // records without stands are skipped. Ties in Seen keep registry order, and no match
            // gives null.
            return StadiumRegistry.All
                .Where(r => r.HomeTeamId != 0 && (r.HomeTeamId == cid || r.HomeTeamId == tid)
                            && r.Stands != null && r.Stands.Count > 0)
                .OrderByDescending(r => r.Seen)
                .FirstOrDefault();
        }

        static void Browse(string level, ClubDirectory.Entry e = null)
        {
            // Any manual browse cancels the automatic jump to the user's nation.
            _autoNation = false;
            _bLevel = level;
            _browseStart = Time.unscaledTime;
            _timeoutShown = false;
            if (level == "nations") ClubDirectory.LoadNations();
            if (level == "comps")
            {
                // Falls back from the entry clicked, to the last nation browsed, to the user's
                // nation.
                _bNation = e ?? _bNation ?? ClubDirectory.UserNation;
                ClubDirectory.LoadComps(_bNation);
            }
            if (level == "teams")
            {
                // Without an entry the last competition is kept; if there is none, no teams are
                // requested.
                _bComp = e ?? _bComp;
                if (_bComp != null) ClubDirectory.LoadTeams(_bComp);
            }
            // A negative timestamp makes TickClubs treat the browser as dirty and redraw on its
            // next call. A level other than the three named loads nothing but still resets the
            // timers.
            _browserAt = -1f;
        }

        /// <summary>A w x h framed box showing a texture (copied once into a cached
        /// render texture), or the fallback text when there is none.</summary>
        static VisualElement TexBox(Texture tex, float w, float h, string fallback)
        {
            var box = new VisualElement();
            Size(box, w, h); Radius(box, 3);
            box.style.flexShrink = 0;
            Bg(box, new Color(1, 1, 1, 0.08f));
            Border(box, new Color(1, 1, 1, 0.15f), 1);
            box.style.alignItems = Align.Center;
            box.style.justifyContent = Justify.Center;
            if (tex != null)
            {
                // Cached by texture object. A lost or destroyed render texture is recreated from
                // the same source.
                if (!_flagRT.TryGetValue(tex, out var rt) || rt == null || !rt.IsCreated())
                {
                    // The render texture is at least 8x8, so tiny or empty textures still produce
                    // a valid target.
                    rt = new RenderTexture(Math.Max(8, tex.width), Math.Max(8, tex.height), 0, RenderTextureFormat.ARGB32)
                        { hideFlags = HideFlags.DontUnloadUnusedAsset };
                    rt.Create();
                    Graphics.Blit(tex, rt);
                    _flagRT[tex] = rt;
                }
                box.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rt));
            }
            else box.Add(Lbl(fallback, 9, Muted, true));
            return box;
        }

        static string FlagLabel(string code) => code switch
        {
            "tr" => Loc.T("Türk bayrağı"),
            "team" => Loc.T("Takım bayrağı"),
            "team2" => Loc.T("Takım bayrağı (ters)"),
            _ => CountryName(code),
        };

        static string CountryName(string code)
        {
            // Two-letter codes are uppercased for RegionInfo. An unknown code throws, and the
            // catch shows the uppercased code instead.
            try { return new System.Globalization.RegionInfo(code.Length == 2 ? code.ToUpperInvariant() : code).EnglishName; }
            catch { return code.ToUpperInvariant(); }
        }

        /// <summary>The roof flag list: the flags in order (a click removes one),
        /// buttons to add the Turkish flag, a team flag or a country, and an
        /// optional grid of all country flags.</summary>
        static void BuildFlagEditor(VisualElement host)
        {
            // The host is remembered so each button handler can rebuild the same element after
            // editing _flagList.
            _flagEditor = host;
            host.Clear();
            // Team flags are drawn in the home side's colours; red/white when unknown.
            var bg = new Color(0.8f, 0.1f, 0.15f);
            var fg = Color.white;
            // Example: if no record resolves, or its colours don't parse, team flags are drawn red
            // on white text.
            var rec = ResolveRec(Key);
            if (rec != null && ConfigStore.TryColor(rec.HomeBg, out var homeBg)) bg = homeBg;
            if (rec != null && ConfigStore.TryColor(rec.HomeFg, out var homeFg)) fg = homeFg;

            host.Add(Wrapped(Lbl("Çatıya bu sırayla asılır. Çıkarmak için bayrağa tıkla.", 10, Muted, false)));
            var list = Row();
            list.style.flexWrap = Wrap.Wrap;
            list.style.marginTop = Px(4);
            for (int k = 0; k < _flagList.Count; k++)
            {
                // The index is copied per loop pass so each button's handler removes its own
                // position and not the final value of k.
                int idx = k;
                string flag = _flagList[k];
                var b = new Button { text = "" };
                Pad(b, 0, 0);
                Bg(b, new Color(0, 0, 0, 0));
                Border(b, new Color(0, 0, 0, 0), 0);
                b.style.marginLeft = Px(0);
                b.style.marginRight = Px(4);
                b.style.marginTop = Px(0);
                b.style.marginBottom = Px(4);
                b.Add(TexBox(Dressing.Code(flag, bg, fg), 36, 24, flag.ToUpperInvariant()));
                b.clicked += (Action)(() =>
                {
                    // The whole editor is rebuilt after every edit, so the indices captured by the
                    // buttons always match the current list.
                    _flagList.RemoveAt(idx);
                    // Every list edit clears the baseline so the next LiveSave writes it. Opening
                    // or closing the grid does not, because the list is unchanged.
                    _lastJson = null;
                    BuildFlagEditor(_flagEditor);
                });
                Purpose(b, FlagLabel(flag) + " · " + Loc.T("çıkarmak için tıkla"));
                list.Add(b);
            }
            if (_flagList.Count == 0) list.Add(Lbl("Liste boş.", 11, Muted, false));
            host.Add(list);

            var actions = Row();
            actions.style.flexWrap = Wrap.Wrap;
            actions.Add(Ghost("+ Türk bayrağı", () =>
            {
                _flagList.Add("tr");
                _lastJson = null;
                BuildFlagEditor(_flagEditor);
            }));
            actions.Add(Ghost("+ Takım bayrağı", () =>
            {
                // Two team flags in a row alternate: the second one is reversed.
                _flagList.Add(_flagList.Count > 0 && _flagList[_flagList.Count - 1] == "team" ? "team2" : "team");
                _lastJson = null;
                BuildFlagEditor(_flagEditor);
            }));
            actions.Add(Ghost(_flagGridOpen ? "Ülke listesini kapat" : "+ Ülke ekle…", () =>
            {
                _flagGridOpen = !_flagGridOpen;
                BuildFlagEditor(_flagEditor);
            }));
            actions.Add(Danger("Listeyi temizle", () =>
            {
                _flagList.Clear();
                _lastJson = null;
                BuildFlagEditor(_flagEditor);
            }));
            host.Add(actions);

            // The grid reference is cleared when the grid is closed, so TickClubs stops redrawing
            // it.
            _flagGrid = null;
            if (!_flagGridOpen) return;

            var grid = new VisualElement();
            grid.style.flexDirection = FlexDirection.Row;
            grid.style.flexWrap = Wrap.Wrap;
            grid.style.marginTop = Px(6);
            // The Turkish flag is left out here because it has its own button above.
            foreach (string code in FlagStore.Countries.Where(x => x != "tr"))
            {
                var cb = new Button { text = "" };
                Pad(cb, 0, 0);
                Bg(cb, new Color(0, 0, 0, 0));
                Border(cb, new Color(0, 0, 0, 0), 0);
                cb.style.marginLeft = Px(0);
                cb.style.marginRight = Px(3);
                cb.style.marginTop = Px(0);
                cb.style.marginBottom = Px(3);
                cb.Add(TexBox(FlagStore.Get(code), 30, 20, code.ToUpperInvariant()));
                cb.clicked += (Action)(() =>
                {
                    _flagList.Add(code);
                    _lastJson = null;
                    BuildFlagEditor(_flagEditor);
                });
                Purpose(cb, CountryName(code) + " · " + Loc.T("eklemek için tıkla"));
                grid.Add(cb);
            }
            host.Add(grid);
            _flagGrid = grid;
            // The store version is recorded so TickClubs can tell when more flags have loaded
            // since this grid was drawn.
            _flagGridVersion = FlagStore.Version;
        }

        /// <summary>Per-frame work of the clubs page: redraws the country grid when
        /// more flags arrived (at most every 2 s), selects the user's club once it
        /// is known, follows the search box and refreshes the browser when the
        /// directory changed.</summary>
        static void TickClubs()
        {
            // A redraw is limited to one every 2 s while flags keep arriving.
            if (_flagGridOpen && _flagGrid != null && _flagEditor != null
                && FlagStore.Version != _flagGridVersion && Time.unscaledTime > _flagGridAt)
            {
                _flagGridAt = Time.unscaledTime + 2f;
                BuildFlagEditor(_flagEditor);
            }
            // Once the user's club becomes known, a pending selection moves to the club key and
            // the rest of this tick is skipped.
            if (_selKey == UserPending && ClubDirectory.User.ClubId != 0)
            {
                Select(ClubDirectory.User.Key);
                return;
            }
            // A results element that is not attached to a panel means the clubs page is not shown,
            // so nothing else runs.
            if (_results == null || _results.panel == null) return;
            if (_bLevel == null) Browse("league");

            // The user's nation is matched by normalised name as soon as the nation list contains
            // it; the search gives up after 8 s without a match.
            if (_autoNation && ClubDirectory.User.Nation != null)
            {
                var nation = ClubDirectory.Nations.FirstOrDefault(n => n.Name != null
                    && ClubDirectory.Norm(n.Name) == ClubDirectory.Norm(ClubDirectory.User.Nation));
                if (nation != null)
                {
                    Browse("comps", nation);
                    return;
                }
                if (Time.unscaledTime - _browseStart > 8f) _autoNation = false;
            }

            // Redraws on the first tick after Browse, or when the directory changed since the last
            // draw and at least 0.4 s have passed, which limits redraws during bursts of updates.
            bool dirty = _browserAt < 0f
                || (ClubDirectory.LastChange > _browserAt && Time.unscaledTime - _browserAt > 0.4f);
            string query = _search?.value ?? "";
            if (query != _searchText)
            {
                _searchText = query;
                dirty = true;
                // A changed search text starts a new query and forces a redraw. TickSearch below
                // runs every tick, whether or not the text changed.
                ClubDirectory.Query(query);
            }
            ClubDirectory.TickSearch();
            // A browse still loading after 6 s forces one redraw and one log line; the flag keeps
            // this from repeating until the next Browse.
            if (!_timeoutShown && Loading && Time.unscaledTime - _browseStart > 6f)
            {
                _timeoutShown = true;
                dirty = true;
                Plugin.Logger.LogInfo($"Browse: no answer for '{_bLevel}' ({(_bLevel == "teams" ? _bComp?.Node : _bNation?.Node)}) after 6 s");
            }
            if (!dirty) return;
            _browserAt = Time.unscaledTime;
            RenderBrowser();
        }

        static Button ListButton(string text, Action a, bool active = false)
        {
            var b = new Button { text = Loc.T(text) };
            ButtonBase(b);
            b.style.marginTop = Px(2);
            b.style.marginRight = Px(0);
            b.style.height = Px(30);
            b.style.unityTextAlign = TextAnchor.MiddleLeft;
            b.style.whiteSpace = WhiteSpace.NoWrap;
            b.style.overflow = Overflow.Hidden;
            // Setting the overflow mode is wrapped so that if it throws, the button is still
            // built, just without an ellipsis.
            try { b.style.textOverflow = TextOverflow.Ellipsis; } catch { }
            // The active row uses the accent colour at low alpha for its fill and a stronger alpha
            // for its border.
            Bg(b, active ? new Color(Accent.r, Accent.g, Accent.b, 0.16f) : Surface);
            Border(b, active ? new Color(Accent.r, Accent.g, Accent.b, 0.6f) : new Color(0, 0, 0, 0), 1);
            b.style.color = active ? Color.white : Text;
            b.clicked += a;
            return b;
        }
    }
}
