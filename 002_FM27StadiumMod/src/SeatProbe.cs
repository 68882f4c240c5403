/*
 * Called repeatedly, Tick finds the stadium's StadiumAPI and then observes crowd seating for 25
 * seconds of unscaled time. On each tick it counts the four stands and the "Seating"-named
 * transforms below them, reads the seat-instance count, and logs whenever any of these change. It
 * also builds a signature from the numeric and bool properties of the seats controller and crowd
 * controller, and logs only the entries that changed. SeatDump.Write is triggered when stands
 * first appear and when IsBuilding turns from True to False. Any exception ends probing until
 * Reset rebinds.
 */
using System;
using System.Text;
using FM.Match.Stadium;
using UnityEngine;

namespace FM27StadiumMod
{
    internal static class SeatProbe
    {
        private static StadiumAPI _api;
        private static float _start;
        private static bool _done;
        private static float _nextLook;
        private static int _lastStands = -1, _lastSeats = -1, _lastLocators = -1;
        private static string _lastSig;

        public static void Tick()
        {
            try
            {
                // After the window ends or an error occurs, _api stays set, so Tick does nothing
                // until Reset clears it.
                if (_done && _api != null) return;

                if (_api == null)
                {
                    // The search runs at most four times per second of unscaled time, so a paused
                    // or slowed timeScale does not stall it.
                    if (Time.unscaledTime < _nextLook) return;
                    _nextLook = Time.unscaledTime + 0.25f;
                    var found = UnityEngine.Object.FindObjectsByType<StadiumAPI>(FindObjectsSortMode.None);
                    if (found == null || found.Length == 0) return;
                    _api = found[0];
                    _start = Time.unscaledTime;
                    _done = false;
                    // Baselines are reset to -1 and null so the first tick after binding logs
                    // every counter, prints the full state, and triggers the initial dump.
                    _lastStands = _lastSeats = _lastLocators = -1;
                    _lastSig = null;
                    Plugin.Logger.LogInfo("[seats] probe started");
                }

                float t = Time.unscaledTime - _start;
                if (t > 25f) { _done = true; Plugin.Logger.LogInfo("[seats] probe finished"); return; }

                // the stands GameObjects and anything Seating-named below them
                var stadium = UnityEngine.Object.FindFirstObjectByType<FM.Graphics.StadiumBuilder.Stadium>();
                int stands = 0, locators = 0;
                string locNames = "";
                if (stadium != null)
                {
                    // The same four stands are passed to SeatDump. Null stands are skipped, so
                    // stands ranges from 0 to 4.
                    foreach (var st in new[] { stadium.TopStand, stadium.BottomStand, stadium.LeftStand, stadium.RightStand })
                    {
                        if (st == null) continue;
                        stands++;
                        foreach (var tr in st.GetComponentsInChildren<Transform>(true))
                        {
                            if (tr == null) continue;
                            // This match is case-sensitive, unlike SeatDump's filter. Names stop
                            // being appended once the list reaches 400 characters, so the last
                            // name can push it past 400.
                            if (tr.name.Contains("Seating"))
                            {
                                locators++;
                                if (locNames.Length < 400) locNames += tr.name + (tr.gameObject.activeSelf ? "" : "(off)") + " ";
                            }
                        }
                    }
                }

                int seats = -1;
                object seatsController = null;
                try
                {
                    // If m_crowdController is null, seatsController stays null and SeatCount reports -1.
                    seatsController = _api.m_crowdController?.m_crowdSeatsController;
                    seats = SeatCount(seatsController);
                }
                catch { }

                // Dumps when stands go from none (0, or -1 before the first tick) to some. This
                // happens once per binding, and again if the stands disappear and come back.
                if (stands > 0 && _lastStands <= 0 && stadium != null)
                    SeatDump.Write(stadium, seatsController, new[] { stadium.TopStand, stadium.BottomStand, stadium.LeftStand, stadium.RightStand });
                if (stands != _lastStands || seats != _lastSeats || locators != _lastLocators)
                {
                    // Locator names are appended only when the locator count itself changed.
                    Plugin.Logger.LogInfo($"[seats] t={t:0.00}s frame={Time.frameCount} stands={stands} locators={locators} seatInstances={seats}" + (locNames.Length > 0 && locators != _lastLocators ? " names: " + locNames : ""));
                    _lastStands = stands; _lastSeats = seats; _lastLocators = locators;
                }

                // Poll the controller's flags - only log when they change.
                string sig = Values(seatsController) + " | " + Values(_api.m_crowdController);
                if (sig != _lastSig)
                {
                    Plugin.Logger.LogInfo($"[seats] t={t:0.00}s frame={Time.frameCount} state: {Diff(_lastSig, sig)}");
                    // A rebuild just finished (Building True -> False): dump the layout again.
                    if (_lastSig != null && _lastSig.Contains("IsBuilding=True") && sig.Contains("IsBuilding=False") && stadium != null)
                        SeatDump.Write(stadium, seatsController, new[] { stadium.TopStand, stadium.BottomStand, stadium.LeftStand, stadium.RightStand });
                    // The baseline is updated only after the diff, so each state line shows what
                    // changed since the previous logged state.
                    _lastSig = sig;
                }
            }
            catch (Exception e)
            {
                // _api is kept, so the early return at the top keeps the probe idle until Reset.
                _done = true;
                Plugin.Logger.LogWarning($"[seats] probe: {e.Message}");
            }
        }

        private static int SeatCount(object ctl)
        {
            if (ctl == null) return -1;
            // Checks the controller itself, then three candidate data objects. The first
            // TotalSeatInstances read as int or uint is returned. -2 means a controller exists but
            // no count was found.
            foreach (var o in new[] { ctl, Prop(ctl, "m_crowdSeatsData"), Prop(ctl, "SeatsData"), Prop(ctl, "m_seatsData") })
            {
                if (o == null) continue;
                var n = Prop(o, "TotalSeatInstances");
                if (n is int i) return i;
                if (n is uint u) return (int)u;
            }
            return -2;
        }

        private static object Prop(object o, string name)
        {
            // Returns null for a missing property or a throwing getter, so SeatCount moves on to
            // the next candidate.
            try { return o.GetType().GetProperty(name)?.GetValue(o); } catch { return null; }
        }

        /// <summary>All int, uint, bool and float properties of an object, e.g. "TopStand=False;IsBuilding=True".</summary>
        private static string Values(object o)
        {
            if (o == null) return "null";
            var sb = new StringBuilder();
            try
            {
                foreach (var p in o.GetType().GetProperties())
                {
                    var t = p.PropertyType;
                    // Only int, uint, bool and float values are used. Everything else is left out
                    // so the signature holds scalar flags and counters only.
                    if (t != typeof(int) && t != typeof(uint) && t != typeof(bool) && t != typeof(float)) continue;
                    if (p.GetIndexParameters().Length != 0) continue;
                    object v; try { v = p.GetValue(o); } catch { continue; }
                    sb.Append(p.Name).Append('=').Append(v).Append(';');
                }
            }
            catch { }
            return sb.ToString();
        }

        private static string Diff(string a, string b)
        {
            // On the first state line there is no previous signature, so the whole signature is
            // shown, cut to 1500 characters.
            if (a == null) return b.Length > 1500 ? b.Substring(0, 1500) : b;
            // Keeps each "Name=Value" entry of the new signature that was absent from the old one.
            // Going from "IsBuilding=True;N=3;" to "IsBuilding=False;N=3;" yields
            // "IsBuilding=False". Entries that disappeared are not shown.
            var prev = new System.Collections.Generic.HashSet<string>(a.Split(';'));
            var added = new System.Collections.Generic.List<string>();
            foreach (var part in b.Split(';'))
                if (!prev.Contains(part)) added.Add(part); // we want the NEW values printed
            var s = string.Join(";", added);
            return s.Length > 1500 ? s.Substring(0, 1500) : s;
        }

        /// <summary>Forget the controller so the probe rebinds to a freshly created one.</summary>
        public static void Reset()
        {
            // The _last counters and signature are not cleared here. They are reset when Tick
            // binds to the next StadiumAPI.
            _api = null;
            _done = false;
        }
    }
}
