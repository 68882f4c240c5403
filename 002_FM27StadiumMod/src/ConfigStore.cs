/*
 * Keeps the stadium config file (stadium_config.json in the data folder) in memory. Current is
 * loaded on first use and again by Poll whenever the file's write time changes; Save writes the
 * file and makes the saved config current. Every load and save bumps Version, which the controller
 * watches to re-apply. For picks the settings that apply to one stadium: its own entry, else its
 * home club's entry, else the "*" entry. TryColor is the one hex-colour parser of the mod.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace FM27StadiumMod
{
    internal static class ConfigStore
    {
        /// <summary>
        /// camelCase keys, pretty-printed and without null members, so the file stays short and
        /// hand-editable; names are read in any case.
        /// </summary>
        private static readonly JsonSerializerOptions Opt = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        private static ModConfig _current;
        /// <summary>
        /// Write time of the file as last loaded or saved; a missing file reads as a fixed early
        /// date, so deleting the file also counts as a change.
        /// </summary>
        private static DateTime _stamp;

        public static string FilePath => Path.Combine(Plugin.DataDir, "stadium_config.json");

        /// <summary>Bumped by every load and save; starts at 0.</summary>
        public static int Version { get; private set; }

        /// <summary>The config in force; an empty one when there is no file. Never null.</summary>
        public static ModConfig Current
        {
            get
            {
                if (_current == null) Load();
                return _current;
            }
        }

        /// <summary>Reloads the file when its write time changed; true when it did.</summary>
        public static bool Poll()
        {
            if (_current != null && Stamp() == _stamp) return false;
            return Load();
        }

        /// <summary>
        /// Reads the file. A file that does not parse is logged and the config in force is kept
        /// (an empty one on the first load), so a half-finished hand edit loses nothing; it is read
        /// again once it is written anew.
        /// </summary>
        private static bool Load()
        {
            _stamp = Stamp();
            ModConfig cfg;
            try
            {
                cfg = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<ModConfig>(File.ReadAllText(FilePath), Opt) ?? new ModConfig()
                    : new ModConfig();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Stadium config {FilePath} not read: {e.Message}");
                if (_current != null) return false;
                cfg = new ModConfig();
            }
            cfg.Stadiums ??= new Dictionary<string, StadiumConfig>();
            _current = cfg;
            Version++;
            Plugin.Logger.LogInfo($"Stadium config loaded: {cfg.Stadiums.Count} entr{(cfg.Stadiums.Count == 1 ? "y" : "ies")} (version {Version})");
            return true;
        }

        private static DateTime Stamp() => File.GetLastWriteTimeUtc(FilePath);

        /// <summary>Writes cfg to the file and makes it the config in force. Errors reach the caller.</summary>
        public static void Save(ModConfig cfg)
        {
            cfg.Stadiums ??= new Dictionary<string, StadiumConfig>();
            Directory.CreateDirectory(Plugin.DataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(cfg, Opt));
            _current = cfg;
            _stamp = Stamp();
            Version++;
        }

        /// <summary>The settings that apply to a stadium: its own entry, else "*", else null (game default).</summary>
        public static StadiumConfig For(int stadiumId)
            => Own(stadiumId) ?? (Current.Stadiums.TryGetValue("*", out var all) ? all : null);

        /// <summary>True when the stadium has an entry of its own, not only the "*" one.</summary>
        public static bool HasOwn(int stadiumId) => Own(stadiumId) != null;

        /// <summary>
        /// The stadium's numeric entry, else the entry of its home club: a "club:&lt;clubId&gt;/&lt;teamId&gt;"
        /// key whose team is the registry's home team of the stadium, else one whose club is (the
        /// two ids the studio's ResolveRec matches).
        /// </summary>
        private static StadiumConfig Own(int stadiumId)
        {
            var all = Current.Stadiums;
            if (all.TryGetValue(stadiumId.ToString(), out var own) && own != null) return own;
            long home = StadiumRegistry.Get(stadiumId)?.HomeTeamId ?? 0;
            if (home == 0) return null;
            foreach (var (key, cfg) in all)
                if (cfg != null && ClubDirectory.TryParseKey(key, out _, out long team) && team == home) return cfg;
            foreach (var (key, cfg) in all)
                if (cfg != null && ClubDirectory.TryParseKey(key, out long club, out _) && club == home) return cfg;
            return null;
        }

        /// <summary>
        /// One key per stadium: a stadium id with no entry of its own whose home club is known
        /// becomes that club's key, so two records of one club edit one entry. "*", club keys and
        /// ids with their own entry stay as they are.
        /// </summary>
        public static string CanonicalKey(string key)
        {
            if (!int.TryParse(key, out int id) || Current.Stadiums.ContainsKey(key)) return key;
            long home = StadiumRegistry.Get(id)?.HomeTeamId ?? 0;
            var club = home != 0 ? ClubDirectory.FindById(home) : null;
            return club != null && club.ClubId != 0 ? club.Key : key;
        }

        /// <summary>Deep copy through JSON (runtime-only [JsonIgnore] members are not copied).</summary>
        public static T Clone<T>(T obj) where T : class
            => obj == null ? null : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(obj, Opt), Opt);

        /// <summary>
        /// Parses "#RRGGBB" or "#AARRGGBB"; spaces around it and the '#' are optional. Null, empty
        /// or bad text gives false and default (alpha 0), which callers read as "no colour".
        /// </summary>
        public static bool TryColor(string hex, out Color c)
        {
            c = default;
            var h = hex?.Trim().TrimStart('#');
            if (h == null || (h.Length != 6 && h.Length != 8)
                || !uint.TryParse(h, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v)) return false;
            uint a = h.Length == 8 ? v >> 24 : 255;
            c = new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f, a / 255f);
            return true;
        }
    }
}
