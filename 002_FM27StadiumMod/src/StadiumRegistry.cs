/*
 * Keeps an in-memory table of stadium records keyed by stadium ID and mirrors it to a JSON file in
 * the plugin's data folder. Every public method loads the file lazily on first use. Every method
 * that changes a record rewrites the whole file straight away. A record is created by Record or
 * NoteHomeTeam, and RecordColours, MarkUser and Rename only change records that already exist.
 * Home picks the player's ground from the flag that MarkUser sets, and falls back to visit counts
 * when no ground is flagged. A file that is there but cannot be read is never written over.
 */
using System.Linq;
using System.Text.Json;
using SI.Match;
using UnityEngine;

namespace FM27StadiumMod;

/// <summary>
/// Gördüğümüz her stadyumu ID'siyle kaydediyoruz; kapasite, yaş, tribünler ve renkler
/// dosyada tutulur, ad menüden verilebilir.
/// </summary>
internal static class StadiumRegistry
{
    private static string FilePath => Path.Combine(Plugin.DataDir, "stadiums_seen.json");
    /// <summary>
    /// Stays null until the first Load, and after that it is never null, even if the file is
    /// missing or unreadable.
    /// </summary>
    private static Dictionary<int, Rec> _recs;
    /// <summary>
    /// Set when the file exists but could not be read; Save then leaves it alone, so the records
    /// it holds are not overwritten.
    /// </summary>
    private static bool _unread;


    public class StandRec
    {
        public int Capacity { get; set; }
        public int Age { get; set; }
        public bool Roof { get; set; }
        /// <summary>
        /// Left out of the JSON, so after a reload it is always false.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public bool Renovation { get; set; }
    }
    public class Rec
    {
        public int Id { get; set; }
        public string Name { get; set; }       // verilen ad (varsa)
        public int HomeTeamId { get; set; }    // ev sahibi takımın ID'si
        public string HomeBg { get; set; }     // kulübün ana rengi — ev sahibi takımından (#RRGGBB)
        public string HomeFg { get; set; }
        public string SeatColor { get; set; }  // koltuk rengi (#RRGGBB)
        public int Capacity { get; set; }
        public int Age { get; set; }
        public int Seen { get; set; }
        public bool IsUserHome { get; set; }   // kendi stadyumum — doğrulandı

        /// <summary>Tribün adı (top/bottom/left…) başına kapasite/yaş/çatı.</summary>
        public Dictionary<string, StandRec> Stands { get; set; } = new();
        public DateTime LastSeen { get; set; }
    }

    /// <summary>
    /// Returns a live view of the dictionary's values, not a snapshot.
    /// </summary>
    public static IReadOnlyCollection<Rec> All { get { Load(); return _recs.Values; } }
    public static Rec Get(int id) { Load(); return _recs.TryGetValue(id, out var r) ? r : null; }

    /// <summary>Ev sahibi bizim olan stadyum — kendi stadyumuna oynarken hep o.</summary>
    public static Rec Home
    {
        get
        {
            // The flagged record wins. For example, if no record is flagged and stadiums A (Seen
            // 3) and B (Seen 3) exist, the one with the later LastSeen is returned. With no
            // records at all, the result is null.
            Load();
            // İşaretlenmiş ev stadyumu, en son görüleni
            var home = _recs.Values.Where(r => r.IsUserHome)
                .OrderByDescending(r => r.LastSeen).FirstOrDefault();
            // Bilemediysek en çok gördüğümüz, eşitlikte en son görülen
            home ??= _recs.Values.OrderByDescending(r => r.Seen).ThenByDescending(r => r.LastSeen).FirstOrDefault();
            return home;
        }
    }

    /// <summary>Bu stadyumu kullanıcının ev stadyumu olarak işaretler.</summary>
    public static void MarkUser(int stadiumId, bool userIsHome)
    {
        Load();
        // Unknown IDs are ignored, so this can never create a record.
        if (stadiumId == 0 || !_recs.TryGetValue(stadiumId, out var r)) return;
        // Yalnız işaretleriz, geri almayız (titreme)
        if (!userIsHome) return;
        // The flag is only ever set here, never cleared for a single stadium, and an unchanged
        // flag returns early so nothing is saved.
        if (r.IsUserHome == userIsHome) return;
        // Tek ev stadyumu olabilir: diğerlerinin işaretini kaldır
        if (userIsHome) foreach (var o in _recs.Values) o.IsUserHome = false;
        r.IsUserHome = userIsHome;
        Plugin.Logger.LogInfo($"Stadium {stadiumId} is {(userIsHome ? "the user's home ground" : "not the user's ground")}");
        Save();
    }

    /// <summary>
    /// Case-insensitive names let a hand-edited file with different key casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private static void Load()
    {
        if (_recs != null) return;
        // A bad or missing file leaves the table empty instead of throwing; a bad one is kept.
        _recs = new();
        try
        {
            if (File.Exists(FilePath))
                foreach (var r in JsonSerializer.Deserialize<List<Rec>>(File.ReadAllText(FilePath), Opt) ?? new())
                    _recs[r.Id] = r;
        }
        catch (Exception ex) { Plugin.Logger.LogWarning($"stadiums_seen.json: {ex.Message}"); _unread = true; }
    }

    private static void Save()
    {
        if (_unread) return;
        // Sorting by Id keeps the file order stable between saves.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(_recs.Values.OrderBy(r => r.Id).ToList(), Opt)); }
        catch (Exception ex) { Plugin.Logger.LogWarning($"stadiums_seen.json save: {ex.Message}"); }
    }

    /// <remarks>
    /// Son kaydedilen stadyum: 'Seen' yalnız başka bir stadyuma geçince artar.
    /// </remarks>
    private static int _lastRecordedId;

    /// <summary>Stadyumun kapasitesini, yaşını ve tribünlerini kaydeder.</summary>
    public static void Record(StadiumSetupInfo i)
    {
        Load();
        if (i.stadiumID == 0) return;
        if (!_recs.TryGetValue(i.stadiumID, out var r)) _recs[i.stadiumID] = r = new() { Id = i.stadiumID };
        // Consecutive calls for the same stadium count once. For example, the sequence 5,5,7,5
        // gives stadium 5 a Seen of 2 and stadium 7 a Seen of 1. The last ID is not persisted, so
        // after a restart the first call counts again.
        if (_lastRecordedId != i.stadiumID) r.Seen++;   // aynı geçiş yalnız BİR KEZ sayılır
        _lastRecordedId = i.stadiumID;
        r.LastSeen = DateTime.Now;
        r.Capacity = i.stadiumCapacity;
        r.Age = i.stadiumAge;
        // All eight stands are replaced together, so stands recorded earlier never linger.
        r.Stands = new()
        {
            ["top"] = S(i.topStandSetupInfo), ["bottom"] = S(i.botStandSetupInfo),
            ["left"] = S(i.leftStandSetupInfo), ["right"] = S(i.rightStandSetupInfo),
            ["topLeft"] = S(i.topLeftStandSetupInfo), ["topRight"] = S(i.topRightStandSetupInfo),
            ["bottomLeft"] = S(i.bottomLeftStandSetupInfo), ["bottomRight"] = S(i.bottomRightStandSetupInfo),
        };
        Save();
    }
    public static void RecordColours(int stadiumId, int homeTeamId, Color homeBg, Color homeFg, Color seat)
    {
        Load();
        // Colours are dropped unless Record or NoteHomeTeam has already created the record.
        if (stadiumId == 0 || !_recs.TryGetValue(stadiumId, out var r)) return;
        r.HomeTeamId = homeTeamId;
        r.HomeBg = Hex(homeBg); r.HomeFg = Hex(homeFg); r.SeatColor = Hex(seat);
        Save();
    }
    /// <summary>Stadyumun ev sahibi takımını not alır; kayıt yoksa oluşturur.</summary>
    public static void NoteHomeTeam(int stadiumId, int homeTeamId)
    {
        Load();
        // Zero for either ID is ignored. A record created here has a Seen of 0 until Record runs.
        if (stadiumId == 0 || homeTeamId == 0) return;
        if (!_recs.TryGetValue(stadiumId, out var r))
            _recs[stadiumId] = r = new() { Id = stadiumId, LastSeen = DateTime.Now };
        if (r.HomeTeamId == homeTeamId) return;
        r.HomeTeamId = homeTeamId;
        Save();
    }
    public static void Rename(int id, string name)
    {
        Load();
        if (!_recs.TryGetValue(id, out var r)) return;
        // A blank name clears the stored name, so Label falls back to the numbered form.
        r.Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        Save();
    }
    /// <summary>Listede ve menüde ne görünsün: verilmiş ad, yoksa teknik numara.</summary>
    public static string Label(Rec r) => r == null ? "?"
        : (string.IsNullOrEmpty(r.Name) ? $"Stadyum {r.Id}" : r.Name);

    static StandRec S(StandSetupInfo s) => new()
    {
        Capacity = s.capacity, Age = s.age, Roof = s.hasRoof != 0,
    };

    /// <summary>
    /// The colour is written as six hex digits without alpha, so pure red becomes "#FF0000".
    /// </summary>
    private static string Hex(Color c) => "#" + UnityEngine.ColorUtility.ToHtmlStringRGB(c);
}
