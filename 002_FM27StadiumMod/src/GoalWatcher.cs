/*
 * Watches each live match frame and turns it into events for goals, scorers, kick-off, final
 * whistle, VAR checks, substitutions and added time. A frame arrives either through the Harmony
 * postfix on StadiumAPI.MatchTick or through Poll reading the match UI, and both routes go through
 * Postfix. Postfix scans new commentary events, updates the clock, and then compares the score
 * with the last and highest values seen, so only real rises are counted. Player names, numbers and
 * sides are looked up in LastSetup's entity list, which must be set before they can resolve. All
 * state is static and shared by both routes; Reset must run between matches, and any exception
 * turns the watcher off for good, because Reset does not clear _broken.
 */
using System;
using System.Collections.Generic;
using FM.Match;
using FM.Match.Stadium;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace FM27StadiumMod;

/// <summary>
/// Detects goals and scorers from the live match engine.
///
/// PRIMARY detection is a score DELTA in StadiumAPI.MatchTick, the same
/// hook the light controller uses. A goal is a rise of
/// MatchFrame.HomeGoals/AwayGoals. The scorer is taken from the structured
/// commentary feed, either at the goal frame or on a later tick.
///
/// Poll() reads the frame from FMMatchUIComponent as a fallback and runs it
/// through the same logic.
/// </summary>
internal static class GoalWatcher
{
    /// <summary>Match setup of the current game, used to resolve players.</summary>
    public static MatchSetup LastSetup;

    /// <summary>Fired once when a goal is identified.</summary>
    public static event Action<bool, string> Goal;   // isHome, scorer (null if not found yet)

    /// <summary>
    /// Fires when the structured feed (frame.CommentaryEvents) names the
    /// scorer after the score change was already reported without one.
    /// </summary>
    public static event Action<string> ScorerFound;

    // ---------- scorer (structured commentary feed) ----------

    private static int _lastGoalEventIndex = -1;

    // Event IDs that do not describe a goal even though they contain "Goal"/"Score".
    private static readonly string[] NotAGoal = {
        "Missed", "Miss", "Denied", "Disallowed", "Illegal", "Kick", "Line",
        "Post", "Bar", "Save", "Chance", "Attempt", "Goalkeeper", "Goalie",
        "Shootout", "Offside", "Var", "Celebrat", "Conceded", "Concede",
        "Ruled", "Effort", "Wide", "Over"
    };

    /// <summary>
    /// Classifies a commentary event ID by ordinal substring tests, and the order of the tests
    /// matters. Any ID containing OwnGoal is accepted before the exclusion list is consulted. IDs
    /// starting with EventScored are accepted unless they contain Illegal. Anything else must
    /// contain Goal and none of the NotAGoal fragments, so a hypothetical EventGoalOffside is
    /// rejected by Offside. Because the fragments match anywhere in the ID, Over rejects every ID
    /// that contains it.
    /// </summary>
    private static bool IsGoalEvent(string k)
    {
        if (k.Contains("OwnGoal"))
        {
            return true; // own goals still go on the board
        }
        if (k == "EventScoredPenalty" || k == "EventScoredOnHisDebut"
            || k.StartsWith("EventScored", StringComparison.Ordinal))
        {
            return !k.Contains("Illegal"); // EventScoredIllegally = not a goal
        }
        if (!k.Contains("Goal"))
        {
            return false;
        }
        foreach (var x in NotAGoal)
        {
            if (k.Contains(x))
            {
                return false;
            }
        }
        return true;
    }

    // ---------- match events (named social-line hooks) ----------

    /// <summary>Fired when play kicks off (second half included).</summary>
    public static event Action KickOff;

    /// <summary>Fired when the final whistle event is seen.</summary>
    public static event Action FinalWhistle;

    /// <summary>True once the engine has emitted "title on the line".</summary>
    public static bool TitleOnTheLine { get; private set; }

    /// <summary>
    /// Sentinel meaning no frame has been scanned yet. It is -2 rather than -1 because -1 is a real
    /// value: it is stored after the first scan when the feed is empty.
    /// </summary>
    private static int _evDone = -2;

    /// <summary>Fired for each VAR pre-decision or decision event seen.</summary>
    public static event Action<string> VarCheck;

    /// <summary>Fired when a VAR check resolves (verdict visible).</summary>
    public static event Action<string> VarResult;

    /// <summary>Team side: true = home. Raised for regular subs and injury replacements.</summary>
    public static event Action<bool, int, int> Substitution; // isHome, outgoingPlayer, incomingPlayer

    private static void ScanEvents(MatchFrame frame)
    {
        var evs = frame.CommentaryEvents;
        if (evs == null)
        {
            return;
        }
        // Only events up to the frame's own last index are treated as happened, and the index is
        // also capped by the list length. An index of -1 makes the loop below run zero times.
        int last = Math.Min(evs.Count - 1, frame.CurrentLastEventIndex);
        // On the first frame, already-existing events are taken as history: their index is
        // recorded and nothing fires, so joining mid-match does not replay old kick-offs or
        // substitutions.
        if (_evDone == -2)
        {
            _evDone = last;
            return;
        }
        // A shorter feed than before means the list was rebuilt, so the watcher moves back to the
        // new end instead of replaying everything.
        if (last < _evDone)
        {
            _evDone = last; // rebuilt / new frame: start over without replaying
        }
        for (int i = _evDone + 1; i <= last; i++)
        {
            var ev = evs[i];
            var k = ev.CommentaryEventID.ToString();

            if (k == "EventKickOff")
            {
                Plugin.Logger.LogInfo("Kick-off");
                KickOff?.Invoke();
                continue;
            }
            if (k == "EventFinalWhistle")
            {
                Plugin.Logger.LogInfo("Final whistle");
                FinalWhistle?.Invoke();
                continue;
            }
            if (k == "EventTeamWillWinTitleWithCurrentResult")
            {
                TitleOnTheLine = true;
                Plugin.Logger.LogInfo("Title on the line");
                continue;
            }

            if (k.StartsWith("EventVarPreDecision", StringComparison.Ordinal)
                || k.StartsWith("EventVarDecision", StringComparison.Ordinal))
            {
                Plugin.Logger.LogInfo($"VAR check: {k}");
                VarCheck?.Invoke(k);
                continue;
            }
            if (k.StartsWith("EventVarResult", StringComparison.Ordinal))
            {
                Plugin.Logger.LogInfo($"VAR result: {k}");
                VarResult?.Invoke(k);
                continue;
            }

            // Substitution events list the incoming players first, then the outgoing ones.
            bool sub = k == "EventSubstitution" || k == "EventDoubleSubstitution"
                       || k == "EventReplacingInjuredPlayer";
            if (!sub)
            {
                continue;
            }
            var ids = ev.PlayerUniqueIDs;
            if (ids == null || ids.Length == 0)
            {
                continue;
            }
            Plugin.Logger.LogInfo($"{k}: ids={string.Join(",", ids)} " +
                                  $"names={string.Join(" | ", System.Linq.Enumerable.Select(ids, x => NumberedName(x) ?? "?"))}");
            // Non-positive IDs are dropped before pairing, so empty slots do not shift the
            // incoming/outgoing halves.
            var pos = new List<int>();
            foreach (var x in ids)
            {
                if (x > 0)
                {
                    pos.Add(x);
                }
            }
            // The first half of the positive IDs are incoming players and the second half are
            // outgoing ones. For example, [11, 12, 3, 4] gives half 2 and the pairs (in 11, out 3)
            // and (in 12, out 4). With an odd count the last ID is left unpaired.
            int half = pos.Count / 2;
            for (int j = 0; j < half; j++)
            {
                int @in = pos[j], outP = pos[j + half];
                // The side comes from the incoming player's team index. An unresolved player
                // (TeamOf returns -1) is reported as away.
                Substitution?.Invoke(TeamOf(@in) == 0, outP, @in);
            }
        }
        // Marks everything up to last as handled, so a second call with the same frame (hook and
        // poll both running) fires nothing again.
        _evDone = last;
    }

    /// <summary>
    /// Match minute: the frame's CurrentTime in seconds / 60. Added time is
    /// reported through AddedTime whenever the engine's injury time changes.
    /// Logging is sparse so it costs nothing.
    /// </summary>
    public static float Minute { get; private set; }
    public static event Action<int> AddedTime;
    private static int _lastLoggedMinute = -1;
    private static int _lastInjury = 0;

    /// <summary>
    /// Derives the minute from CurrentTime in seconds. For example, t = 2730 gives Minute 45.5 and
    /// m = 45; since 45 % 15 == 0, the clock is logged once for that minute.
    /// </summary>
    private static void Clock(MatchFrame frame)
    {
        float t = frame.CurrentTime;
        // Keeps the furthest time reached, because CurrentTime can fall back during the
        // end-of-match rebuild.
        if (t > _maxTime)
        {
            _maxTime = t; // never regress (the end result rebuild resets it)
        }
        Minute = t / 60f;
        int m = (int)Minute;
        if (m % 15 == 0 && m != _lastLoggedMinute)
        {
            _lastLoggedMinute = m;
            Plugin.Logger.LogInfo($"Match clock: time={t:0.0} -> minute {Minute:0.0}, injury={frame.InjuryTime}");
        }

        // AddedTime fires only when injury time is positive and differs from the previous frame.
        // Because _lastInjury follows the value down to 0, the same amount in a later half fires
        // again.
        int inj = frame.InjuryTime;
        if (inj > 0 && inj != _lastInjury)
        {
            Plugin.Logger.LogInfo($"Added time: +{inj} (minute {Minute:0})");
            AddedTime?.Invoke(inj);
        }
        _lastInjury = inj;
    }

    /// <summary>
    /// Returns the team index of the first entity with this uniqueID, or -1 when there is no setup
    /// or no match.
    /// </summary>
    private static int TeamOf(int uid)
    {
        var ents = LastSetup?.Entities;
        if (ents == null)
        {
            return -1;
        }
        for (int i = 0; i < ents.Length; i++)
        {
            if (ents[i].uniqueID == uid)
            {
                return ents[i].teamIndex;
            }
        }
        return -1;
    }

    /// <summary>"10 NAME" style name, or plain name when no number is on file.</summary>
    public static string NumberedName(int uid)
    {
        // The name is resolved first, so an unnamed player gives null even if a number exists. A
        // shirt number of 10 with the name X gives "10 X"; a number of 0 gives just the name.
        string n = NameOf(uid);
        if (n == null)
        {
            return null;
        }
        var ents = LastSetup?.Entities;
        for (int i = 0; ents != null && i < ents.Length; i++)
        {
            if (ents[i].uniqueID == uid && ents[i].shirtNumber > 0)
            {
                return ents[i].shirtNumber + " " + n;
            }
        }
        return n;
    }

    /// <summary>
    /// Players of one team as (number, name, goalie) from the match setup,
    /// leaving out those in tracksuits. Goalkeepers come first, then the rest
    /// by shirt number; callers take what they need.
    /// </summary>
    public static List<(int num, string name, bool goalie)> StartingXI(int team)
    {
        // Keeps only Player entities of the requested team that are not in tracksuits and whose
        // name resolves. An empty list is returned when no setup is loaded.
        var list = new List<(int, string, bool)>();
        var ents = LastSetup?.Entities;
        if (ents == null)
        {
            return list;
        }
        for (int i = 0; i < ents.Length; i++)
        {
            var e = ents[i];
            // Non-player entries and players in tracksuits are not on the pitch.
            if (e.kind != SI.Match.EntityKind.Player || e.teamIndex != team
                || e.isWearingTracksuit)
            {
                continue;
            }
            string n = NameOf(e.uniqueID);
            if (n != null)
            {
                list.Add((e.shirtNumber, n, e.isWearingGoalKeeperKit));
            }
        }
        // Goalkeeper kits sort before everyone else, and each group sorts by ascending shirt
        // number. So a keeper numbered 1 leads, followed by 2, 5, 9.
        list.Sort((a, b) =>
            a.Item3 != b.Item3 ? (a.Item3 ? -1 : 1) : a.Item1.CompareTo(b.Item1));
        return list;
    }

    /// <summary>
    /// Resolve a uniqueID to its shirt number using the match setup's entity
    /// list. 0 when unknown.
    /// </summary>
    public static int NumberOf(int uid)
    {
        // Returns 0 both when the player is not found and when the number on file is 0; callers
        // cannot tell these apart.
        var ents = LastSetup?.Entities;
        for (int i = 0; ents != null && i < ents.Length; i++)
        {
            if (ents[i].uniqueID == uid)
            {
                return ents[i].shirtNumber;
            }
        }
        return 0;
    }

    /// <summary>Look a player up by uniqueID in the current match setup.</summary>
    public static string PlayerName(int uid) => NameOf(uid);

    /// <summary>Billboard name, else shirt name; null when unknown or blank.</summary>
    private static string NameOf(int uid)
    {
        // The first entity with the uniqueID decides the result. The billboard name is preferred
        // and the shirt name used when it is blank. A blank result becomes null so that callers
        // can rely on null meaning no usable name.
        var ents = LastSetup?.Entities;
        if (ents == null)
        {
            return null;
        }
        for (int i = 0; i < ents.Length; i++)
        {
            var e = ents[i];
            if (e.uniqueID == uid)
            {
                string n = e.billboardName.ToString();
                if (string.IsNullOrWhiteSpace(n))
                {
                    n = e.shirtName.ToString();
                }
                return string.IsNullOrWhiteSpace(n) ? null : n;
            }
        }
        return null;
    }

    /// <summary>LED banner colors for each side.</summary>
    public static Color HomeBg = Color.red, HomeFg = Color.white;
    public static Color AwayBg = Color.blue, AwayFg = Color.white;

    /// <summary>
    /// Find the scorer near the current end of the live commentary feed: the
    /// nearest goal event, and the first player id it carries.
    /// </summary>
    private static string FindScorer(MatchFrame frame)
    {
        // Scans backward at most 41 events, from s down to s - 40. It stops at the last goal event
        // already named, so one commentary event can never name two goals. For example, with s =
        // 100 and a previous goal at 95, only 100 to 96 are checked.
        var evs = frame.CommentaryEvents;
        if (evs == null || evs.Count == 0)
        {
            return null;
        }
        // Walk back from the frame's event index.
        int s = Math.Min(evs.Count - 1, Math.Max(frame.CurrentLastEventIndex, 0));
        // Nearest goal-ish event, but NEVER walk back past the last goal we
        // already named, and only look 40 events back.
        for (int i = s; i >= 0 && i >= s - 40; i--)
        {
            if (i <= _lastGoalEventIndex)
            {
                break; // never re-name a goal we've already resolved
            }
            var c = evs[i];
            var k = c.CommentaryEventID.ToString();
            if (!IsGoalEvent(k))
            {
                continue;
            }
            var ids = c.PlayerUniqueIDs;
            if (ids == null || ids.Length == 0)
            {
                continue;
            }
            // The scorer is the first id on the event.
            string n = NumberedName(ids[0]);
            // A goal event whose first player cannot be named is skipped, not consumed, so an
            // earlier event can still match.
            if (n == null)
            {
                continue;
            }
            _lastGoalEventIndex = i; // consumed: won't be named again
            if (k.Contains("OwnGoal"))
            {
                // Own goals are flagged on the name, since the first ID is the player who put the
                // ball in, not a player of the side credited.
                n += " (OG)";
            }
            return n;
        }
        return null;
    }

    // ---------- running game events ----------

    private static int _home = -1, _away = -1;

    /// <summary>
    /// Before the first frame the stored scores are -1; they are shown as 0.
    /// </summary>
    public static int HomeScore => Math.Max(0, _home);
    public static int AwayScore => Math.Max(0, _away);

    /// <summary>
    /// Max score ever seen this match. The end result rebuild can REVERSE the
    /// displayed score, and a goal inside that replay must not count again.
    /// </summary>
    private static int _maxHome = -1, _maxAway = -1;
    // While set, later ticks keep looking for the scorer of the last goal until this time.
    private static float _lookupUntil;

    /// <summary>
    /// Puts every per-match field back to its starting value, so the next frame acts as the first:
    /// the score is taken as a baseline and old events are not replayed. Event subscribers,
    /// LastSetup, the cached UI and the disabled flag are left unchanged.
    /// </summary>
    public static void Reset()
    {
        _home = _away = -1;
        _lastGoalEventIndex = -1;
        _maxHome = _maxAway = -1;
        _lookupUntil = 0f;

        TitleOnTheLine = false;
        _evDone = -2;
        _maxTime = 0f;
        _lastInjury = 0;
        Minute = 0f;
        _lastLoggedMinute = -1;
    }

    /// <summary>
    /// Patches StadiumAPI.MatchTick(ref MatchFrame) with the goal watcher's
    /// postfix, the hook the light controller already uses.
    /// </summary>
    public static void Install(Harmony h)
    {
        // The lookup asks for the exact overload with a by-ref MatchFrame parameter. If it is not
        // found nothing is patched, and only Poll can still deliver frames.
        var m = AccessTools.Method(
            typeof(StadiumAPI), "MatchTick",
            new[] { typeof(MatchFrame).MakeByRefType() });
        if (m == null)
        {
            Plugin.Logger.LogWarning("StadiumAPI.MatchTick(ref MatchFrame) not found; goal LED disabled");
            return;
        }
        h.Patch(m, postfix: new HarmonyMethod(typeof(GoalWatcher), nameof(Postfix)));
        Plugin.Logger.LogInfo("Hooked StadiumAPI.MatchTick (goal watcher)");
    }

    /// <summary>
    /// Active poll fallback in case StadiumAPI.MatchTick does not fire: reads
    /// the frame from FMMatchUIComponent, ~5 checks a second, same delta logic.
    /// </summary>
    public static void Poll()
    {
        // Unscaled time is used so that pausing or a changed time scale does not change the
        // 0.2-second polling interval.
        if (_broken || Time.unscaledTime < _nextPoll)
        {
            return;
        }
        _nextPoll = Time.unscaledTime + 0.2f;
        try
        {
            // The first component found is cached until ForgetUi clears it. Finding none is not an
            // error, so the watcher does not switch off.
            if (_ui == null)
            {
                var arr = UnityEngine.Object.FindObjectsByType<FMMatchUIComponent>(
                    FindObjectsSortMode.None);
                if (arr == null || arr.Length == 0)
                {
                    return; // normal outside grounds
                }
                _ui = arr[0];
            }
            var frame = _ui.m_currentMatchFrame;
            // Sends the frame through the same Postfix as the hook. If both routes run, the second
            // sees an unchanged score and already-scanned events, so nothing is reported twice.
            Postfix(ref frame);
        }
        catch (Exception e)
        {
            _broken = true;
            Plugin.Logger.LogError($"Goal watcher disabled: {e}");
        }
    }

    private static bool _broken;
    private static float _nextPoll;
    private static FMMatchUIComponent _ui;

    /// <summary>
    /// FMMatchUIComponent can be destroyed between games; drop the handle and
    /// let Poll() re-find it rather than chasing a dead reference.
    /// </summary>
    public static void ForgetUi() => _ui = null;
    /// <summary>Furthest game time reached. CurrentTime is NOT monotonic: the
    /// end-of-match result rebuild resets it and then climbs back.</summary>
    private static float _maxTime;

    /// <summary>
    /// Events and the clock are processed before the score, so KickOff and AddedTime subscribers
    /// see a frame before the Goal from that same frame.
    /// </summary>
    private static void Postfix(ref MatchFrame frame)
    {
        if (_broken)
        {
            return;
        }
        try
        {
            ScanEvents(frame);
            Clock(frame);

            int h = frame.HomeGoals, a = frame.AwayGoals;
            // First frame, or the score fell: resync WITHOUT counting.
            if (_home < 0 || h < _home || a < _away)
            {
                if (_home < 0)
                {
                    Plugin.Logger.LogInfo($"Goal watcher active: score {h}-{a}");
                    _maxHome = h;
                    _maxAway = a;
                }
                _home = h;
                _away = a;
                return;
            }

            if (h > _home || a > _away)
            {
                // When both sides rose between two frames, only one Goal fires, credited to home.
                bool isHome = h > _home;
                _home = h;
                _away = a;
                // The end-of-match rebuild replays goals: never count them twice.
                if (h <= _maxHome && a <= _maxAway)
                {
                    return;
                }
                _maxHome = Math.Max(_maxHome, h);
                _maxAway = Math.Max(_maxAway, a);
                // First attempt runs at the delta frame; if the feed does not
                // name the scorer yet, later ticks keep looking for 15 seconds.
                string who = FindScorer(frame);
                Plugin.Logger.LogInfo($"GOAL detected: {(isHome ? "home" : "away")} {h}-{a}, scorer={who ?? "(looking up)"}");
                Goal?.Invoke(isHome, who);
                // A missing scorer opens a 15-second window for later ticks. A found scorer closes
                // it, so a new goal always replaces any earlier pending lookup.
                _lookupUntil = who == null ? Time.unscaledTime + 15f : 0f;
            }
            else if (_lookupUntil > 0f && Time.unscaledTime < _lookupUntil)
            {
                string who = FindScorer(frame);
                if (who != null)
                {
                    _lookupUntil = 0f;
                    Plugin.Logger.LogInfo($"Scorer found: {who}");
                    ScorerFound?.Invoke(who);
                }
            }
            else if (_lookupUntil > 0f)
            {
                _lookupUntil = 0f;
                var evs = frame.CommentaryEvents;
                if (evs != null && evs.Count > 0)
                {
                    int s = Math.Min(evs.Count - 1, frame.CurrentLastEventIndex);
                    var names = new List<string>();
                    for (int i = s; i >= 0 && i > s - 12; i--)
                    {
                        names.Add(evs[i].CommentaryEventID.ToString());
                    }
                    Plugin.Logger.LogInfo("Scorer not found; recent events: " + string.Join(", ", names));
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure switches both routes off permanently, instead of logging on every tick.
            _broken = true;
            Plugin.Logger.LogError($"Goal watcher disabled: {ex}");
        }
    }
}
