/*
 * Translates a fixed set of Turkish board captions into the language of the player's club country.
 * T uses the Turkish caption as its key into Words and picks a column for the language from Lang
 * through Col. Turkish, an unknown language or an unknown caption returns the caption itself. Lang
 * folds the club's nation with ClubDirectory.Norm and looks it up in a nation-to-language map that
 * is built from Nations on first use.
 */
using System.Collections.Generic;
using System.Linq;
using FM.MatchTypes;
using HarmonyLib;

namespace FM27StadiumMod;

// The handful of words ours: match-clock summaries, the team roster and the
// video-review box. The game's own contents are substring-translated.
internal static class BoardText
{
    // The language of the player's club by its country, when that country's
    // stock translation reads well on an ad (Ukrainian does not). System text
    // settings never decide this: data/clubs.tsv holds the nation of every
    // club, seeded from the shipped boards and completed by a scan of
    // player/staff/match data (first reference wins). Reach that country and
    // the boards switch before the first match of the new save.
    public static string Lang
    {
        get
        {
            // Branded competitions always get English, whatever the club's nation.
            if (SeatColorOverride.IsBrandedCompetition) return "en";
            // The map is built once on first read. ToDictionary throws on a repeated key, so each
            // folded name may appear under only one language in Nations.
            _map ??= Nations.SelectMany(n => n.codes.Select(c => (c, n.lang))).ToDictionary(p => p.Item1, p => p.Item2);
            var key = ClubDirectory.Norm(ClubDirectory.User.Nation);
            // No usable player context: Turkish clubs for a Turkish game (the
            // home build), the sponsor's English for everyone else's.
            if (key.Length == 0) return Loc.En ? "en" : "tr";
            // A nation missing from the table falls back to English.
            return _map.TryGetValue(key, out var l) ? l : "en";
        }
    }

    /// <summary>
    /// Each key is the Turkish caption. The entries follow Col's order: en, de, es, it, fr, pt, nl.
    /// Every translation of a "{0}" caption must keep the placeholder, because T passes it to
    /// string.Format.
    /// </summary>
    static readonly Dictionary<string, string[]> Words = new()
    {
        ["İLK 11"] = new[] { "STARTING XI", "STARTELF", "ONCE INICIAL", "FORMAZIONE", "ONZE DE DÉPART", "ONZE INICIAL", "BASISELF" },
        ["SONRAKİ MAÇ"] = new[] { "NEXT MATCH", "NÄCHSTES SPIEL", "PRÓXIMO PARTIDO", "PROSSIMA PARTITA", "PROCHAIN MATCH", "PRÓXIMO JOGO", "VOLGENDE WEDSTRIJD" },
        ["+{0} DK UZATMA"] = new[] { "+{0} MIN ADDED", "+{0} MIN NACHSPIELZEIT", "+{0} MIN AÑADIDOS", "+{0} MIN DI RECUPERO", "+{0} MIN ADDITIONNELLES", "+{0} MIN DE ACRÉSCIMO", "+{0} MIN BLESSURETIJD" },
        ["VAR KONTROLÜ"] = new[] { "VAR CHECK", "VAR-ÜBERPRÜFUNG", "REVISIÓN VAR", "CONTROLLO VAR", "VÉRIFICATION VAR", "REVISÃO VAR", "VAR-CHECK" },
        ["VAR KARARI"] = new[] { "VAR DECISION", "VAR-ENTSCHEIDUNG", "DECISIÓN VAR", "DECISIONE VAR", "DÉCISION VAR", "DECISÃO VAR", "VAR-BESLISSING" },
        ["GOL Mİ?"] = new[] { "GOAL?", "TOR?", "¿GOL?", "GOL?", "BUT ?", "GOLO?", "DOELPUNT?" },
        ["OFSAYT MI?"] = new[] { "OFFSIDE?", "ABSEITS?", "¿FUERA DE JUEGO?", "FUORIGIOCO?", "HORS-JEU ?", "FORA DE JOGO?", "BUITENSPEL?" },
        ["PENALTI MI?"] = new[] { "PENALTY?", "ELFMETER?", "¿PENALTI?", "RIGORE?", "PENALTY ?", "PENÁLTI?", "STRAFSCHOP?" },
        ["EL VAR MI?"] = new[] { "HANDBALL?", "HANDSPIEL?", "¿MANO?", "FALLO DI MANO?", "MAIN ?", "MÃO?", "HANDS?" },
        ["KART RENGİ"] = new[] { "CARD COLOUR", "KARTENFARBE", "COLOR DE TARJETA", "COLORE DEL CARTELLINO", "COULEUR DU CARTON", "COR DO CARTÃO", "KLEUR VAN DE KAART" },
        ["FAUL MÜ?"] = new[] { "FOUL?", "FOUL?", "¿FALTA?", "FALLO?", "FAUTE ?", "FALTA?", "OVERTREDING?" },
        ["GOL GEÇERLİ"] = new[] { "GOAL STANDS", "TOR ZÄHLT", "GOL VÁLIDO", "GOL CONVALIDATO", "BUT ACCORDÉ", "GOLO VÁLIDO", "DOELPUNT TELT" },
        ["GOL YOK - FAUL"] = new[] { "NO GOAL - FOUL", "KEIN TOR - FOUL", "GOL ANULADO - FALTA", "GOL ANNULLATO - FALLO", "BUT REFUSÉ - FAUTE", "GOLO ANULADO - FALTA", "AFGEKEURD - OVERTREDING" },
        ["GOL YOK - OFSAYT"] = new[] { "NO GOAL - OFFSIDE", "KEIN TOR - ABSEITS", "GOL ANULADO - FUERA DE JUEGO", "GOL ANNULLATO - FUORIGIOCO", "BUT REFUSÉ - HORS-JEU", "GOLO ANULADO - FORA DE JOGO", "AFGEKEURD - BUITENSPEL" },
        ["PENALTI"] = new[] { "PENALTY", "ELFMETER", "PENALTI", "RIGORE", "PENALTY", "PENÁLTI", "STRAFSCHOP" },
        ["PENALTI YOK"] = new[] { "NO PENALTY", "KEIN ELFMETER", "NO HAY PENALTI", "NIENTE RIGORE", "PAS DE PENALTY", "SEM PENÁLTI", "GEEN STRAFSCHOP" },
        ["FAUL - CEZA SAHASI DIŞI"] = new[] { "FOUL - OUTSIDE THE BOX", "FOUL VOR DEM STRAFRAUM", "FALTA FUERA DEL ÁREA", "FALLO FUORI AREA", "FAUTE HORS DE LA SURFACE", "FALTA FORA DA ÁREA", "OVERTREDING BUITEN DE ZESTIEN" },
        ["KIRMIZI KART"] = new[] { "RED CARD", "ROTE KARTE", "TARJETA ROJA", "CARTELLINO ROSSO", "CARTON ROUGE", "CARTÃO VERMELHO", "RODE KAART" },
        ["SARI KART"] = new[] { "YELLOW CARD", "GELBE KARTE", "TARJETA AMARILLA", "CARTELLINO GIALLO", "CARTON JAUNE", "CARTÃO AMARELO", "GELE KAART" },
        ["KART YOK"] = new[] { "NO CARD", "KEINE KARTE", "SIN TARJETA", "NESSUN CARTELLINO", "PAS DE CARTON", "SEM CARTÃO", "GEEN KAART" },
        ["OYUN DEVAM"] = new[] { "PLAY ON", "WEITERSPIELEN", "SIGUE EL JUEGO", "SI CONTINUA", "LE JEU CONTINUE", "JOGO SEGUE", "DOORSPELEN" },
    };
    /// <summary>
    /// Maps a language code to its column in Words; Turkish is -1, so its key is returned as it is.
    /// </summary>
    static readonly Dictionary<string, int> Col = new() { ["tr"] = -1, ["en"] = 0, ["de"] = 1, ["es"] = 2, ["it"] = 3, ["fr"] = 4, ["pt"] = 5, ["nl"] = 6 };

    // Nation (folded, as the game has named them) to language. The data table
    // holds every name the game has ever used: extra entries match nothing.
    static readonly (string lang, string[] codes)[] Nations =
    {
        ("tr", new[] { "turkiye", "turkey", "kibris", "cyprus", "azerbaycan", "azerbaijan" }),
        ("de", new[] { "almanya", "germany", "deutschland", "avusturya", "austria", "osterreich", "isvicre", "switzerland" }),
        ("es", new[] { "ispanya", "spain", "espana", "arjantin", "argentina", "meksika", "mexico", "kolombiya", "colombia", "sili", "chile", "uruguay", "peru", "paraguay", "ekvador", "ecuador", "venezuela", "bolivya", "bolivia" }),
        ("it", new[] { "italya", "italy", "italia" }),
        ("fr", new[] { "fransa", "france", "belcika", "belgium", "luksemburg", "luxembourg", "fas", "morocco", "cezayir", "algeria", "tunus", "tunisia", "senegal", "fildisi sahili", "ivory coast", "cote d'ivoire", "kamerun", "cameroon" }),
        ("pt", new[] { "portekiz", "portugal", "brezilya", "brazil", "brasil" }),
        ("nl", new[] { "hollanda", "netherlands", "nederland" }),
    };

    /// <summary>
    /// Lazily built cache from folded nation name to language code.
    /// </summary>
    static Dictionary<string, string>? _map;

    /// <summary>
    /// A null key gives null. For example, with Lang "de", T("+{0} DK UZATMA", 3) picks column 1
    /// and returns "+3 MIN NACHSPIELZEIT". A caption not in Words is returned itself, and it is
    /// still formatted when args are given.
    /// </summary>
    public static string? T(string? trKey, params object[] args)
    {
        if (trKey == null) return null;
        var s = trKey;
        // The c < row.Length check covers a row shorter than the column list.
        if (Col.TryGetValue(Lang, out var c) && c >= 0 && Words.TryGetValue(trKey, out var row) && c < row.Length)
            s = row[c];
        return args.Length == 0 ? s : string.Format(s, args);
    }
}
