/*
 * Adjusts the eight stand slots of a StadiumSetupInfo from a StandsConfig. Apply runs its stages
 * in a fixed order: the seats-only flag, scaling toward a requested seat count, emptying the slots
 * a named layout removes, then per-slot overrides, so each later stage wins. Every change goes
 * through Edit, which writes the edited slot back into info and records a log entry. Apply returns
 * true only when some entry was recorded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SI.Match;

namespace FM27StadiumMod
{
    /// <summary>
    /// Edits StadiumSetupInfo before the match stadium is built.
    ///
    ///  - layout:   which slots to empty (seats gone) out of the 8
    ///  - slots:    per-slot targeted capacity / age / roof / renovation
    ///
    /// Model capacity is clamped to MaxModelCapacity; the requested seat count is
    /// still reported alongside it.
    /// </summary>
    internal static class StandLayout
    {
        /// <summary>Largest stadium capacity handed to the model.</summary>
        public const int MaxModelCapacity = 49000;

        /// <summary>
        /// These names must match Edit's cases exactly, because Emptied and the corner fill pass
        /// them straight to it.
        /// </summary>
        private static readonly string[] Touchlines = { "top", "bottom" };
        private static readonly string[] Ends = { "left", "right" };
        private static readonly string[] Corners =
        {
            "topLeft", "topRight", "bottomLeft", "bottomRight"
        };

        /// <summary>
        /// Matches the layout name ignoring case and surrounding spaces; null and blank empty
        /// nothing, and an unknown name throws ArgumentException, which Apply catches.
        /// </summary>
        private static IEnumerable<string> Emptied(string layout)
        {
            switch ((layout ?? "default").Trim().ToLowerInvariant())
            {
                case "default":
                case "":
                    return Array.Empty<string>();
                case "no-ends":
                    return Ends;
                case "two-stands":
                    return Ends.Concat(Corners).ToArray();
                // Empties the right end and both of its corners, leaving top, bottom and left.
                case "three-stands":
                    return new[] { "right", "topRight", "bottomRight" };
                case "one-stand":
                    return new[] { "bottom" }.Concat(Ends).Concat(Corners).ToArray();
                default:
                    throw new ArgumentException($"unknown stand layout '{layout}'");
            }
        }

        /// <summary>
        /// Applies the configured layout + per-slot overrides to the setup info that will
        /// drive the next match stadium.
        /// </summary>
        public static bool Apply(ref StadiumSetupInfo info, StandsConfig cfg)
        {
            // Returns false without touching info when nothing is configured; a SeatsOnly of false
            // passes this check but changes nothing below.
            if (cfg == null || (string.IsNullOrEmpty(cfg.Layout) &&
                                cfg.Slots == null &&
                                cfg.Scale == null && cfg.SeatsOnly == null))
                return false;

            var applied = new List<string>();

            // Only switches seats-only on; false never clears a flag that is already set.
            if (cfg.SeatsOnly == true && info.usesSeatsOnly == 0)
            {
                info.usesSeatsOnly = 1;
                applied.Add("seatsOnly=1");
            }

            // Upper bound on the requested seat count.
            if (cfg.Scale is int limit && limit > 140000)
                cfg.Scale = 140000;

            // Needs a positive target that differs from a positive vanilla capacity. The clamp
            // above writes into cfg, so the caller's config keeps the clamped value.
            if (cfg.Scale is int target && target > 0 && info.stadiumCapacity > 0
                && target != info.stadiumCapacity)
            {
                // Well above the vanilla capacity, empty corners get a stand of their own.
                if (target > info.stadiumCapacity * 1.15f)
                    foreach (var slot in Corners)
                        Edit(ref info, slot, s =>
                        {
                            // Only empty corners are filled, with a fourteenth of the target but
                            // at least 800; e.g. target 60000 over capacity 40000 (above 46000)
                            // gives each empty corner 4285.
                            if (s.capacity <= 0)
                                s.capacity = Math.Max(800, target / 14);
                            return s;
                        }, applied, "corner filled");
                // Summed after the corner fill, so new corners share the factor: main stands of
                // 40000 plus four corners of 4285 give 57140, so f is about 1.05.
                int vanilla = info.topStandSetupInfo.capacity + info.botStandSetupInfo.capacity
                            + info.leftStandSetupInfo.capacity + info.rightStandSetupInfo.capacity
                            + info.topLeftStandSetupInfo.capacity + info.topRightStandSetupInfo.capacity
                            + info.bottomLeftStandSetupInfo.capacity + info.bottomRightStandSetupInfo.capacity;
                // Max(1, ...) keeps the division finite when every slot is zero; truncating each
                // scaled slot can leave the sum a few seats under target.
                float f = target / (float)Math.Max(1, vanilla);
                foreach (var slot in new[] { "top", "bottom", "left", "right",
                    "topLeft", "topRight", "bottomLeft", "bottomRight" })
                    Edit(ref info, slot, s => { s.capacity = (int)(s.capacity * f); return s; },
                        applied, $"x{f:0.00}");
                // For example, a target of 60000 reports stadiumCapacity=49000 with seats 60000.
                info.stadiumCapacity = Math.Min(target, MaxModelCapacity);
                applied.Add($"stadiumCapacity={info.stadiumCapacity} (seats {target})");
            }

            // Emptying runs after scaling so emptied slots stay at zero; an unknown layout is
            // logged and the other stages still apply.
            IEnumerable<string> removed;
            try { removed = Emptied(cfg.Layout); }
            catch (ArgumentException ex)
            {
                Plugin.Logger.LogError(ex.Message);
                removed = Array.Empty<string>();
            }
            foreach (var slot in removed)
                Edit(ref info, slot, s => { s.capacity = 0; return s; }, applied, "capacity=0 (layout)");

            if (cfg.Slots != null)
            {
                // Overrides run last and win over scaling and layout; negative capacity or age
                // becomes 0, and null entries are skipped.
                foreach (var (slot, sc) in cfg.Slots)
                {
                    if (sc == null) continue;
                    if (sc.Capacity is int cap)
                        Edit(ref info, slot, s => { s.capacity = Math.Max(0, cap); return s; },
                            applied, $"capacity={sc.Capacity}");
                    if (sc.Age is int age)
                        Edit(ref info, slot, s => { s.age = Math.Max(0, age); return s; },
                            applied, $"age={sc.Age}");
                    if (sc.Roof is bool roof)
                        Edit(ref info, slot, s => { s.hasRoof = (sbyte)(roof ? 1 : 0); return s; },
                            applied, $"roof={sc.Roof}");
                    if (sc.Renovation is bool reno)
                        Edit(ref info, slot, s => { s.isUnderRennovation = (sbyte)(reno ? 1 : 0); return s; },
                            applied, $"renovation={sc.Renovation}");
                }
            }

            if (applied.Count > 0)
                Plugin.Logger.LogInfo($"Stand layout '{cfg.Layout ?? "default"}': {string.Join(", ", applied)}");
            // Any logged entry counts, even one whose edit left the value unchanged.
            return applied.Count > 0;
        }

        /// <summary>
        /// Passes the named slot's current value to f and stores f's result back into info, so
        /// every lambda must return the edited value. Names are case-sensitive; an unknown name
        /// only logs a warning and adds no entry.
        /// </summary>
        private static void Edit(ref StadiumSetupInfo info, string slot,
            Func<StandSetupInfo, StandSetupInfo> f, List<string> log, string what)
        {
            switch (slot)
            {
                case "top": info.topStandSetupInfo = f(info.topStandSetupInfo); break;
                case "bottom": info.botStandSetupInfo = f(info.botStandSetupInfo); break;
                case "left": info.leftStandSetupInfo = f(info.leftStandSetupInfo); break;
                case "right": info.rightStandSetupInfo = f(info.rightStandSetupInfo); break;
                case "topLeft": info.topLeftStandSetupInfo = f(info.topLeftStandSetupInfo); break;
                case "topRight": info.topRightStandSetupInfo = f(info.topRightStandSetupInfo); break;
                case "bottomLeft": info.bottomLeftStandSetupInfo = f(info.bottomLeftStandSetupInfo); break;
                case "bottomRight": info.bottomRightStandSetupInfo = f(info.bottomRightStandSetupInfo); break;
                default:
                    Plugin.Logger.LogWarning($"Unknown stand slot '{slot}'");
                    return;
            }
            log.Add($"{slot}:{what}");
        }

        /// <summary>"T=2120/10y/roof B=... TL=.../Xy/open" for the "done" log line.</summary>
        public static string Describe(StadiumSetupInfo i) =>
            $"T={D(i.topStandSetupInfo)} B={D(i.botStandSetupInfo)} L={D(i.leftStandSetupInfo)} R={D(i.rightStandSetupInfo)} " +
            $"TL={D(i.topLeftStandSetupInfo)} TR={D(i.topRightStandSetupInfo)} BL={D(i.bottomLeftStandSetupInfo)} BR={D(i.bottomRightStandSetupInfo)}";

        /// <summary>
        /// For example "2120/10y/roof/reno" for a roofed stand under renovation.
        /// </summary>
        private static string D(StandSetupInfo s) =>
            $"{s.capacity}/{s.age}y/{(s.hasRoof != 0 ? "roof" : "open")}{(s.isUnderRennovation != 0 ? "/reno" : "")}";
    }
}
