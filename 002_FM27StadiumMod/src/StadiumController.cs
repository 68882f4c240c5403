/*
 * Polls for the scene's Stadium object every two seconds and waits six seconds after a new
 * instance appears. It then applies the per-stadium config, and applies it again whenever the
 * config version changes or a reapply is requested. Once settled, every frame polls GoalWatcher
 * and renders the LED boards at most every 0.04 s. Watcher events such as goals, kick-off,
 * substitutions, VAR, added time and the final whistle queue frame sequences on all boards. State
 * shared across methods includes the current instance id, the last applied config versions and the
 * set of timed moments already shown. Detecting a new stadium instance resets the first two and
 * the apply-side flags, and UpdateLed clears the third for that instance.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FM.Graphics.StadiumBuilder;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FM27StadiumMod
{
    /// <summary>
    /// Applies the per-stadium configs to Stadium objects and drives the
    /// match-moment LED boards and effects.
    /// </summary>
    public class StadiumController : MonoBehaviour
    {
        /// <summary>
        /// Seconds between Stadium scans in Update; after an exception the next scan waits 15
        /// seconds instead.
        /// </summary>
        private const float PollInterval = 2f;
        /// <summary>
        /// Delay after a new stadium instance is detected before configs are applied, match events
        /// are polled or LEDs are drawn.
        /// </summary>
        private const float SettleDelay = 6f;
        /// <summary>
        /// Seconds after settling before the second automatic dump, taken only when AutoDump is on.
        /// </summary>
        private const float SecondDumpDelay = 60f;
        /// <summary>
        /// Minimum gap between LED renders, which caps rendering at 25 frames per second.
        /// </summary>
        private const float LedFrame = 0.04f;
        private float _nextPoll;
        private float _nextLed;
        /// <summary>
        /// Unity instance id of the managed stadium; 0 means none, and a different id marks a scene
        /// (re)load.
        /// </summary>
        private int _stadiumInstance;
        private float _settledAt;
        private bool _firstDumpDone;
        private bool _secondDumpDone;
        private bool _announced;
        /// <summary>
        /// Set once the settle delay has passed and cleared whenever the stadium disappears or
        /// changes; gates GoalWatcher.Poll, UpdateLed, the scoreboards and the light show.
        /// </summary>
        private bool _ready;
        private Stadium _stadium;
        /// <summary>
        /// Latched by any exception in UpdateLed; once set, LED rendering stays off for the life of
        /// this component.
        /// </summary>
        private bool _ledBroken;
        /// <summary>
        /// Handlers are attached on the first Update only; without this flag every frame would add
        /// another set of subscriptions.
        /// </summary>
        private bool _hooked;

        public static StadiumController Instance { get; private set; }

        /// <summary>
        /// Each constructed component becomes the static Instance, which TestFireworks reads.
        /// </summary>
        public StadiumController(IntPtr ptr) : base(ptr) { Instance = this; }

        // Apply-path requests, serviced on the polling cadence.
        public static void RequestReapply() => s_reapply = true;
        /// <summary>
        /// Both request flags are read and cleared only in Update: PollNow makes the very next
        /// Update scan, RequestReapply is acted on at the next scan.
        /// </summary>
        public static void PollNow() => s_pollNow = true;
        private static bool s_reapply;
        private static bool s_pollNow;

        private void Update()
        {
            // Club directory -> backend, independent of poll/settle so the panel
            // is populated from the main menu.
            if (Time.unscaledTime > _nextClubStart) { _nextClubStart = Time.unscaledTime + 5f; try { ClubDirectory.Start(); } catch { } }

            // Subscriptions stay for the life of the component; none of these handlers is ever
            // detached.
            if (!_hooked)
            {
                _hooked = true;
                GoalWatcher.Goal += OnGoal;
                // The resolved scorer name goes to every board built so far; boards created later
                // by UpdateLed do not receive it.
                GoalWatcher.ScorerFound += s => { foreach (var l in _leds) l.SetGoalScorer(s); };
                // Kick-off ends the line-up sequence and, on the next line, stops a light show
                // still running.
                GoalWatcher.KickOff += EndLineup;
                GoalWatcher.KickOff += () => { if (Effects.ShowActive) Effects.StopLightShow(); };
                GoalWatcher.FinalWhistle += OnFinalWhistle;
                GoalWatcher.VarCheck += OnVarCheck;
                GoalWatcher.VarResult += OnVarResult;
                GoalWatcher.Substitution += OnSubstitution;
                GoalWatcher.AddedTime    += OnAddedTime;
            }

            // Match events and LED once the stadium has settled.
            if (_ready) { GoalWatcher.Poll(); UpdateLed(); }
            // These ticks run every frame whether or not a stadium has been found or has settled.
            SponsorData.Tick();
            FlagStore.Tick();
            Effects.Tick();
            // Seat research: watches the crowd seating of each new stadium for its first 25 s.
            SeatProbe.Tick();

            // Scoreboards are refreshed at most once a second, and only after settling.
            if (_ready && Time.unscaledTime > _boardAt)
            {
                _boardAt = Time.unscaledTime + 1f;
                try
                {
                    // Short names come from the club directory by team id; the literal fallbacks
                    // are used when a club or its short name is not found.
                    var home = ClubDirectory.FindById(SeatColorOverride.HomeTeamId)?.Short ?? "EV";
                    var away = ClubDirectory.FindById(SeatColorOverride.AwayTeamId)?.Short ?? "DEP";
                    Dressing.UpdateBoards(ScoreboardName(home), ScoreboardName(away),
                        GoalWatcher.HomeScore, GoalWatcher.AwayScore, (int)GoalWatcher.Minute);
                }
                catch { }
                // Light show in the home colours before kick-off, once per
                // stadium instance unless switched off for the stadium.
                if (_showFor != _stadiumInstance && !_kickedOff && GoalWatcher.Minute < 0.5f)
                {
                    // The instance is recorded before the config check, so the show is tried at
                    // most once per stadium instance, and only while the match minute is below 0.5
                    // and kick-off has not been seen.
                    _showFor = _stadiumInstance;
                    var st = ConfigStore.For(_stadium.StadiumID);
                    // Only an explicit LightShow false turns the show off; a missing config or a
                    // missing Effects block keeps it on.
                    if (st == null || st.Effects?.LightShow != false)
                        Effects.StartLightShow(GoalWatcher.HomeBg, GoalWatcher.HomeFg, 24f);
                }
            }
            // Failures are logged and swallowed every frame so they never reach the stadium
            // polling below.
            try { GameAdCache.Tick(); } catch (Exception e) { Plugin.Logger.LogWarning($"Advert cache: {e.Message}"); }
            try { StadiumWindow.Tick(); } catch (Exception e) { Plugin.Logger.LogError($"Window: {e}"); }
            // Independent of Stadium instances (also used from the menu).
            LiveRebuild.Tick();

            // Zeroing the deadline makes the check on the next line pass in this same frame.
            if (s_pollNow) { s_pollNow = false; _nextPoll = 0f; }
            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + PollInterval;

            try
            {
                // ConfigStore.Poll reports whether configs were reloaded; a forced reapply is
                // treated as a reload.
                var reloaded = ConfigStore.Poll();
                if (s_reapply)
                {
                    s_reapply = false;
                    reloaded = true;
                    // Texture refs from old decks must not survive a forced
                    // re-init (Cleanup would leave them referenced).
                    StadiumApplier.Forget();
                    AdBoards.Restore();
                    AdBoards.Forget();
                }
                // Only the first Stadium found is managed; with sorting disabled, which one that
                // is with several present is not defined.
                var all = UnityEngine.Object.FindObjectsByType<Stadium>(FindObjectsSortMode.None);
                var current = all != null && all.Length > 0 ? all[0] : null;

                if (current == null)
                {
                    // Records are dropped only when a stadium had been managed, so with no stadium
                    // present this runs once and not on every scan.
                    if (_stadiumInstance != 0)
                    {
                        StadiumApplier.Forget();
                        AdBoards.ForgetAll();
                        _stadiumInstance = 0;
                    }
                    _ready = false;
                    _stadium = null;
                    StadiumWindow.CurrentStadiumId = 0;   // no stadium loaded: the studio is back on the menu
                    return;
                }

                int instanceId = current.GetInstanceID();
                if (instanceId != _stadiumInstance)
                {
                    // Stadium scene (re)loaded; objects are rebuilt with their own
                    // defaults, so our records of game state are stale.
                    StadiumApplier.Forget();
                    AdBoards.ForgetAll();
                    GoalWatcher.ForgetUi();
                    SeatProbe.Reset();
                    _stadiumInstance = instanceId;
                    _stadium = current;
                    _ready = false;
                    // Starts the settle window; the early return below means nothing is applied on
                    // the scan that detects the instance.
                    _settledAt = Time.unscaledTime + SettleDelay;
                    _announced = _firstDumpDone = _secondDumpDone = false;
                    // Setting the versions to -1 makes the apply, LED configure and game-advert
                    // steps run again on their next comparison, provided ConfigStore.Version is
                    // never -1.
                    _appliedConfigVersion = _ledConfigVersion = _gameAdsVersion = -1;
                    Plugin.Logger.LogInfo($"Stadium detected (instance {instanceId}); waiting {SettleDelay}s for stands to load");
                    return;
                }

                // Scans inside the settle window return here, so _ready stays false and LEDs and
                // match events wait as well.
                if (Time.unscaledTime < _settledAt) return;
                _ready = true;

                int id = current.StadiumID;
                StadiumWindow.CurrentStadiumId = id;
                // The readiness line and config lookup are logged once per stadium instance.
                if (!_announced)
                {
                    _announced = true;
                    var cfg = ConfigStore.For(id);
                    Plugin.Logger.LogInfo($"Stadium ready: id={id}, capacity slots top='{Name(current.TopStand)}' left='{Name(current.LeftStand)}' " +
                        $"topLeft='{Name(current.TopLeftStand)}', pitch={current.PitchType}/{current.PitchPattern} -> " +
                        $"{(cfg != null ? "config entry found" : "no config entry (game default)")}");
                }

                // Refresh stands research
                if (Time.unscaledTime > _settledAt + 8f) Research.Dump(current);
                // Each dump runs once per stadium instance, since both flags are reset on
                // detection; the second comes 60 s after settling.
                if (Plugin.AutoDump.Value && !_firstDumpDone) { _firstDumpDone = true; StadiumDumper.DumpAll("auto-settled"); }
                if (Plugin.AutoDump.Value && !_secondDumpDone && Time.unscaledTime > _settledAt + SecondDumpDelay)
                { _secondDumpDone = true; StadiumDumper.DumpAll("auto-after-kickoff"); }

                // A reload or version change restores previous changes to the stadium and its ad
                // boards before applying verbosely, so the re-apply is always logged; on every other
                // scan Apply still runs quietly.
                if (reloaded || _appliedConfigVersion != ConfigStore.Version)
                {
                    StadiumApplier.RestoreAll();
                    AdBoards.Restore();
                    _appliedConfigVersion = ConfigStore.Version;
                    StadiumApplier.Apply(current, ConfigStore.For(id), verbose: true);
                }
                else
                {
                    StadiumApplier.Apply(current, ConfigStore.For(id), verbose: false);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"StadiumController: {e}");
                _nextPoll = Time.unscaledTime + 15f;   // back off after a failure
            }
        }

        /// <summary>
        /// -1 means nothing applied yet; each value is compared with ConfigStore.Version to decide
        /// when its step must run again.
        /// </summary>
        private int _appliedConfigVersion = -1, _ledConfigVersion = -1, _gameAdsVersion = -1;
        /// <summary>
        /// Boards are only ever added, never removed; board 0's GoalActive and SequenceActive stand
        /// for all boards, since every board receives the same calls.
        /// </summary>
        private readonly List<LedBoard> _leds = new List<LedBoard>();
        /// <summary>
        /// Reused every LED frame to pass the rendered textures to AdBoards.Apply in board order.
        /// </summary>
        private readonly List<Texture> _texs = new List<Texture>();

        /// <summary>
        /// Returns the stadium's Ads block only when it exists and is Enabled, otherwise null,
        /// which every caller treats as the LED being off; the off notice is logged once per
        /// stadium id.
        /// </summary>
        private AdsConfig CurrentAds()
        {
            if (_stadium == null) return null;
            var a = ConfigStore.For(_stadium.StadiumID)?.Ads;
            if (a == null || !a.Enabled)
            {
                if (_ledOffLogged != _stadium.StadiumID)
                {
                    _ledOffLogged = _stadium.StadiumID;
                    Plugin.Logger.LogInfo($"LED: off for stadium {_stadium.StadiumID} ({(a == null ? "no board settings" : "'LED panolar' switched off")}): game boards, no match moments");
                }
            }
            if (a == null || !a.Enabled) return null;
            return a;
        }

        /// <summary>
        /// Match-moment LED: all ribbon boards carry the same message. Only for
        /// stadiums whose board settings are switched on.
        /// </summary>
        private void UpdateLed()
        {
            // Frame rate limit plus the failure latch: after one exception no further LED work
            // happens.
            if (_ledBroken || Time.unscaledTime < _nextLed) return;
            _nextLed = Time.unscaledTime + LedFrame;
            try
            {
                var ads = CurrentAds();
                if (ads == null) return;
                // Variety sets the number of rendered boards, clamped to 1..8; e.g. 0 gives one
                // board and 12 gives eight. Extra boards from a higher earlier value stay in the
                // list but are not rendered.
                int n = System.Math.Clamp(ads.Variety, 1, 8);
                while (_leds.Count < n) _leds.Add(new LedBoard(_leds.Count));

                // Boards are reconfigured only when the config version moves; WithHomeSponsors
                // sets _ledConfigVersion to -1 when sponsor data arrives, which forces this block
                // again.
                if (_ledConfigVersion != ConfigStore.Version)
                {
                    _ledConfigVersion = ConfigStore.Version;
                    var ledAds = WithHomeSponsors(ads);
                    // Stadium without its own config entry: no folder logos,
                    // only the home club's sponsors or the game boards.
                    if (!ConfigStore.HasOwn(_stadium.StadiumID))
                    {
                        // NoFolderLogos is set on the value returned by ConfigStore.Clone, not on
                        // the ads object returned by CurrentAds.
                        ledAds = ConfigStore.Clone(new StadiumConfig { Ads = ledAds }).Ads;
                        ledAds.NoFolderLogos = true;
                        Plugin.Logger.LogInfo($"LED: stadium {_stadium.StadiumID} has no own settings -> home sponsors or game boards");
                    }
                    foreach (var l in _leds)
                    {
                        l.MatchMode = true;
                        l.TeamBg = GoalWatcher.HomeBg;
                        l.TeamFg = GoalWatcher.HomeFg;
                        l.Configure(ledAds);
                    }
                    // A non-blank TestScorer replays a goal animation each time the config version
                    // changes.
                    if (!string.IsNullOrWhiteSpace(ads.Goal?.TestScorer))
                        foreach (var l in _leds) l.StartGoal(ads.Goal.TestScorer, GoalWatcher.HomeBg, GoalWatcher.HomeFg, null);
                }
                // One-shot request from the window, cleared before the animation starts.
                if (StadiumWindow.TestGoalRequested)
                {
                    StadiumWindow.TestGoalRequested = false;
                    foreach (var l in _leds) l.StartGoal("TEST OYUNCU", GoalWatcher.HomeBg, GoalWatcher.HomeFg, null);
                }

                int instance = _stadium.GetInstanceID();
                // New stadium instance: kick-off state and the timed moments are reset, and both
                // team logos are requested through TeamLogos.Get ahead of their use in frames.
                if (_lineupFor != instance)
                {
                    _lineupFor = instance; _kickedOff = false; _timed.Clear();
                    TeamLogos.Get(SeatColorOverride.HomeTeamId); TeamLogos.Get(SeatColorOverride.AwayTeamId);
                    if (ads.Lineup)
                        ShowLineup();
                }
                // The line-up ends on the kick-off event or once the match minute reaches 1,
                // whichever comes first; EndLineup ignores later calls.
                if (!_kickedOff && GoalWatcher.Minute >= 1f) EndLineup();
                TimedShows(ads);

                // Every board in the first n renders on every frame, even when the game's own
                // boards are kept below.
                _texs.Clear();
                for (int i = 0; i < n; i++)
                {
                    _leds[i].Render();
                    _texs.Add(_leds[i].Texture);
                }

                // Own mode is the experimental setting or board 0 playing a goal or sequence;
                // outside it, branded competitions or boards without own content keep the game's
                // boards, restored once until own boards are applied again and clear the flag.
                var ownMode = ConfigStore.Current.Experimental || _leds[0].GoalActive || _leds[0].SequenceActive;
                // Branded competition or no own content: keep the game's own
                // boards.
                if (!ownMode && (SeatColorOverride.IsBrandedCompetition || !_leds[0].HasOwnContent))
                {
                    if (!_keptGameBoards) { _keptGameBoards = true; AdBoards.Restore(); Plugin.Logger.LogInfo("LED: game's own boards kept (cup branding or no own content)"); }
                    CentreBoard(ads);
                    return;
                }
                _keptGameBoards = false;
                AdBoards.Apply(_stadium, ads, _texs);
                CentreBoard(ads);
                // Runs once per config version, in experimental mode only, and only after the
                // game's advert textures are known.
                if (ConfigStore.Current.Experimental && _gameAdsVersion != ConfigStore.Version
                    && AdBoards.GameAds.Count > 0)
                {
                    _gameAdsVersion = ConfigStore.Version;
                    // Mode 'cups' acts as 'auto'. Example: auto, no branded competition and own
                    // content gives game false; the same without own content gives game and only
                    // both true, so boards carry only game adverts; 'always' with own content and
                    // no competition gives mixed.
                    var mode = (ads.GameAds ?? "auto").ToLowerInvariant();
                    if (mode == "cups") mode = "auto";
                    bool ownContent = _leds.Count > 0 && _leds[0].HasOwnContent;
                    bool competition = SeatColorOverride.IsBrandedCompetition;
                    bool game       = mode == "always"
                                      || (mode == "cupsonly" || mode == "auto") && competition
                                      || mode == "auto" && !ownContent;
                    bool only       = competition || (mode == "auto" && !ownContent);
                    Plugin.Logger.LogInfo($"Game adverts on LED: mode={mode}, competition={SeatColorOverride.Competition}, own content={ownContent} -> {(game ? (only ? "only game ads" : "mixed") : "no")}");
                    // Competitions keep all their adverts; otherwise the
                    // switched-off club adverts are left out.
                    var gameTextures = competition
                        ? System.Linq.Enumerable.ToList(AdBoards.GameAds)
                        : LedBoard.WithoutOff(AdBoards.GameAds, ads.ClubAdsOff);
                    // When game is false or the filtered list is empty, no game adverts are passed
                    // to the boards.
                    if (game && gameTextures.Count > 0)
                        foreach (var l in _leds) l.SetGameAds(gameTextures, only);
                }
            }
            catch (Exception e)
            {
                // Any LED exception switches the LED off for good via the latch checked at the
                // top.
                _ledBroken = true;
                Plugin.Logger.LogError($"LED disabled after error: {e}");
            }
        }

        /// <summary>
        /// Trims, uppercases with Turkish culture rules and cuts to 12 characters; null becomes
        /// empty. E.g. ' inter city fc ' becomes 'İNTER CİTY FC' (13 characters) and then 'İNTER
        /// CİTY F'.
        /// </summary>
        private static string ScoreboardName(string n)
        {
            n = (n ?? "").Trim().ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
            return n.Length > 12 ? n.Substring(0, 12) : n;
        }

        /// <summary>User's club won the match: celebration burst over the stand.</summary>
        private void OnFinalWhistle()
        {
            try
            {
                // Only an explicit Fireworks false in the stadium config turns this off.
                if (_stadium == null || ConfigStore.For(_stadium.StadiumID)?.Effects?.Fireworks == false) return;
                bool user = SeatColorOverride.UserSide != 1;     // unknown side -> home
                int mine = user ? GoalWatcher.HomeScore : GoalWatcher.AwayScore;
                int yours = user ? GoalWatcher.AwayScore : GoalWatcher.HomeScore;
                // Fires on a win for the user's side, or on a draw when TitleOnTheLine is set;
                // e.g. 2-1 fires, 1-1 fires only with the title flag, 0-1 never.
                if (mine <= yours && !(GoalWatcher.TitleOnTheLine && mine == yours)) return;
                var bg = user ? GoalWatcher.HomeBg : GoalWatcher.AwayBg;
                var fg = user ? GoalWatcher.HomeFg : GoalWatcher.AwayFg;
                Effects.Fireworks(_stadium, bg, fg);
                // Title matches get a second burst with the two colours swapped.
                if (GoalWatcher.TitleOnTheLine) Effects.Fireworks(_stadium, fg, bg);
                Plugin.Logger.LogInfo($"Fireworks ({mine}-{yours}{(GoalWatcher.TitleOnTheLine ? ", title" : "")})");
            }
            catch (Exception e) { Plugin.Logger.LogWarning($"Fireworks: {e.Message}"); }
        }

        /// <summary>
        /// Releases a logo the live boards hold for placement, so only the studio's preview board
        /// holds one.
        /// </summary>
        public static void DropHolding()
        {
            if (Instance == null) return;
            foreach (var l in Instance._leds) if (l.Holding != null) l.Hold(null);
        }

        /// <summary>
        /// Places one logo on the live boards at once (a null offset centres it), ahead of the
        /// studio's next save, when the studio edits this match's stadium. The stored config is
        /// not touched: the boards get a configured copy, and the save reconfigures them.
        /// </summary>
        public static void LiveSetLogoMark(string file, int[] offset)
        {
            var ctrl = Instance;
            var ads = ctrl != null && file != null && StadiumWindow.EditsLive ? ctrl.CurrentAds() : null;
            if (ads == null || ctrl._leds.Count == 0) return;
            var live = ConfigStore.Clone(ctrl.WithHomeSponsors(ads));
            if (offset == null) live.LogoOffsets?.Remove(file);
            else (live.LogoOffsets ??= new Dictionary<string, int[]>())[file] = offset;
            live.NoFolderLogos = !ConfigStore.HasOwn(ctrl._stadium.StadiumID);
            foreach (var l in ctrl._leds) l.Configure(live);
        }

        /// <summary>
        /// Rebuilds the live stadium's roof sign at once from the studio's working copy, when the
        /// studio edits this match's stadium and a roof-text setting differs between old and now;
        /// true when it did. The save that follows applies the same settings again.
        /// </summary>
        public static bool LiveRebuildRoofText(StandsConfig old, StandsConfig now, StadiumConfig work)
        {
            var ctrl = Instance;
            if (ctrl == null || !ctrl._ready || ctrl._stadium == null || now == null || work == null || !StadiumWindow.EditsLive) return false;
            if (old != null && old.RoofText == now.RoofText && old.RoofTextSlot == now.RoofTextSlot && old.RoofTextColor == now.RoofTextColor
                && old.RoofTextMode == now.RoofTextMode && old.RoofLogo == now.RoofLogo) return false;
            StadiumExtras.Apply(ctrl._stadium, work);
            Plugin.Logger.LogInfo($"Roof text rebuilt live: '{now.RoofText}' on {now.RoofTextSlot ?? "top"}");
            return true;
        }

        // Fireworks on demand in the home colours.
        public static void TestFireworks()
        {
            var ctrl = Instance;
            // Does nothing until a stadium has been detected.
            if (ctrl?._stadium != null) Effects.Fireworks(ctrl._stadium, GoalWatcher.HomeBg, GoalWatcher.HomeFg);
        }

        /// <summary>Goal event from the watcher: animate the LED boards.</summary>
        private void OnGoal(bool home, string scorer)
        {
            // Confetti for home goals, per stadium setting.
            try
            {
                // Confetti is shown only for home goals, and only an explicit Confetti false turns
                // it off; it runs before the LED checks, so it does not depend on the boards being
                // on.
                if (home && _stadium != null && ConfigStore.For(_stadium.StadiumID)?.Effects?.Confetti != false)
                    Effects.Confetti(_stadium, GoalWatcher.HomeBg, GoalWatcher.HomeFg);
            }
            catch (Exception e) { Plugin.Logger.LogWarning($"Confetti: {e.Message}"); }

            var ads = CurrentAds();
            if (ads == null || ads.Goal == null || !ads.Goal.Enabled) return;
            // Away goals keep their confetti-free path and also skip the LED animation.
            if (!home)
            {
                Plugin.Logger.LogInfo($"Away goal: no LED animation");
                return;
            }
            Color32 bg = GoalWatcher.HomeBg; Color32 fg = GoalWatcher.HomeFg;
            // In competitions the home colours are replaced by the competition's branding.
            Themed(ref bg, ref fg);
            // All boards start the animation, including any beyond the rendered count; a null
            // scorer becomes an empty name.
            foreach (var l in _leds) l.StartGoal(scorer ?? "", bg, fg, ads.Goal.Slogan);
        }

        /// <summary>
        /// Also true before any board exists, so timed shows wait until UpdateLed has created
        /// boards.
        /// </summary>
        private bool Busy => _leds.Count == 0 || _leds[0].GoalActive || _leds[0].SequenceActive;

        /// <summary>Game-minute moments: sponsors on the LED deck, next-match line.</summary>
        private void TimedShows(AdsConfig ads)
        {
            float m = GoalWatcher.Minute;
            if (m <= 0 || Busy) return;
            // Sponsor windows open at minutes 20, 50 and 80 and stay open for 12 minutes; e.g.
            // minute 55 lies in the 50 window. The key is added before the branding and
            // pinned-frame checks, so each window is used at most once even when it ends up
            // showing nothing, and one call handles at most one window.
            foreach (int mark in new[] { 20, 50, 80 })
            {
                string key = $"pin{mark}";
                if (m >= mark && m <= mark + 12 && !_timed.Contains(key))
                {
                    _timed.Add(key);
                    if (SeatColorOverride.IsBrandedCompetition) return;
                    var pinned = _leds[0].PinnedFrames(6f);
                    if (pinned.Count == 0) return;
                    Plugin.Logger.LogInfo($"Sponsors on LED at {m:0}'");
                    foreach (var l in _leds) l.PlaySequence(pinned, false);
                    return;
                }
            }
            // The next-match line shows once between minutes 85 and 90 when enabled and the
            // fixture text is known; unlike the sponsor windows it is not skipped in branded
            // competitions.
            if (ads.NextMatch && m >= 85 && m < 90 && !_timed.Contains("next")
                && !string.IsNullOrEmpty(ClubDirectory.NextMatchText))
            {
                _timed.Add("next");
                bool user = SeatColorOverride.UserSide != 1;
                Color32 bg = user ? GoalWatcher.HomeBg : GoalWatcher.AwayBg;
                Color32 fg = user ? GoalWatcher.HomeFg : GoalWatcher.AwayFg;
                Themed(ref bg, ref fg);
                // If the luminance gap is under 0.25, text becomes black on a background above 0.5
                // and white otherwise; e.g. background 0.6 with text 0.7 differ by 0.1, so the
                // text turns black.
                if (Mathf.Abs(LedBoard.Lum(bg) - LedBoard.Lum(fg)) < 0.25f) fg = LedBoard.Lum(bg) > 0.5f ? Color.black : Color.white;
                // Both logo slots show the user's club.
                var logo = TeamLogos.Get(user ? SeatColorOverride.HomeTeamId : SeatColorOverride.AwayTeamId);
                var f = new LedBoard.Frame
                {
                    Line1 = BoardText.T("SONRAKİ MAÇ"), Line2 = ClubDirectory.NextMatchText,
                    LeftLogo = logo, RightLogo = logo, Bg = bg, Fg = fg, Seconds = 10f
                };
                Plugin.Logger.LogInfo($"Next match on LED at {m:0}': {ClubDirectory.NextMatchText}");
                foreach (var l in _leds) l.PlaySequence(new[] { f }, false);
            }
        }

        private void OnAddedTime(int minutes)
        {
            // The notice needs the LED to be on and a positive number of minutes.
            if (CurrentAds() == null || minutes <= 0) return;
            var f = new LedBoard.Frame
            {
                Line1 = BoardText.T("+{0} DK UZATMA", minutes),
                LeftLogo = TeamLogos.Get(SeatColorOverride.HomeTeamId),
                RightLogo = TeamLogos.Get(SeatColorOverride.AwayTeamId),
                Bg = AddedBg, Fg = new Color32(255, 255, 255, 255), Seconds = 12f
            };
            // Boards running a goal animation keep it, and the added-time notice is not given to
            // them.
            foreach (var l in _leds) if (!l.GoalActive) l.PlaySequence(new[] { f }, false);
        }

        /// <summary>
        /// Near-black unless a competition theme applies; Themed may also set fg, which is
        /// discarded here.
        /// </summary>
        private static Color32 AddedBg
        {
            get
            {
                var bg = new Color32(8, 8, 12, 255); var fg = new Color32();
                Themed(ref bg, ref fg);
                return bg;
            }
        }

        /// <summary>
        /// Names from the config take priority; otherwise the home club's sponsor list goes into a
        /// clone. While the club's sponsor data is missing, one handler is registered (guarded by
        /// _sponsorWait) that resets _ledConfigVersion and _gameAdsVersion so UpdateLed
        /// reconfigures, game adverts included, once the data arrives.
        /// </summary>
        private AdsConfig WithHomeSponsors(AdsConfig ads)
        {
            if (ads.SponsorNames != null && ads.SponsorNames.Length > 0) return ads;
            var club = ClubDirectory.FindById(SeatColorOverride.HomeTeamId); if (club?.Name == null) return ads;
            var sp = SponsorData.Get(club.Name);
            if (sp == null) { if (!_sponsorWait) { _sponsorWait = true; SponsorData.Updated += _ => { _ledConfigVersion = _gameAdsVersion = -1; }; } return ads; }
            if (sp.Sponsors.Count == 0) return ads;
            var clone = ConfigStore.Clone(new StadiumConfig { Ads = ads }).Ads;
            clone.SponsorClub = club.Name; clone.SponsorNames = sp.Sponsors.ToArray();
            return clone;
        }

        private void EndLineup()
        {
            // _kickedOff is cleared only when UpdateLed sees a new stadium instance, so the
            // line-up ends once per instance.
            if (_kickedOff) return;
            _kickedOff = true;
            foreach (var l in _leds) if (!l.GoalActive) l.StopSequence();   // game boards from here
        }

        private static string LineupTitle { get { return BoardText.T("İLK 11"); } }

        private void ShowLineup()
        {
            // Uses StartingXI(0); when it returns no players the line-up is skipped and only
            // logged.
            var xi = GoalWatcher.StartingXI(0);
            if (xi.Count == 0) { Plugin.Logger.LogInfo("Line-up: no players found"); return; }
            Color32 bg = GoalWatcher.HomeBg; Color32 fg = GoalWatcher.HomeFg;
            Themed(ref bg, ref fg);
            // Same contrast rule as the next-match frame.
            if (Mathf.Abs(LedBoard.Lum(bg) - LedBoard.Lum(fg)) < 0.25f) fg = LedBoard.Lum(bg) > 0.5f ? Color.black : Color.white;
            var frames = new List<LedBoard.Frame>();
            // A 1.8 s title frame, then 1.5 s per player; e.g. eleven players run 1.8 + 16.5 =
            // 18.3 s. Negative shirt numbers are shown as 0.
            frames.Add(new LedBoard.Frame { Line1 = LineupTitle, Bg = bg, Fg = fg, Seconds = 1.8f, Stripes = true });
            foreach (var p in xi)
                frames.Add(new LedBoard.Frame { Line1 = p.Item2, Number = Math.Max(0, p.Item1), Bg = bg, Fg = fg, Seconds = 1.5f });
            foreach (var l in _leds) l.PlaySequence(frames, false);
            Plugin.Logger.LogInfo($"Line-up on LED: {string.Join(", ", System.Linq.Enumerable.Select(xi, p => $"{p.Item1} {p.Item2}"))}");
        }

        private void OnSubstitution(bool home, int offUid, int onUid)
        {
            var ads = CurrentAds();
            // Substitutions need the LED on and the Subs setting.
            if (ads == null || !ads.Subs) return;
            var offName = GoalWatcher.PlayerName(offUid);
            var onName  = GoalWatcher.PlayerName(onUid);
            if (offName == null || onName == null) return;     // names not resolvable yet
            // Colours follow the side that made the change; the leaving player's frame gets Marker
            // -1 and the entering player's frame gets Marker 1.
            Color32 bg = home ? GoalWatcher.HomeBg : GoalWatcher.AwayBg;
            Color32 fg = home ? GoalWatcher.HomeFg : GoalWatcher.AwayFg;
            Themed(ref bg, ref fg);
            if (Mathf.Abs(LedBoard.Lum(bg) - LedBoard.Lum(fg)) < 0.25f) fg = LedBoard.Lum(bg) > 0.5f ? Color.black : Color.white;
            var frames = new[]
            {
                new LedBoard.Frame { Line1 = offName, Number = GoalWatcher.NumberOf(offUid), Marker = -1,
                                     Face = Faces.Get(offUid), Bg = bg, Fg = fg, Seconds = 4f },
                new LedBoard.Frame { Line1 = onName,  Number = GoalWatcher.NumberOf(onUid),  Marker = 1,
                                     Face = Faces.Get(onUid),  Bg = bg, Fg = fg, Seconds = 4.5f }
            };
            // Boards running a goal animation do not get the substitution frames.
            foreach (var l in _leds) if (!l.GoalActive) l.PlaySequence(frames, true);
        }

        /// <summary>
        /// Competitions deck the boards in their own branding: navy/white for
        /// the first, and for the second green/white when the next competition
        /// is the Conference League, orange/black otherwise.
        /// </summary>
        private static void Themed(ref Color32 bg, ref Color32 fg)
        {
            // Any other competition leaves both colours unchanged; for the second case the next
            // competition's name is matched against two spellings, ignoring case.
            switch (SeatColorOverride.Competition)
            {
                case SI.Match.CompetitionType.UEFAChampionsLeague:
                    bg = new Color32(10, 24, 72, 255);
                    fg = new Color32(255, 255, 255, 255);
                    break;
                case SI.Match.CompetitionType.UEFAEuropaLeague:
                    var nc = ClubDirectory.NextCompetition ?? "";
                    if (nc.IndexOf("Conference", StringComparison.OrdinalIgnoreCase) >= 0 || nc.IndexOf("Konferans", StringComparison.OrdinalIgnoreCase) >= 0) { bg = new Color32(0, 150, 70, 255); fg = new Color32(255, 255, 255, 255); }
                    else { bg = new Color32(242, 106, 33, 255); fg = new Color32(12, 12, 12, 255); }

                    break;
            }
        }

        // Pitch-side centre board: league textures when enabled and the game
        // texture is not a competition's, otherwise the game's own content.
        private int _centreLogged;
        /// <summary>
        /// The game texture name counts as a competition's when it contains any of six substrings,
        /// ignoring case. Mode 'league' always asks for league textures, while 'auto' asks only
        /// when the name matches none of them; e.g. 'liga_main' under auto leaves all three null.
        /// With LeagueBoard off or a branded competition, all three reach ApplyCentre as null.
        /// </summary>
        private void CentreBoard(AdsConfig ads)
        {
            if (!ads.Pitchside) return;
            Texture league = null, l1 = null, l2 = null;
            string mode = ads.CentreBoard ?? "auto";
            string game = AdBoards.CentreGameTexture ?? "";
            bool gameIsCompetition = game.IndexOf("league", StringComparison.OrdinalIgnoreCase) >= 0 || game.IndexOf("liga", StringComparison.OrdinalIgnoreCase) >= 0
                                    || game.IndexOf("comp", StringComparison.OrdinalIgnoreCase) >= 0 || game.IndexOf("bundes", StringComparison.OrdinalIgnoreCase) >= 0
                                    || game.IndexOf("serie", StringComparison.OrdinalIgnoreCase) >= 0 || game.IndexOf("ligue", StringComparison.OrdinalIgnoreCase) >= 0;
            // The texture name and mode are logged once per stadium id.
            if (_centreLogged != _stadium.StadiumID)
            {
                _centreLogged = _stadium.StadiumID;
                Plugin.Logger.LogInfo($"Centre board: game texture '{game}', mode {mode}");
            }
            if (ads.LeagueBoard && !SeatColorOverride.IsBrandedCompetition &&
                (mode == "league" || (mode == "auto" && !gameIsCompetition)))
            {
                string leagueName = LeagueBoard.CompetitionName;
                league = LeagueBoard.Texture(leagueName, 0);
                l1     = LeagueBoard.Texture(leagueName, -1);
                l2     = LeagueBoard.Texture(leagueName, 1);
            }
            AdBoards.ApplyCentre(_stadium, league, l1, l2);
        }

        private static string Name(Transform t) => t == null ? "-" : t.name.Replace("(Clone)", "");
        private bool _kickedOff;
        private int _lineupFor;
        private float _nextClubStart;
        private float _boardAt;
        private int _showFor;
        private bool _sponsorWait;
        private bool _keptGameBoards;
        /// <summary>
        /// -100 places the last VAR screen far in the past, so the first check always shows.
        /// </summary>
        private float _varCheckAt = -100f;
        /// <summary>
        /// Keys of the timed moments already shown for this stadium instance: pin20, pin50, pin80
        /// and next.
        /// </summary>
        private readonly HashSet<string> _timed = new HashSet<string>();
        
        private int _ledOffLogged;
        /// <summary>
        /// Needs the LED on and boards present, and board 0 not in a goal animation.
        /// </summary>
        private void OnVarCheck(string kind)
        {
            if (CurrentAds() == null || _leds.Count == 0 || _leds[0].GoalActive) return;
            string subject = VarSubject(kind);
            // Known subjects bypass the limit but still restart the timer; e.g. an unknown debate
            // at 100 s shows, one at 130 s is skipped, a known one at 130 s shows, and an unknown
            // one at 160 s is then skipped.
            if (Time.unscaledTime - _varCheckAt <= 45f && subject == null) return;   // other debates: one screen per 45 s
            _varCheckAt = Time.unscaledTime;
            Color32 bg = GoalWatcher.HomeBg; Color32 fg = GoalWatcher.HomeFg;
            Themed(ref bg, ref fg);
            if (Mathf.Abs(LedBoard.Lum(bg) - LedBoard.Lum(fg)) < 0.25f) fg = LedBoard.Lum(bg) > 0.5f ? Color.black : Color.white;
            // The frame lasts 45 s and gets stripes when the subject is unknown.
            var f = new LedBoard.Frame { Line1 = BoardText.T("VAR KONTROLÜ"), Line2 = BoardText.T(subject), Bg = bg, Fg = fg, Stripes = subject == null, Seconds = 45f };
            foreach (var l in _leds) if (!l.GoalActive) l.PlaySequence(new[] { f }, false);
        }

        /// <summary>
        /// Clears the VAR timer so the next check shows at once; unlike OnVarCheck it does not stop
        /// when board 0 is in a goal animation, though those boards still skip the frame.
        /// </summary>
        private void OnVarResult(string kind)
        {
            if (CurrentAds() == null || _leds.Count == 0) return;
            _varCheckAt = -100f;
            Color32 bg = GoalWatcher.HomeBg; Color32 fg = GoalWatcher.HomeFg;
            Themed(ref bg, ref fg);
            if (Mathf.Abs(LedBoard.Lum(bg) - LedBoard.Lum(fg)) < 0.25f) fg = LedBoard.Lum(bg) > 0.5f ? Color.black : Color.white;
            var outcome = VarOutcome(kind);
            var f = new LedBoard.Frame { Line1 = BoardText.T("VAR KARARI"), Line2 = BoardText.T(outcome), Bg = bg, Fg = fg, Stripes = outcome == null, Seconds = 7f };
            foreach (var l in _leds) if (!l.GoalActive) l.PlaySequence(new[] { f }, false);
        }

        // Decision subject shown under the VAR check title.
        private static string VarSubject(string kind)
        {
            // Maps the game's pre-decision event names to the subline; several events share one
            // label, and anything unlisted returns null.
            switch (kind)
            {
                case "EventVarPreDecisionWasItAGoal": return "GOL Mİ?";
                case "EventVarPreDecisionWasItOffside": return "OFSAYT MI?";
                case "EventVarPreDecisionPenalty": case "EventVarPreDecisionWasFoulInTheBox": return "PENALTI MI?";
                case "EventVarPreDecisionWasItAHandball": return "EL VAR MI?";
                case "EventVarPreDecisionClearCardButWhatColour": return "KART RENGİ";
                case "EventVarPreDecisionWasItAFoul": case "EventVarPreDecisionWasItAPush":
                case "EventVarPreDecisionWasItAnElbow": case "EventVarPreDecisionVarPausesActionToGiveFoul": return "FAUL MÜ?";
                default: return null;   // other debates
            }
        }

        // Decision outcome; other results show the title only.
        private static string VarOutcome(string kind)
        {
            // Maps the game's VAR result event names to the outcome line; any other result returns
            // null.
            switch (kind)
            {
                case "EventVarResultRefIsGoal": return "GOL GEÇERLİ";
                case "EventVarResultRefIsNotGoalFoul": return "GOL YOK - FAUL";
                case "EventVarResultRefIsNotGoalOffside": return "GOL YOK - OFSAYT";
                case "EventVarResultRefIsPenalty": return "PENALTI";
                case "EventVarResultRefIsNotPenalty": return "PENALTI YOK";
                case "EventVarResultFoulNotInTheBox": return "FAUL - CEZA SAHASI DIŞI";
                case "EventVarResultRefGivesRedCard": return "KIRMIZI KART";
                case "EventVarResultRefGivesYellowCard": return "SARI KART";
                case "EventVarResultRefGivesNoCard": return "KART YOK";
                case "EventVarResultRefDropsBall": return "OYUN DEVAM";
                default: return null;
            }
        }
    }
}
