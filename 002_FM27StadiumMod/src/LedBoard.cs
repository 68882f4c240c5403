/*
 * One animated LED board: a grid of 256x32 LED cells drawn into a 768x96 texture, three texture
 * pixels per cell, shaded into round dots when LedDots is on. Configure builds the playlist from
 * the Ads block: folder logos, library logos and the club's sponsors grouped by the board layout,
 * the texts, the live clock and the next match. A pinned logo follows every other item, and the
 * built-in sponsors come three times a match. Render advances on unscaled time and draws the
 * goal animation, a frame sequence, a held logo or the current playlist item, in that order of
 * priority, with a transition whenever the content changes. Text comes from GdiText masks. Images,
 * whether files or game adverts, are read back through a render texture and box-sampled into the
 * cells. The board index staggers the playlist, so boards show different items at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FM27StadiumMod
{
    /// <summary>One LED board rendering into its own texture.</summary>
    internal sealed class LedBoard
    {
        /// <summary>LED cells across and down the board.</summary>
        public const int W = 256, H = 32;
        /// <summary>Texture pixels per LED cell, so the texture matches the 768x96 studio strip.</summary>
        private const int S = 3;
        private const float TransTime = 0.45f;
        /// <summary>Cells per second for a text too wide for the board.</summary>
        private const float ScrollSpeed = 90f;

        /// <summary>One screen of a match moment: line-up, substitution, VAR, added time, next match.</summary>
        public sealed class Frame
        {
            public string Line1, Line2;
            /// <summary>Shirt number in a box; 0 or less shows no box.</summary>
            public int Number;
            /// <summary>-1 player off, +1 player on, 0 none.</summary>
            public int Marker;
            /// <summary>32x32 cells, bottom row first, as TeamLogos and Faces make them.</summary>
            public Color32[] Face, LeftLogo, RightLogo;
            public Color32 Bg, Fg;
            public float Seconds;
            public bool Stripes;
            /// <summary>A pinned sponsor shown whole (PinnedFrames).</summary>
            internal Item Show;
        }

        /// <summary>Pixels bottom row first, with the border's mean colour and the mean ink colour.</summary>
        internal sealed class Img { public int W, H; public Color32[] Px; public Color32 Edge, Avg; public bool Solid; }

        /// <summary>One logo slot: an image file, a read-back texture, or a sponsor name as text.</summary>
        internal sealed class Entry { public string Name, Key, Path, Text; public Img Img; }

        /// <summary>
        /// A playlist item: logos side by side (Entries), a text line, or a live text such as the
        /// clock. Logo items are drawn once into Pix and copied from there.
        /// </summary>
        internal sealed class Item
        {
            public string Name, Text, Caption;
            public List<Entry> Entries;
            public Func<string> Live;
            public Color32[] Pix;
        }

        private readonly int _index;
        private readonly Texture2D _tex;
        /// <summary>
        /// Cells are kept top row first: _cur is the content being drawn, _from the screen a
        /// transition starts from, _out what is shown and _sent what the texture holds.
        /// </summary>
        private readonly Color32[] _cur = new Color32[W * H], _from = new Color32[W * H], _out = new Color32[W * H], _sent = new Color32[W * H];
        private readonly Color32[] _px = new Color32[W * S * H * S];
        private bool _uploaded, _sentDots;

        private AdsConfig _cfg;
        private readonly List<Item> _items = new List<Item>(), _pinned = new List<Item>(), _builtin = new List<Item>(), _game = new List<Item>();
        private readonly Queue<Item> _due = new Queue<Item>();
        private readonly List<string> _names = new List<string>();
        private bool _gameOnly, _dots, _dotFont;
        private string _face = "Bahnschrift", _trans = "mix", _layout = "split";
        private int _weight = 700, _side = 1;
        private Color32 _fg = new Color32(255, 255, 255, 255), _bg = new Color32(0, 0, 0, 255);
        private float _secs = 6f;

        private float _last = -1f, _itemT, _transT = TransTime;
        private Item _item;
        private int _pos, _pinI, _mark, _switches;
        private string _kind = "none";
        private List<Frame> _seq;
        private int _seqI;
        private float _seqT;
        private bool _seqOwned;
        private float _goalT, _goalLen;
        private string _goalWord, _goalScorer, _goalSlogan;
        private Color32 _goalBg, _goalFg;
        private string _hold;
        private Item _holdItem;

        public LedBoard(int index)
        {
            _index = index;
            _pos = _pinI = index;
            // The name prefix keeps AdBoards from taking this texture for a game advert.
            _tex = new Texture2D(W * S, H * S, TextureFormat.RGBA32, false) { name = $"FM27StadiumMod_Led{index}", hideFlags = HideFlags.DontUnloadUnusedAsset };
            _tex.wrapMode = TextureWrapMode.Clamp;
            _tex.filterMode = FilterMode.Bilinear;
        }

        public Texture Texture => _tex;
        /// <summary>Live boards: the clock shows the match minute and the built-in sponsors come by minute.</summary>
        public bool MatchMode { get; set; }
        /// <summary>Home colours: the fallback frame colours and the backing of logos lost on the board's own background.</summary>
        public Color TeamBg { get; set; } = new Color(0.78f, 0.06f, 0.18f);
        public Color TeamFg { get; set; } = Color.white;
        /// <summary>Freezes the playlist; goals and sequences still play.</summary>
        public bool Paused { get; set; }
        /// <summary>True when the config yields own texts, logos or sponsors.</summary>
        public bool HasOwnContent { get; private set; }
        public bool GoalActive => _goalT < _goalLen;
        public bool SequenceActive => _seq != null;
        public IEnumerable<string> ItemNames => _names;
        public string Holding { get => _hold; set => Hold(value); }

        /// <summary>Freezes the board on the item that carries this logo (null releases).</summary>
        public void Hold(string file)
        {
            _hold = string.IsNullOrEmpty(file) ? null : file;
            _holdItem = null;
            Switch();
        }

        public void Configure(AdsConfig a)
        {
            var was = _item?.Name;
            _cfg = a;
            _items.Clear(); _pinned.Clear(); _builtin.Clear(); _game.Clear(); _names.Clear();
            _gameOnly = false; _holdItem = null; _item = null;
            HasOwnContent = false;
            if (a == null) return;
            _fg = ConfigStore.TryColor(a.TextColor, out var fg) ? fg : Color.white;
            _bg = ConfigStore.TryColor(a.Background, out var bg) ? bg : Color.black;
            _dots = a.LedDots;
            _secs = a.Seconds > 0f ? Mathf.Clamp(a.Seconds, 1f, 60f) : 6f;
            _trans = (a.Transition ?? "mix").ToLowerInvariant();
            _layout = (a.BoardLayout ?? "split").ToLowerInvariant();
            _side = Math.Clamp(a.SideBySide, 1, 5);
            // Legacy font names fall through to sport.
            (_face, _weight) = a.Font switch
            {
                "condensed" => ("Bahnschrift SemiBold Condensed", 600),
                "impact" => ("Impact", 400),
                "black" => ("Arial Black", 900),
                "dot" => ("Bahnschrift", 400),
                _ => ("Bahnschrift", 700),
            };
            _dotFont = a.Font == "dot";

            // Own logos: the folder's files (all of them when none are chosen, none for stadiums
            // without their own entry), the chosen library files and the club's sponsors, a
            // sponsor without a library logo as its name. Pinned files are kept apart.
            var logos = new List<Entry>();
            if (!a.NoFolderLogos)
            {
                var dir = Path.Combine(Plugin.DataDir, "ads");
                var pinned = (a.Pinned ?? Array.Empty<string>()).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var files = a.Logos != null && a.Logos.Length > 0 ? a.Logos
                    : Directory.Exists(dir) ? Directory.GetFiles(dir).Where(IsImage).Select(Path.GetFileName).OrderBy(x => x).ToArray() : Array.Empty<string>();
                foreach (var f in files)
                    if (!string.IsNullOrEmpty(f) && !pinned.Contains(f, StringComparer.OrdinalIgnoreCase))
                        logos.Add(new Entry { Name = f, Key = f, Path = Path.Combine(dir, f) });
                foreach (var f in pinned) _pinned.Add(Single(new Entry { Name = f, Key = f, Path = Path.Combine(dir, f) }));
            }
            foreach (var rel in a.Library ?? Array.Empty<string>())
                if (!string.IsNullOrEmpty(rel))
                    logos.Add(new Entry { Name = Path.GetFileNameWithoutExtension(rel), Key = rel, Path = SponsorLibrary.FullPath(rel) });
            var off = new HashSet<string>(a.SponsorsOff ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var sp in a.SponsorNames ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(sp) || off.Contains(sp)) continue;
                var rel = SponsorLibrary.Find(sp);
                logos.Add(new Entry { Name = "[sponsor] " + sp, Key = rel ?? sp, Path = rel != null ? SponsorLibrary.FullPath(rel) : null, Text = sp });
            }
            var texts = (a.Texts ?? Array.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).ToList();
            HasOwnContent = logos.Select(Single).Concat(_pinned).Any(Ready) || texts.Count > 0;

            // The order's keys; the ones naming game data this board has no source for (goals,
            // titles, league, form, talk, upset, poll, milestone, scores) add nothing.
            var order = a.Order != null && a.Order.Length > 0 ? a.Order : new[] { "board" };
            foreach (var key in order)
                switch (key)
                {
                    case "board": Group(logos, _layout); Texts(texts); break;
                    case "logos": Group(logos, "split"); break;
                    case "logo": Group(logos, "full"); break;
                    case "texts": Texts(texts); break;
                    case "clock": _items.Add(new Item { Name = "clock", Live = Clock }); break;
                    case "next": _items.Add(new Item { Name = "next", Caption = "SONRAKİ MAÇ", Live = () => ClubDirectory.NextMatchText }); break;
                }
            foreach (var (id, path) in BuiltInSponsors.Files())
                _builtin.Add(Single(new Entry { Name = "[sponsor] " + Path.GetFileNameWithoutExtension(id), Key = id, Path = path }));

            foreach (var it in _items.Concat(_pinned))
                foreach (var n in it.Entries != null ? it.Entries.Select(e => e.Name) : new[] { it.Name })
                    if (!_names.Contains(n)) _names.Add(n);
            // A reconfigure keeps the item on screen when it is still in the playlist.
            if (was != null) _item = _items.Concat(_pinned).FirstOrDefault(i => i.Name == was);
            if (_index == 0 && MatchMode)
                Plugin.Logger.LogInfo($"LED: {_items.Count} item(s), {_pinned.Count} pinned, {_builtin.Count} built-in, own content {HasOwnContent}");
        }

        /// <summary>Logos per item: one (full), SideBySide (split), or the two in turn (mixed).</summary>
        private void Group(List<Entry> logos, string layout)
        {
            int per = layout == "full" ? 1 : _side;
            bool alone = false;
            for (int i = 0; i < logos.Count;)
            {
                int n = Math.Min(layout == "mixed" && alone ? 1 : per, logos.Count - i);
                var part = logos.GetRange(i, n);
                _items.Add(new Item { Name = string.Join(" + ", part.Select(e => e.Name)), Entries = part });
                i += n;
                alone = !alone;
            }
        }

        private void Texts(List<string> texts)
        {
            foreach (var t in texts) _items.Add(new Item { Name = t, Text = t });
        }

        private static Item Single(Entry e) => new Item { Name = e.Name, Entries = new List<Entry> { e } };

        private static bool IsImage(string f) =>
            f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase);

        private string Clock() =>
            MatchMode && GoalWatcher.Minute > 0f ? $"{(int)GoalWatcher.Minute}'" : DateTime.Now.ToString("HH:mm");

        /// <summary>
        /// The game's adverts join the playlist, or make it up alone when only is set; they stay
        /// until the next Configure.
        /// </summary>
        public void SetGameAds(List<Texture> ads, bool only)
        {
            _game.Clear();
            foreach (var t in ads ?? new List<Texture>())
            {
                if (t == null) continue;
                try
                {
                    int id = t.GetInstanceID();
                    if (!_reads.TryGetValue(id, out var img)) _reads[id] = img = Read(t);
                    if (img != null) _game.Add(Single(new Entry { Name = t.name, Key = t.name ?? "", Img = img }));
                }
                catch (Exception e) { Plugin.Logger.LogWarning($"LED game advert {t.name}: {e.Message}"); }
            }
            _gameOnly = only && _game.Count > 0;
            _item = null;
        }

        /// <summary>The list without the indexes in off (null keeps all).</summary>
        public static List<Texture> WithoutOff(IReadOnlyList<Texture> list, int[] off)
        {
            var r = new List<Texture>();
            for (int i = 0; list != null && i < list.Count; i++)
                if (off == null || Array.IndexOf(off, i) < 0) r.Add(list[i]);
            return r;
        }

        /// <summary>Relative luminance (0 black to 1 white) of an sRGB colour.</summary>
        public static float Lum(Color c) => 0.2126f * Lin(c.r) + 0.7152f * Lin(c.g) + 0.0722f * Lin(c.b);

        private static float Lin(float v) => v <= 0.04045f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f);

        /// <summary>
        /// Goal animation for Goal.Seconds: the goal word (automatic for null, GOOOOL or auto)
        /// flashing, then the scorer, then the slogan in the team colours when one is given.
        /// </summary>
        public void StartGoal(string scorer, Color bg, Color fg, string slogan)
        {
            var g = _cfg?.Goal;
            var word = g?.Text?.Trim();
            if (string.IsNullOrEmpty(word) || word.Equals("GOOOOL", StringComparison.OrdinalIgnoreCase) || word.Equals("auto", StringComparison.OrdinalIgnoreCase))
                word = GoalWords.Auto;
            _goalWord = word;
            _goalScorer = scorer;
            _goalSlogan = slogan;
            _goalBg = bg; _goalFg = fg;
            _goalLen = g != null && g.Seconds > 0f ? Mathf.Clamp(g.Seconds, 3f, 60f) : 10f;
            _goalT = 0f;
            _transT = TransTime;   // a hard cut into the goal
        }

        /// <summary>The scorer resolved after the goal started.</summary>
        public void SetGoalScorer(string scorer)
        {
            if (!string.IsNullOrEmpty(scorer)) _goalScorer = scorer;
        }

        /// <summary>
        /// Plays the frames in order, each for its own Seconds, instead of the playlist. Club-owned
        /// frames (substitutions) queue behind a club-owned sequence still playing; anything else
        /// replaces the running sequence.
        /// </summary>
        public void PlaySequence(IReadOnlyList<Frame> frames, bool clubOwned)
        {
            if (frames == null || frames.Count == 0) return;
            if (clubOwned && _seqOwned && _seq != null) { _seq.AddRange(frames.Where(f => f != null)); return; }
            _seq = frames.Where(f => f != null).ToList();
            if (_seq.Count == 0) { _seq = null; return; }
            _seqI = 0; _seqT = 0f; _seqOwned = clubOwned;
            Switch();
        }

        public void StopSequence()
        {
            if (_seq == null) return;
            _seq = null;
            Switch();
        }

        /// <summary>One frame per pinned sponsor logo, each seconds long.</summary>
        public List<Frame> PinnedFrames(float seconds) => _pinned.Select(p => new Frame { Show = p, Seconds = seconds }).ToList();

        /// <summary>Advances by the unscaled time since the last call and draws into Texture.</summary>
        public void Render()
        {
            float now = Time.unscaledTime;
            float dt = _last < 0f ? 0f : Mathf.Clamp(now - _last, 0f, 0.25f);
            _last = now;
            BuiltInsDue();
            if (GoalActive)
            {
                _goalT += dt;
                DrawGoal();
                if (!GoalActive) Switch();
            }
            else if (_seq != null)
            {
                _seqT += dt;
                if (_seqT >= Mathf.Max(0.5f, _seq[_seqI].Seconds))
                {
                    _seqT = 0f;
                    if (++_seqI >= _seq.Count) _seq = null;
                    Switch();
                }
                if (_seq != null) DrawFrame(_seq[_seqI]);
                else DrawPlaylist(0f);
            }
            else DrawPlaylist(Paused ? 0f : dt);
            _transT += dt;
            Compose();
            Upload();
        }

        /// <summary>In a match the built-in sponsors are queued at 15', 45' and 75', once each.</summary>
        private void BuiltInsDue()
        {
            if (!MatchMode || _builtin.Count == 0) return;
            float m = GoalWatcher.Minute;
            int passed = m >= 75f ? 3 : m >= 45f ? 2 : m >= 15f ? 1 : 0;
            if (m < 1f) _mark = 0;
            else if (passed > _mark) { _mark = passed; foreach (var b in _builtin) _due.Enqueue(b); }
        }

        private void DrawPlaylist(float dt)
        {
            if (_hold != null) { DrawItem(_holdItem ??= HeldItem(), 0f); return; }
            if (_item == null || (_itemT += dt) >= Duration(_item))
            {
                var next = Next();
                if (next != _item) Switch();
                _item = next;
                _itemT = 0f;
            }
            if (_item == null) Box(0, 0, W, H, _bg);
            else DrawItem(_item, _itemT);
        }

        private Item Next()
        {
            while (_due.Count > 0) { var d = _due.Dequeue(); if (Ready(d)) return d; }
            // A pinned sponsor follows every other item.
            if (!_gameOnly && _pinned.Count > 0 && _item != null && !_pinned.Contains(_item))
            {
                var p = _pinned[_pinI++ % _pinned.Count];
                if (Ready(p)) return p;
            }
            // Outside a match the built-in sponsors simply take their turn.
            int own = _items.Count, n = _gameOnly ? _game.Count : own + _game.Count + (MatchMode ? 0 : _builtin.Count);
            for (int k = 0; k < n; k++)
            {
                int i = _pos++ % n;
                var it = _gameOnly ? _game[i] : i < own ? _items[i] : i < own + _game.Count ? _game[i - own] : _builtin[i - own - _game.Count];
                if (Ready(it)) return it;
            }
            return !_gameOnly && _pinned.Count > 0 ? _pinned[_pinI++ % _pinned.Count] : null;
        }

        private static bool Ready(Item it)
        {
            if (it.Live != null) return !string.IsNullOrWhiteSpace(it.Live());
            if (it.Entries == null) return !string.IsNullOrEmpty(it.Text);
            return it.Entries.Any(e => e.Img != null || e.Text != null || Load(e.Path) != null);
        }

        /// <summary>Seconds, or long enough for a wide text to scroll through.</summary>
        private float Duration(Item it)
        {
            var text = it.Live != null ? it.Live() : it.Text;
            var m = it.Entries == null && it.Caption == null ? Mask(text, 24) : null;
            return m != null && m.W > W - 4 ? Mathf.Max(_secs, (m.W + W) / ScrollSpeed + 0.5f) : _secs;
        }

        private Item HeldItem()
        {
            foreach (var it in _items.Concat(_pinned).Concat(_game))
                if (it.Entries != null && it.Entries.Any(e => string.Equals(e.Key, _hold, StringComparison.OrdinalIgnoreCase)))
                    return it;
            return Single(new Entry { Name = _hold, Key = _hold, Path = Path.Combine(Plugin.DataDir, "ads", _hold) });
        }

        private void DrawItem(Item it, float t)
        {
            if (it.Entries != null)
            {
                if (it.Pix != null) { Array.Copy(it.Pix, _cur, _cur.Length); return; }
                int n = it.Entries.Count;
                for (int i = 0; i < n; i++) DrawEntry(it.Entries[i], i * W / n, (i + 1) * W / n);
                it.Pix = (Color32[])_cur.Clone();
                return;
            }
            Box(0, 0, W, H, _bg);
            var text = it.Live != null ? it.Live() : it.Text;
            if (it.Caption != null)
            {
                Write(BoardText.T(it.Caption), 2, W - 2, 1, 13, _fg, -1f);
                Write(text, 2, W - 2, 16, 15, _fg, -1f);
            }
            else Write(text, 2, W - 2, 4, 24, _fg, t);
        }

        /// <summary>
        /// One logo fitted into its slot with a 2-cell margin, zoomed by LogoScales and moved by
        /// LogoOffsets ([dx, dy] in cells, dy upwards), box-sampled and clipped to the slot.
        /// </summary>
        private void DrawEntry(Entry e, int sx, int ex)
        {
            var img = e.Img ?? Load(e.Path);
            Box(sx, 0, ex, H, SlotBg(e.Key, img));
            if (img == null) { Write(e.Text, sx + 2, ex - 2, 4, 24, _fg, -1f); return; }
            int sw = ex - sx, pct = 100;
            if (_cfg?.LogoScales != null && _cfg.LogoScales.TryGetValue(e.Key, out var p)) pct = p;
            int[] off = null;
            _cfg?.LogoOffsets?.TryGetValue(e.Key, out off);
            float k = Mathf.Min((sw - 4f) / img.W, (H - 4f) / img.H) * Mathf.Clamp(pct, 40, 300) / 100f;
            int dw = Mathf.Max(1, Mathf.RoundToInt(img.W * k)), dh = Mathf.Max(1, Mathf.RoundToInt(img.H * k));
            bool has = off != null && off.Length == 2;
            int left = sx + (sw - dw) / 2 + (has ? off[0] : 0), top = (H - dh) / 2 - (has ? off[1] : 0);
            for (int y = 0; y < dh; y++)
            {
                int yy = top + y;
                if (yy < 0 || yy >= H) continue;
                // Source rows counted from the top; the image is stored bottom row first.
                int r0 = (int)(y / k), r1 = Math.Min(img.H, Math.Max(r0 + 1, (int)((y + 1) / k)));
                for (int x = 0; x < dw; x++)
                {
                    int xx = left + x;
                    if (xx < sx || xx >= ex) continue;
                    int c0 = (int)(x / k), c1 = Math.Min(img.W, Math.Max(c0 + 1, (int)((x + 1) / k)));
                    int r = 0, g = 0, b = 0, a = 0, n = 0;
                    for (int sy = r0; sy < r1; sy++)
                        for (int sc = c0; sc < c1; sc++)
                        {
                            var q = img.Px[(img.H - 1 - sy) * img.W + sc];
                            r += q.r * q.a; g += q.g * q.a; b += q.b * q.a; a += q.a; n++;
                        }
                    if (a == 0) continue;
                    _cur[yy * W + xx] = Mix(_cur[yy * W + xx], new Color32((byte)(r / a), (byte)(g / a), (byte)(b / a), 255), a / n);
                }
            }
        }

        /// <summary>
        /// A hex from LogoBackgrounds; none = the board background; auto = the logo's own edge
        /// colour when its edges are opaque, else the board background, or the team colour (then
        /// white or black) when the logo would vanish on it.
        /// </summary>
        private Color32 SlotBg(string key, Img img)
        {
            string mode = null;
            if (key != null) _cfg?.LogoBackgrounds?.TryGetValue(key, out mode);
            if (mode != null && mode != "auto" && mode != "none") return ConfigStore.TryColor(mode, out var c) ? c : _bg;
            if (mode == "none" || img == null) return _bg;
            if (img.Solid) return img.Edge;
            float ink = Lum(img.Avg);
            if (Mathf.Abs(ink - Lum(_bg)) >= 0.25f) return _bg;
            if (Mathf.Abs(ink - Lum(TeamBg)) >= 0.25f) return TeamBg;
            return ink > 0.5f ? new Color32(0, 0, 0, 255) : new Color32(255, 255, 255, 255);
        }

        private void DrawFrame(Frame f)
        {
            if (f.Show != null) { DrawItem(f.Show, 0f); return; }
            Color32 bg = f.Bg.a == 0 ? TeamBg : f.Bg, fg = f.Fg.a == 0 ? TeamFg : f.Fg;
            Box(0, 0, W, H, bg);
            if (f.Stripes) Stripes(bg, 0f);
            int x0 = 3, x1 = W - 3;
            if (f.LeftLogo != null) { Cells(f.LeftLogo, x0); x0 += 36; }
            if (f.Face != null) { Cells(f.Face, x0); x0 += 35; }
            if (f.Number > 0)
            {
                Box(x0, 2, x0 + 30, H - 2, fg);
                Write(f.Number.ToString(), x0 + 1, x0 + 29, 5, 22, bg, -1f);
                x0 += 35;
            }
            if (f.RightLogo != null) { x1 -= 32; Cells(f.RightLogo, x1); x1 -= 4; }
            if (f.Marker != 0) { x1 -= 13; Arrow(x1, f.Marker); x1 -= 5; }
            if (string.IsNullOrEmpty(f.Line2)) Write(f.Line1, x0, x1, 4, 24, fg, -1f);
            else { Write(f.Line1, x0, x1, 0, 16, fg, -1f); Write(f.Line2, x0, x1, 17, 14, fg, -1f); }
        }

        private void DrawGoal()
        {
            bool slogan = !string.IsNullOrWhiteSpace(_goalSlogan);
            float t = _goalT, wordEnd = _goalLen * (slogan ? 0.45f : 0.6f), nameEnd = slogan ? _goalLen * 0.8f : _goalLen;
            Color32 bg = _goalBg, fg = _goalFg;
            if (t < wordEnd)
            {
                // The word flashes in swapped colours over running stripes, then settles.
                if (t < wordEnd * 0.6f && ((int)(t / 0.2f) & 1) == 1) (bg, fg) = (fg, bg);
                Box(0, 0, W, H, bg);
                Stripes(bg, t * 40f);
                Write(_goalWord, 2, W - 2, 1, 30, fg, -1f);
            }
            else if (t < nameEnd)
            {
                Box(0, 0, W, H, bg);
                if (string.IsNullOrWhiteSpace(_goalScorer)) Write(_goalWord, 2, W - 2, 1, 30, fg, -1f);
                else { Write(_goalWord, 2, W - 2, 0, 12, fg, -1f); Write(_goalScorer, 2, W - 2, 12, 20, fg, -1f); }
            }
            else
            {
                Box(0, 0, W, H, TeamBg);
                Write(_goalSlogan, 2, W - 2, 3, 26, TeamFg, -1f);
            }
        }

        /// <summary>Diagonal bands a little darker (on light colours) or lighter than bg.</summary>
        private void Stripes(Color32 bg, float shift)
        {
            var band = Mix(bg, Lum(bg) > 0.5f ? new Color32(0, 0, 0, 255) : new Color32(255, 255, 255, 255), 40);
            int s = (int)shift;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (((x + y + s) / 8 & 1) == 0) _cur[y * W + x] = band;
        }

        /// <summary>32x32 cells (bottom row first) at column x, blended by their alpha.</summary>
        private void Cells(Color32[] cells, int x)
        {
            if (cells.Length < 32 * 32) return;
            for (int y = 0; y < 32; y++)
                for (int i = 0; i < 32; i++)
                {
                    var q = cells[(31 - y) * 32 + i];
                    int xx = x + i;
                    if (q.a > 0 && xx >= 0 && xx < W) _cur[y * W + xx] = Mix(_cur[y * W + xx], q, q.a);
                }
        }

        /// <summary>Green triangle up for the player coming on, red down for the one going off.</summary>
        private void Arrow(int x, int marker)
        {
            var c = marker > 0 ? new Color32(40, 210, 70, 255) : new Color32(230, 40, 40, 255);
            for (int r = 0; r < 12; r++)
            {
                int half = marker > 0 ? r / 2 : (11 - r) / 2;
                Box(x + 6 - half, 10 + r, x + 7 + half, 11 + r, c);
            }
        }

        private void Box(int x0, int y0, int x1, int y1, Color32 c)
        {
            c.a = 255;
            for (int y = Math.Max(0, y0); y < Math.Min(H, y1); y++)
                for (int x = Math.Max(0, x0); x < Math.Min(W, x1); x++) _cur[y * W + x] = c;
        }

        private GdiText.Mask Mask(string s, int h) => string.IsNullOrWhiteSpace(s) ? null : GdiText.Render(s, _face, _weight, h);

        /// <summary>
        /// Text centred between x0 and x1 in a band h rows high from row y. Too wide, it scrolls in
        /// from the right when t (seconds on screen) is given, else it is squeezed to fit.
        /// </summary>
        private void Write(string s, int x0, int x1, int y, int h, Color32 c, float t)
        {
            var m = Mask(s, h);
            if (m == null) return;
            int avail = x1 - x0, top = y + (h - m.H) / 2;
            if (m.W <= avail) Blit(m, x0 + (avail - m.W) / 2, top, m.W, c, x0, x1);
            else if (t >= 0f) Blit(m, x1 - (int)(t * ScrollSpeed), top, m.W, c, x0, x1);
            else Blit(m, x0, top, avail, c, x0, x1);
        }

        /// <summary>The mask at (x, y), w cells wide (nearest sampling), clipped to columns clip0..clip1.</summary>
        private void Blit(GdiText.Mask m, int x, int y, int w, Color32 c, int clip0, int clip1)
        {
            for (int r = 0; r < m.H; r++)
            {
                int yy = y + r;
                if (yy < 0 || yy >= H) continue;
                for (int i = 0; i < w; i++)
                {
                    int xx = x + i;
                    if (xx < clip0 || xx >= clip1) continue;
                    int a = m.A[r * m.W + (w == m.W ? i : i * m.W / w)];
                    // The classic LED font lights a cell fully or not at all.
                    if (_dotFont) a = a > 110 ? 255 : 0;
                    if (a > 0) _cur[yy * W + xx] = Mix(_cur[yy * W + xx], c, a);
                }
            }
        }

        private static Color32 Mix(Color32 d, Color32 s, int a) =>
            new Color32((byte)(d.r + (s.r - d.r) * a / 255), (byte)(d.g + (s.g - d.g) * a / 255), (byte)(d.b + (s.b - d.b) * a / 255), 255);

        private static readonly string[] Kinds = { "down", "left", "up", "fade", "right" };

        /// <summary>Starts a transition from what is on screen now.</summary>
        private void Switch()
        {
            Array.Copy(_out, _from, _out.Length);
            _transT = 0f;
            _kind = _trans != "mix" ? _trans : Kinds[_switches++ % Kinds.Length];
        }

        /// <summary>
        /// The new content slides in from the top (down), the bottom (up), the right (left) or the
        /// left (right), pushing the old one out, or fades over it.
        /// </summary>
        private void Compose()
        {
            if (_transT >= TransTime || _kind == "none") { Array.Copy(_cur, _out, _out.Length); return; }
            float p = _transT / TransTime;
            int s;
            switch (_kind)
            {
                case "down":
                    s = (int)(p * H);
                    for (int y = 0; y < H; y++) Array.Copy(y < s ? _cur : _from, (y < s ? y + H - s : y - s) * W, _out, y * W, W);
                    break;
                case "up":
                    s = (int)(p * H);
                    for (int y = 0; y < H; y++) Array.Copy(y >= H - s ? _cur : _from, (y >= H - s ? y - (H - s) : y + s) * W, _out, y * W, W);
                    break;
                case "left":
                    s = (int)(p * W);
                    for (int y = 0; y < H; y++) { Array.Copy(_from, y * W + s, _out, y * W, W - s); Array.Copy(_cur, y * W, _out, y * W + W - s, s); }
                    break;
                case "right":
                    s = (int)(p * W);
                    for (int y = 0; y < H; y++) { Array.Copy(_cur, y * W + W - s, _out, y * W, s); Array.Copy(_from, y * W, _out, y * W + s, W - s); }
                    break;
                default:
                    int a = (int)(p * 255);
                    for (int i = 0; i < _out.Length; i++) _out[i] = Mix(_from[i], _cur[i], a);
                    break;
            }
        }

        /// <summary>Brightness (of 256) of the 3x3 pixels of one cell in dot mode: bright centre, dim rim.</summary>
        private static readonly int[] Dot = { 110, 180, 110, 180, 256, 180, 110, 180, 110 };

        /// <summary>Scales the cells up into the texture, skipped when nothing changed.</summary>
        private void Upload()
        {
            bool same = _uploaded && _sentDots == _dots;
            for (int i = 0; same && i < _out.Length; i++)
                same = _out[i].r == _sent[i].r && _out[i].g == _sent[i].g && _out[i].b == _sent[i].b;
            if (same) return;
            Array.Copy(_out, _sent, _out.Length);
            _uploaded = true; _sentDots = _dots;
            int tw = W * S;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    var c = _out[y * W + x];
                    for (int j = 0; j < S; j++)
                        for (int i = 0; i < S; i++)
                        {
                            int k = _dots ? Dot[j * S + i] : 256;
                            // Texture rows run bottom-up; the cells are kept top row first.
                            _px[((H - 1 - y) * S + j) * tw + x * S + i] = new Color32((byte)(c.r * k >> 8), (byte)(c.g * k >> 8), (byte)(c.b * k >> 8), 255);
                        }
                }
            _tex.SetPixels32(_px);
            _tex.Apply(false, false);
        }

        /// <summary>Decoded logo files by path, kept until the file's write time changes; a file that fails stays null.</summary>
        private static readonly Dictionary<string, (DateTime at, Img img)> _files = new Dictionary<string, (DateTime, Img)>();
        /// <summary>Game adverts read back, by texture instance id.</summary>
        private static readonly Dictionary<int, Img> _reads = new Dictionary<int, Img>();

        private static Img Load(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var at = File.GetLastWriteTimeUtc(path);
            if (_files.TryGetValue(path, out var hit) && hit.at == at) return hit.img;
            Img img = null;
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try { if (ImageConversion.LoadImage(t, File.ReadAllBytes(path), false)) img = Read(t); }
            catch (Exception e) { Plugin.Logger.LogWarning($"LED logo {Path.GetFileName(path)}: {e.Message}"); }
            finally { UnityEngine.Object.Destroy(t); }
            _files[path] = (at, img);
            return img;
        }

        /// <summary>
        /// Any texture, compressed or not, blitted through a temporary render texture at no more
        /// than the board's pixel size and read back, as TeamLogos and GameAdCache do.
        /// </summary>
        private static Img Read(Texture t)
        {
            if (t == null || t.width <= 0 || t.height <= 0) return null;
            float k = Mathf.Min(1f, Mathf.Min(W * S / (float)t.width, H * S / (float)t.height));
            int w = Mathf.Max(1, Mathf.RoundToInt(t.width * k)), h = Mathf.Max(1, Mathf.RoundToInt(t.height * k));
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            var read = new Texture2D(w, h, TextureFormat.RGBA32, false);
            try
            {
                Graphics.Blit(t, rt);
                RenderTexture.active = rt;
                read.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                read.Apply(false, false);
                var src = read.GetPixels32();
                var img = new Img { W = w, H = h, Px = new Color32[w * h] };
                long er = 0, eg = 0, eb = 0, ea = 0, ar = 0, ag = 0, ab = 0;
                int en = 0, an = 0;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        var q = img.Px[y * w + x] = src[y * w + x];
                        if (q.a > 128) { ar += q.r; ag += q.g; ab += q.b; an++; }
                        if (x > 0 && y > 0 && x < w - 1 && y < h - 1) continue;
                        er += q.r; eg += q.g; eb += q.b; ea += q.a; en++;
                    }
                img.Edge = new Color32((byte)(er / en), (byte)(eg / en), (byte)(eb / en), 255);
                img.Solid = ea / en >= 230;
                img.Avg = an > 0 ? new Color32((byte)(ar / an), (byte)(ag / an), (byte)(ab / an), 255) : img.Edge;
                return img;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Object.Destroy(read);
            }
        }
    }
}
