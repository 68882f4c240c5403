/*
 * Picks the word for "goal" from a nation name, using a table that groups several spellings of
 * each nation (local and English forms) under one word. On first use the table is flattened into a
 * dictionary from spelling to word. Each lookup normalises the input through ClubDirectory.Norm
 * and returns GOOOOL for a blank or unlisted nation. The entries are written in lowercase without
 * diacritics, so a nation only matches when Norm produces exactly one of these strings.
 */
using System.Collections.Generic;

namespace FM27StadiumMod;

/// <summary>
/// The word for "goal" in a football country's own language. Keyed off the
/// active club's Nation, so switching clubs switches the word.
///
/// Matching is on the nation name as normalised by ClubDirectory.Norm.
/// Everything else falls back to GOOOOL.
/// </summary>
internal static class GoalWords
{
    /// <summary>
    /// Each entry lists every accepted spelling for one word. Adding a country means adding its
    /// normalised name, in every form Norm may produce, to the right word's list.
    /// </summary>
    private static readonly (string Word, string[] Names)[] Table =
    {
        ("GOOOOL", new[] {
            "turkiye", "turkey", "sirbistan", "serbia", "srbija", "hirvatistan", "croatia", "hrvatska",
            "bosna hersek", "bosnia and herzegovina", "karadag", "montenegro", "slovenya", "slovenia",
            "kuzey makedonya", "north macedonia", "arnavutluk", "albania", "bulgaristan", "bulgaria",
            "romanya", "romania", "polonya", "poland", "ukrayna", "ukraine", "rusya", "russia",
            "azerbaycan", "azerbaijan", "gurcistan", "georgia", "kazakistan", "kazakhstan",
            "ispanya", "spain", "espana", "italya", "italy", "italia", "brezilya", "brazil", "brasil",
            "arjantin", "argentina", "meksika", "mexico", "kolombiya", "colombia", "sili", "chile",
            "uruguay", "peru", "paraguay", "ekvador", "ecuador", "venezuela", "bolivya", "bolivia",
            "kibris", "cyprus", "slovakya", "slovakia", "cekya", "czech republic", "czechia", "macaristan",
            "hungary", "litvanya", "lithuania", "letonya", "latvia", "beyaz rusya", "belarus", "moldova",
        }),
        ("GOLO", new[] { "portekiz", "portugal" }),
        ("GOAL", new[] {
            "ingiltere", "england", "iskocya", "scotland", "galler", "wales", "kuzey irlanda",
            "northern ireland", "irlanda", "ireland", "abd", "usa", "united states",
            "amerika birlesik devletleri", "kanada", "canada", "avustralya", "australia",
            "yeni zelanda", "new zealand", "japonya", "japan", "guney kore", "south korea",
            "cin", "china", "suudi arabistan", "saudi arabia", "katar", "qatar",
            "birlesik arap emirlikleri", "united arab emirates", "guney afrika", "south africa",
            "nijerya", "nigeria", "gana", "ghana", "misir", "egypt",
        }),
        ("TOR", new[] {
            "almanya", "germany", "deutschland", "avusturya", "austria", "osterreich", "isvicre", "switzerland",
        }),
        ("BUT", new[] {
            "fransa", "france", "belcika", "belgium", "fas", "morocco", "cezayir", "algeria",
            "tunus", "tunisia", "senegal", "fildisi sahili", "ivory coast", "cote d'ivoire",
            "kamerun", "cameroon", "luksemburg", "luxembourg",
        }),
        ("DOELPUNT", new[] { "hollanda", "netherlands", "nederland" }),
        ("MAL", new[] { "danimarka", "denmark", "danmark", "norvec", "norway", "norge", "isvec", "sweden", "sverige" }),
        ("MAALI", new[] { "finlandiya", "finland", "suomi" }),
        ("GKOL", new[] { "yunanistan", "greece" }),
        ("MARK", new[] { "izlanda", "iceland" }),
    };

    private static Dictionary<string, string> _map;

    public static string For(string nation)
    {
        if (_map == null)
        {
            // The dictionary is built lazily on the first call and reused after that, so later
            // edits to Table would not be picked up.
            _map = new Dictionary<string, string>();
            foreach (var (word, names) in Table)
            {
                foreach (var n in names)
                {
                    // Indexer assignment makes a duplicated spelling take the word of the later
                    // table entry, instead of throwing.
                    _map[n] = word;
                }
            }
        }
        string key = ClubDirectory.Norm(nation);
        // An empty normalised name goes straight to the default without a dictionary lookup, and
        // so does any name not in the table.
        return key.Length > 0 && _map.TryGetValue(key, out var w) ? w : "GOOOOL";
    }

    /// <summary>Word for the user's active club.</summary>
    public static string Auto => For(ClubDirectory.User.Nation);
}
