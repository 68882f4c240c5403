/*
 * Works out each club's sponsor names and hands them to the rest of the mod without ever waiting
 * on the network. Get checks three sources in order: the user's editable list, the embedded list,
 * then an in-memory or on-disk cache of online Wikidata results. A miss or a stale entry starts a
 * background Fetch, and all of its HTTP calls are serialised through GetAsync. Finished entries go
 * through a concurrent queue that Tick drains on the caller's thread. Tick stores each entry,
 * clears its pending mark and raises Updated, so Tick must be called regularly for lookups to ever
 * land.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using BepInEx.Logging;
using System.Text.Json;

namespace FM27StadiumMod;

/// <summary>
/// Club → sponsor list from a user override file, the built-in list, or Wikidata
/// (P859 sponsor of the club's QID). Wikidata results are cached on disk for 30 days
/// and fetched asynchronously, so a miss never blocks rendering.
/// </summary>
internal static class SponsorData
{
    /// <summary>
    /// One club's sponsor result; the same shape is returned from every source and is serialised as
    /// the on-disk cache file.
    /// </summary>
    public sealed class Entry
    {
        public string Club { get; set; }
        public string Qid { get; set; }
        public List<string> Sponsors { get; set; } = new();
        /// <summary>
        /// Used only for the 30-day freshness check; list-based entries leave it at its default
        /// because they are never aged.
        /// </summary>
        public DateTime Fetched { get; set; }
        public string Source { get; set; }
    }

    /// <summary>
    /// Online results by normalised club key, written only in Get and Tick, never from the
    /// background fetch.
    /// </summary>
    private static readonly Dictionary<string, Entry> _mem = new();
    /// <summary>
    /// Keys with a fetch in flight; a key is added in Get and removed only in Tick, which stops the
    /// same club from being fetched twice before its result is consumed.
    /// </summary>
    private static readonly HashSet<string> _pending = new();
    /// <summary>
    /// Hand-off from background fetches to Tick; it is the only collection that Fetch writes to.
    /// </summary>
    private static readonly ConcurrentQueue<Entry> _done = new();
    private static readonly HttpClient _http = MakeClient();
    /// <summary>
    /// Single permit, so at most one request is in flight across all fetches at a time.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);

    // Every request goes through one queue with >=1.1 s spacing; 429s back off and retry.
    private static async Task<string> GetAsync(string url)
    {
        await _gate.WaitAsync();
        try
        {
            // Attempts 0 to 2 may retry on a 429; on attempt 3, a 429 reaches
            // EnsureSuccessStatusCode and throws, so there are at most four sends.
            for (var attempt = 0; ; attempt++)
            {
                // The spacing is applied before every send, retries included, and while the gate
                // is held, so consecutive requests are at least 1.1 s apart.
                await Task.Delay(1100);
                using var resp = await _http.GetAsync(url);
                if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests && attempt < 3)
                {
                    // Uses the server's Retry-After delay when one is given; otherwise it waits 5,
                    // 10, then 15 s for attempts 0, 1 and 2.
                    await Task.Delay(resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(5 * (attempt + 1)));
                    continue;
                }
                // Any other non-success status throws out to Fetch's catch, which marks the lookup
                // as failed.
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsStringAsync();
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>Raised on the main thread when a background lookup completes.</summary>
    public static event Action<Entry> Updated;

    private static HttpClient MakeClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("FM27StadiumMod/1.0 (sponsor lookup)");
        return c;
    }

    /// <summary>Whitespace/case-insensitive club key.</summary>
    private static string Key(string club) => ClubDirectory.Norm(club);

    private static string CacheDir => Path.Combine(Plugin.DataDir, "cache", "sponsors");

    /// <summary>
    /// Returns the current best entry for a club (possibly empty/null). Triggers a
    /// background fetch when missing or stale; <see cref="Updated"/> fires later.
    /// </summary>
    public static Entry Get(string club)
    {
        if (string.IsNullOrWhiteSpace(club)) return null;
        var k = Key(club);

        // Manual override beats everything.
        if (Lookup(Manual(), k) is { } manual)
            return new Entry { Club = club, Sponsors = manual, Source = "clubs.txt" };

        // Built-in 2025-26 list (Süper Lig) — no network, no manual setup needed.
        if (Lookup(Builtin(), k) is { } builtin)
            return new Entry { Club = club, Sponsors = builtin, Source = "mod listesi (Süper Lig 2025-26)" };

        // A fresh in-memory entry is returned at once; a stale one keeps e set, so the disk read
        // below is skipped and a refetch starts.
        if (_mem.TryGetValue(k, out var e) && (DateTime.UtcNow - e.Fetched).TotalDays < 30) return e;
        var path = Path.Combine(CacheDir, Safe(k) + ".json");
        // The disk cache is read only on a memory miss; even a stale disk entry is kept in memory
        // so it can be shown while the refresh runs, and a corrupt file is ignored.
        if (e == null && File.Exists(path))
        {
            try
            {
                e = JsonSerializer.Deserialize<Entry>(File.ReadAllText(path));
                if (e != null) { _mem[k] = e; if ((DateTime.UtcNow - e.Fetched).TotalDays < 30) return e; }
            }
            catch { }
        }
        // Add returns false when a fetch for this key is already running, so repeated calls during
        // a lookup start nothing new.
        if (_pending.Add(k))
            _ = Task.Run(() => Fetch(club, k));
        return e; // stale or null while refreshing
    }

    /// <summary>
    /// True from the moment Get starts a fetch until Tick consumes its result.
    /// </summary>
    public static bool Pending(string club) => !string.IsNullOrWhiteSpace(club) && _pending.Contains(Key(club));

    /// <summary>
    /// Drains every finished lookup; Updated is raised from whichever thread calls this.
    /// </summary>
    public static void Tick()
    {
        while (_done.TryDequeue(out var e))
        {
            var k = Key(e.Club);
            _pending.Remove(k);
            _mem[k] = e;
            // A throwing handler is logged and does not stop the rest of the queue from being
            // processed.
            try { Updated?.Invoke(e); } catch (Exception ex) { Plugin.Logger.LogWarning($"Sponsors: {ex.Message}"); }
        }
    }

    // ---- Built-in list (mod'un içine gömülü, internete gerek yok) --------------------------

    private static Dictionary<string, List<string>> _builtin;

    /// <summary>
    /// 2025-26 Süper Lig sponsorları — mod'la paketli `sponsors_tr.txt` kaynağından okunur.
    /// </summary>
    private static Dictionary<string, List<string>> Builtin()
    {
        // Loaded once per run; if the resource is missing or unreadable, the empty dictionary
        // stays cached and is not retried.
        if (_builtin != null) return _builtin;
        _builtin = new();
        try
        {
            using var s = typeof(SponsorData).Assembly.GetManifestResourceStream("sponsors_tr.txt");
            if (s != null) using (var r = new StreamReader(s)) Parse(r.ReadToEnd().Split('\n'), _builtin);
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Built-in sponsor list: {e.Message}"); }
        return _builtin;
    }

    /// <summary>
    /// Reads "Club = Sponsor1; Sponsor2" lines, keying each by the normalised club name.
    /// </summary>
    private static void Parse(IEnumerable<string> lines, Dictionary<string, List<string>> into)
    {
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var eq = line.IndexOf('=');
            // Skips lines with no '=' and lines that start with '=', because the club name would
            // be empty.
            if (eq <= 0) continue;
            var names = line[(eq + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            // A line whose sponsor part is empty adds nothing, so it cannot blank out a club; a
            // repeated club replaces the earlier line.
            if (names.Count > 0) into[Key(line[..eq].Trim())] = names;
        }
    }

    /// <summary>Exact key, then substring (either way) for minor naming drift; longest key wins.</summary>
    private static List<string> Lookup(Dictionary<string, List<string>> d, string key)
    {
        if (d.TryGetValue(key, out var e)) return e;
        var c = Compact(key);
        if (c.Length < 4) return null; // don't match on unrelated tiny keys
        // Longest stored keys are tried first, so the most specific name wins; for example, a
        // compacted key "abcdefg" matches a stored "abcdef" before a stored "abcde".
        foreach (var (k, v) in d.OrderByDescending(x => x.Key.Length))
        {
            var kc = Compact(k);
            // Both sides must be at least 5 letters or digits long, so short keys never match by
            // containment.
            if (kc.Length >= 5 && (c.Contains(kc) || kc.Contains(c))) return v;
        }
        return null;
    }

    /// <summary>
    /// Strips spaces and punctuation so that containment checks ignore them.
    /// </summary>
    private static string Compact(string s)
        => new(s.Where(char.IsLetterOrDigit).ToArray());

    // Wikidata P31 types accepted as a club.
    private static readonly HashSet<string> ClubTypes = new()
    {
        "Q476028",
        "Q103229495",
        "Q15944511",
        "Q28140340",
        "Q847017",
        "Q4498974",
        "Q1194951"
    };

    /// <summary>
    /// Runs on the thread pool; it only builds an Entry and enqueues it, and it never touches _mem
    /// or _pending.
    /// </summary>
    private static async Task Fetch(string club, string k)
    {
        var entry = new Entry { Club = club, Fetched = DateTime.UtcNow, Source = "wikidata" };
        try
        {
            string qid = null;
            // Each language costs a search request plus a FirstClub request, so a club that is
            // never found takes 12 spaced requests.
            foreach (var lang in new[] { "en", "tr", "de", "es", "it", "fr" })
            {
                var search = await GetAsync(
                    $"{Plugin.WikidataApi.Value}?action=wbsearchentities&format=json&type=item&limit=8&language={lang}&uselang={lang}&search={Uri.EscapeDataString(club)}");
                using var doc = JsonDocument.Parse(search);
                var hits = doc.RootElement.GetProperty("search")
                    .EnumerateArray().Select(x => x.GetProperty("id").GetString()).ToList();
                if (hits.Count == 0) continue;
                // Within one language, the first search hit whose P31 type is in ClubTypes wins,
                // in the order the search returned them.
                qid = await FirstClub(hits);
                if (qid != null) break;
            }
            if (qid != null)
            {
                entry.Qid = qid;
                var ent = await GetAsync($"{Plugin.WikidataApi.Value}?action=wbgetentities&format=json&props=claims&ids={qid}");
                using var claimsDoc = JsonDocument.Parse(ent);
                var claims = claimsDoc.RootElement.GetProperty("entities").GetProperty(qid).GetProperty("claims");
                var sponsorIds = new List<string>();

                // Only current sponsors: skip deprecated statements, and keep only the
                // preferred ones when any statement is ranked preferred.
                if (claims.TryGetProperty("P859", out var s))
                {
                    var stmts = s.EnumerateArray().ToList();
                    // When any statement is preferred, normal-ranked ones are dropped as well,
                    // leaving only the preferred set.
                    var anyPreferred = stmts.Any(c => c.TryGetProperty("rank", out var r) && r.GetString() == "preferred");
                    foreach (var c in stmts)
                    {
                        var rank = c.TryGetProperty("rank", out var r) ? r.GetString() : "normal";
                        if (rank == "deprecated") continue;
                        if (anyPreferred && rank != "preferred") continue;
                        // Skip statements with an end time (former sponsors).
                        if (c.TryGetProperty("qualifiers", out var qual) && qual.TryGetProperty("P582", out _))
                            continue; // P582 = "end time"
                        var snak = c.GetProperty("mainsnak");
                        if (snak.TryGetProperty("datavalue", out var dv))
                            sponsorIds.Add(dv.GetProperty("value").GetProperty("id").GetString());
                    }
                }

                // Resolve sponsor QIDs to human names in one go (English first, else TR/DE/ES…).
                if (sponsorIds.Count > 0)
                {
                    // At most 40 distinct IDs are requested; IDs beyond that are absent from the
                    // response and get skipped by the TryGetProperty check in the loop.
                    var labels = await GetAsync(
                        $"{Plugin.WikidataApi.Value}?action=wbgetentities&format=json&props=labels&languages=en|tr|de|es|it|fr&ids={string.Join("|", sponsorIds.Distinct().Take(40))}");
                    using var labelsDoc = JsonDocument.Parse(labels);
                    foreach (var sid in sponsorIds.Distinct())
                    {
                        var ents = labelsDoc.RootElement.GetProperty("entities");
                        if (!ents.TryGetProperty(sid, out var sponsorEnt) || !sponsorEnt.TryGetProperty("labels", out var lab)) continue;
                        string name = null;
                        foreach (var lang in new[] { "en", "tr", "de", "es", "it", "fr" })
                            if (lab.TryGetProperty(lang, out var nm)) { name = nm.GetProperty("value").GetString(); break; }
                        // Keeps at most 8 names, each in the first language available from en, tr,
                        // de, es, it, fr.
                        if (!string.IsNullOrWhiteSpace(name) && !entry.Sponsors.Contains(name) && entry.Sponsors.Count < 8)
                            entry.Sponsors.Add(Clean(name));
                    }
                }
            }
            Plugin.Logger.LogInfo($"Sponsors of {club}: {qid ?? "not found"} -> {(entry.Sponsors.Count > 0 ? string.Join(", ", entry.Sponsors) : "none listed")}");
            // Reached even when no club or no sponsors were found, so an empty result is also
            // cached for 30 days.
            try
            {
                Directory.CreateDirectory(CacheDir);
                File.WriteAllText(Path.Combine(CacheDir, Safe(k) + ".json"),
                    JsonSerializer.Serialize(entry, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Sponsors of {club}: lookup failed ({e.Message})"); entry.Fetched = DateTime.UtcNow.AddDays(-29); }
        // On failure the entry is queued with Fetched set 29 days back, so it counts as fresh for
        // one more day and is retried after that; it is never written to disk.
        _done.Enqueue(entry);
    }

    /// <summary>
    /// Fetches claims for all search hits in one request and returns the first ID, in search order,
    /// that has an accepted P31 type.
    /// </summary>
    private static async Task<string> FirstClub(List<string> ids)
    {
        var q = await GetAsync(
            $"{Plugin.WikidataApi.Value}?action=wbgetentities&format=json&props=claims&ids={string.Join("|", ids)}");
        using var doc = JsonDocument.Parse(q);
        var ents = doc.RootElement.GetProperty("entities");
        foreach (var id in ids)
        {
            if (!ents.TryGetProperty(id, out var e) || !e.TryGetProperty("claims", out var cl)) continue;
            if (!cl.TryGetProperty("P31", out var p31)) continue;
            foreach (var c in p31.EnumerateArray())
            {
                var snak = c.GetProperty("mainsnak");
                if (!snak.TryGetProperty("datavalue", out var dv)) continue;
                var t = dv.GetProperty("value").GetProperty("id").GetString();
                if (ClubTypes.Contains(t)) return id;
            }
        }
        return null;
    }

    // ---- Manual overrides ---------------------------------------------------------------
    // <data dir>/ads/library/clubs.txt
    //   Galatasaray = Turkish Airlines; Nesine

    private static Dictionary<string, List<string>> _manual;
    private static DateTime _manualTime;

    // The user can edit clubs.txt while the game runs, so reload it when it changes.
    private static Dictionary<string, List<string>> Manual()
    {
        var path = Path.Combine(SponsorLibrary.Dir, "clubs.txt");
        // The file's write time acts as the cache key; DateTime.MinValue stands for a missing
        // file.
        var t = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        if (_manual != null && t == _manualTime) return _manual;
        _manualTime = t;
        _manual = new();
        // A missing file yields an empty override set; once the template is written, its new write
        // time makes the next call parse it, and because it contains only comment lines the set
        // stays empty.
        if (!File.Exists(path))
        {
            // First run: create the editable list in the library folder so the user has a
            // file to fill in (explains the format).
            try
            {
                Directory.CreateDirectory(SponsorLibrary.Dir);
                File.WriteAllText(path,
                    "# Kulüp sponsorları (Wikidata yerine/eksikse). Satır: Kulüp adı = Sponsor 1; Sponsor 2\r\n" +
                    "# Club sponsors (override Wikidata). Line: Club name = Sponsor 1; Sponsor 2\r\n");
            }
            catch { }
            return _manual;
        }
        Parse(File.ReadAllLines(path), _manual);
        return _manual;
    }

    /// <summary>"X A.Ş." → "X" (Wikidata legal names look ugly on banners).</summary>
    private static string Clean(string n)
    {
        // Suffixes are checked in list order and only the first match is removed, so "X Group plc"
        // becomes "X Group", not "X".
        foreach (var suf in new[] { " SE", " AG", " A.Ş.", " AŞ", " plc", " PLC", " Inc.", " Inc", " Ltd", " Ltd.", " S.A.", " SpA", " S.p.A.", " GmbH", " Group", " Holding", " Corporation", " Company" })
            if (n.EndsWith(suf, StringComparison.Ordinal)) return n[..^suf.Length].Trim();
        return n;
    }

    /// <summary>
    /// Turns the key into a file-name-safe form by replacing every non-letter and non-digit with
    /// '_'.
    /// </summary>
    private static string Safe(string s)
        => new(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
}
