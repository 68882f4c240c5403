/*
 * Rewrites the match viewer's stadium seat colours from per-stadium configuration by patching the
 * game at three points with Harmony. Install hooks both Initialise(ref MatchSetup) entry points
 * with a prefix, and two native-wrapper getters with postfixes. The GetStadiumSetup postfix
 * records the game's setup and remembers its stadium ID, then applies the configured seat colours
 * and stand layout. The GetStadiumColouringData postfix reuses that remembered ID, so it depends
 * on the setup getter having run first for the same stadium. The Initialise prefix stores match,
 * competition and team IDs in static fields and overrides seat colours on the MatchSetup itself;
 * all of this state is static and shared across matches.
 */
using System;
using FM.Match;
using HarmonyLib;
using SI.Match;
using UnityEngine;

namespace FM27StadiumMod
{
    // patches the match setup to change seat colours. GetStadiumColouringData is
    // patched as a second path, since it carries its own stadium colours.
    internal static class SeatColorOverride
    {
        /// <summary>
        /// Call counters that limit each postfix's diagnostic logging to its first five calls; they
        /// keep counting after that.
        /// </summary>
        static int _setupCalls;
        static int _colourCalls;
        /// <summary>
        /// Stadium ID from the latest GetStadiumSetup call, which GetColouringPostfix uses for its
        /// registry and config lookups; it stays 0 until that getter has run.
        /// </summary>
        static int _lastStadiumId;
        public static StadiumSetupInfo? OriginalInfo;
        /// <summary>
        /// Team IDs from the last MatchSetup seen by Apply; if reading the colouring data fails,
        /// they keep the previous match's values.
        /// </summary>
        public static long HomeTeamId;
        public static long AwayTeamId;

        /// <summary>
        /// A missing Initialise hook logs a warning and is skipped, while the two getter hooks are
        /// skipped silently, so any subset of the patches may end up installed.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            var setupHook = new HarmonyMethod(typeof(SeatColorOverride), nameof(Prefix));

            // hook Initialise(ref MatchSetup) on each of these types that has it
            foreach (var type in new[] { typeof(Match3DBuilder), typeof(FM.Match.Stadium.StadiumAPI) })
            {
                var m = AccessTools.Method(type, "Initialise", new[] { typeof(MatchSetup).MakeByRefType() });
                if (m == null) { Plugin.Logger.LogWarning($"{type.Name}.Initialise(ref MatchSetup) not found"); continue; }
                harmony.Patch(m, prefix: setupHook);
                Plugin.Logger.LogInfo($"Hooked {type.Name}.Initialise");
            }

            var nativeType = typeof(FM.GamePlugin.Bindings.MarshallingWrappers.SI_Match_IPluginMatchInterface_NativeWrapper);
            var getSetup = AccessTools.Method(nativeType, "GetStadiumSetup");
            if (getSetup != null)
            {
                harmony.Patch(getSetup,
                    postfix: new HarmonyMethod(typeof(SeatColorOverride), nameof(GetStadiumSetupPostfix)));
                Plugin.Logger.LogInfo("Hooked GetStadiumSetup");
            }

            var method = AccessTools.Method(nativeType, "GetStadiumColouringData");
            if (method != null)
            {
                harmony.Patch(method,
                    postfix: new HarmonyMethod(typeof(SeatColorOverride), nameof(GetColouringPostfix)));
                Plugin.Logger.LogInfo("Hooked GetStadiumColouringData");
            }
        }

        // OriginalInfo is the game's own setup, recorded before the configured
        // seat colours and stand layout are applied
        static void GetStadiumSetupPostfix(ref MatchStadiumSetup __result)
        {
            try
            {
                // info is a copy of the struct, so the edits below reach the game only through the
                // write-back to __result at the end.
                var info = __result.stadiumSetupInfo;
                _setupCalls++;
                if (_setupCalls <= 5)
                    Plugin.Logger.LogInfo($"GetStadiumSetup call #{_setupCalls}: stadiumID={info.stadiumID} " +
                        $"seat1={Hex(info.primarySeatColor)} seat2={Hex(info.secondarySeatColor)}");
                _lastStadiumId = info.stadiumID;
                // Stored before any override, so OriginalInfo and the registry hold the game's own
                // values.
                OriginalInfo = info;
                StadiumRegistry.Record(info);
                if (_setupCalls <= 5)
                    Plugin.Logger.LogInfo($"  stands (game): {StandLayout.Describe(info)}");

                // Config is polled before the lookup so that fresh edits are used; a stadium with
                // no Stands section leaves the result untouched.
                ConfigStore.Poll();
                var cfg = ConfigStore.For(info.stadiumID)?.Stands;
                if (cfg == null) return;

                // Each colour is replaced only when TryColor succeeds, so one field can be
                // overridden while the other keeps the game's value.
                if (ConfigStore.TryColor(cfg.SeatColor, out var seat1)) info.primarySeatColor = seat1;
                if (ConfigStore.TryColor(cfg.SeatSecondaryColor, out var seat2)) info.secondarySeatColor = seat2;
                var standsChanged = StandLayout.Apply(ref info, cfg);
                if (standsChanged && _setupCalls <= 5)
                    Plugin.Logger.LogInfo($"  stands (mod):  {StandLayout.Describe(info)}");
                __result.stadiumSetupInfo = info;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"GetStadiumSetup postfix: {e}");
            }
        }

        public static CompetitionType Competition = CompetitionType.MatchDay;
        public static int UserSide = -1;
        /// <summary>
        /// True for the six listed competition types; MatchDay, the default before any match setup
        /// has been read, gives false.
        /// </summary>
        public static bool IsBrandedCompetition =>
            Competition == CompetitionType.LCD || Competition == CompetitionType.Cup ||
            Competition == CompetitionType.International || Competition == CompetitionType.Play_off ||
            Competition == CompetitionType.ByeLCD || Competition == CompetitionType.ByeCup;

        static void GetColouringPostfix(ref StadiumColouringData __result)
        {
            try
            {
                _colourCalls++;
                if (_colourCalls <= 5)
                    Plugin.Logger.LogInfo($"GetStadiumColouringData call #{_colourCalls}: " +
                        $"stadium1={Hex(__result.StadiumPrimaryColour)} stadium2={Hex(__result.StadiumSecondaryColour)} " +
                        $"home bg={Hex(__result.HomeTeamBackgroundColour)} fg={Hex(__result.HomeTeamForegroundColour)}");
                // Team and stadium colours go to GoalWatcher and the registry before any override,
                // so both keep the game's values.
                GoalWatcher.HomeBg = __result.HomeTeamBackgroundColour;
                GoalWatcher.HomeFg = __result.HomeTeamForegroundColour;
                GoalWatcher.AwayBg = __result.AwayTeamBackgroundColour;
                GoalWatcher.AwayFg = __result.AwayTeamForegroundColour;
                StadiumRegistry.RecordColours(_lastStadiumId, (int)__result.HomeTeamUniqueID,
                    __result.HomeTeamBackgroundColour, __result.HomeTeamForegroundColour, __result.StadiumPrimaryColour);

                // Config is not polled here, so this reuses whatever config the setup postfix or
                // Apply last loaded.
                var cfg = ConfigStore.For(_lastStadiumId)?.Stands;
                if (cfg == null) return;

                if (ConfigStore.TryColor(cfg.SeatColor, out var seat1)) __result.StadiumPrimaryColour = seat1;
                if (ConfigStore.TryColor(cfg.SeatSecondaryColor, out var seat2)) __result.StadiumSecondaryColour = seat2;
                if (_colourCalls <= 5)
                    Plugin.Logger.LogInfo($"Stadium colours overridden: stadium1={Hex(__result.StadiumPrimaryColour)} stadium2={Hex(__result.StadiumSecondaryColour)}");
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"GetStadiumColouringData postfix: {e}");
            }
        }

        /// <summary>
        /// Returns void, so the original Initialise always runs afterwards, and the catch keeps a
        /// failed override from breaking match setup; source becomes, for example,
        /// "Match3DBuilder.Initialise".
        /// </summary>
        static void Prefix(ref MatchSetup setup, System.Reflection.MethodBase __originalMethod)
        {
            try
            {
                Apply(setup, $"{__originalMethod?.DeclaringType?.Name}.{__originalMethod?.Name}");
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Seat colour override failed: {e}");
            }
        }

        static void Apply(MatchSetup setup, string source)
        {
            if (setup == null) return;
            // GoalWatcher is pointed at the new match and reset first, so this happens even when
            // the config lookup below ends early.
            GoalWatcher.LastSetup = setup;
            GoalWatcher.Reset();

            try
            {
                var info = setup.MatchInfo;
                UserSide = info.userTeamId;
                Competition = info.competitionType;
                Plugin.Logger.LogInfo($"Match info: userTeamIndex={info.userTeamId} competition={info.competitionType} stage={info.stageType} type={info.viewableMatchType}");
                var stadiumId = setup.Stadium.stadiumSetupInfo.stadiumID;
                // Has its own try so that a failure while reading team IDs still lets the user
                // side be marked below.
                try
                {
                    var cdata = setup.StadiumColouringData;
                    Plugin.Logger.LogInfo($"Match ids: stadium={stadiumId} homeTeam={cdata.HomeTeamUniqueID} awayTeam={cdata.AwayTeamUniqueID} uniqueIds.team={setup.UniqueIds.teamUniqueId}");
                    StadiumRegistry.NoteHomeTeam(stadiumId, (int)cdata.HomeTeamUniqueID);
                    HomeTeamId = cdata.HomeTeamUniqueID;
                    AwayTeamId = cdata.AwayTeamUniqueID;
                }
                catch (Exception e) { Plugin.Logger.LogWarning($"match ids: {e.Message}"); }

                // Only sides 0 and 1 are marked, with 0 passed as true; userTeamId 1 calls
                // MarkUser with false, and any other value marks nothing.
                if (info.userTeamId == 0 || info.userTeamId == 1) StadiumRegistry.MarkUser(stadiumId, info.userTeamId == 0);
            }
            catch (Exception e) { Plugin.Logger.LogWarning($"match info: {e.Message}"); }

            ConfigStore.Poll();

            var stadium = setup.Stadium;
            var stadiumInfo = stadium.stadiumSetupInfo;

            Plugin.Logger.LogInfo($"[{source}] Match setup: stadiumID={stadiumInfo.stadiumID} capacity={stadiumInfo.stadiumCapacity} age={stadiumInfo.stadiumAge} " +
                $"enclosed={stadiumInfo.isEnclosed} seatsOnly={stadiumInfo.usesSeatsOnly} " +
                $"seat1={Hex(stadiumInfo.primarySeatColor)} seat2={Hex(stadiumInfo.secondarySeatColor)} " +
                $"stands T={S(stadiumInfo.topStandSetupInfo)} B={S(stadiumInfo.botStandSetupInfo)} L={S(stadiumInfo.leftStandSetupInfo)} R={S(stadiumInfo.rightStandSetupInfo)} " +
                $"pitch type={stadium.pitchSetupInfo.pitchType} pattern={stadium.pitchSetupInfo.pitchPattern}");

            // Only seat colours are applied on this path; the stand layout is applied only in
            // GetStadiumSetupPostfix.
            var cfg = ConfigStore.For(stadiumInfo.stadiumID)?.Stands;
            if (cfg == null) return;

            bool changed = false;
            if (ConfigStore.TryColor(cfg.SeatColor, out var seat1)) { stadiumInfo.primarySeatColor = seat1; changed = true; }
            if (ConfigStore.TryColor(cfg.SeatSecondaryColor, out var seat2)) { stadiumInfo.secondarySeatColor = seat2; changed = true; }

            // When neither colour parses, nothing is written back to the setup.
            if (!changed) return;

            // Both levels are written back: the info into the stadium copy, then the stadium into
            // the setup, since each read handed out a copy.
            stadium.stadiumSetupInfo = stadiumInfo;
            setup.Stadium = stadium;

            // read it back to confirm it stuck (struct copy gotcha)
            var verify = setup.Stadium.stadiumSetupInfo;
            Plugin.Logger.LogInfo($"[{source}] Seat colours overridden: seat1={Hex(verify.primarySeatColor)} seat2={Hex(verify.secondarySeatColor)}");
        }

        /// <summary>
        /// Formats a stand as capacity/age/roof; for example, capacity 8000, age 12 and hasRoof 1
        /// give "8000/12y/roof", and any non-zero hasRoof counts as a roof.
        /// </summary>
        private static string S(StandSetupInfo s) => $"{s.capacity}/{s.age}y/{(s.hasRoof != 0 ? "roof" : "open")}";

        /// <summary>
        /// Alpha is dropped, so pure red gives "#FF0000".
        /// </summary>
        private static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);
    }
}
