/*
 * Builds a directory of football clubs by binding callbacks to paths in the game's live data model
 * through GameData, and fills Club records as the values arrive. Start binds the user's club,
 * several next-match paths and five club or team lists. Item copies each list item into its own
 * temp node under Plugin.Root, and that node's bindings register the club in _byClub by ClubId.
 * Browsing works the same way one level at a time (LoadNations, then LoadComps, then LoadTeams),
 * and each level releases its previous bindings and nodes. Query and TickSearch drive the game's
 * own search field, RestoreSearch puts it back, and LastChange marks every arrival so a UI can
 * rebuild.
 */
namespace FM27StadiumMod;

/// <summary>The user's club and every other side discovered from the game's own data model
/// rather than maintained anywhere: the user's club is a plain read of <c>Human.Club</c>, and
/// the other clubs come from the club and team lists the game holds for the user's nation,
/// continent and division. Each is registered under its own <c>ClubId</c> with its own
/// stadium values.</summary>
internal static class ClubDirectory
{
    /// <summary>
    /// Filled in by binding callbacks; a field is overwritten only when the game supplies a
    /// non-null value, so zero or null means not yet known.
    /// </summary>
    public sealed class Club
    {
        public long ClubId;
        public long TeamId;
        public string? Name;
        public string? Short;
        public string? Stadium;
        public string? Nation;
        public string? Division;
        public int Capacity;
        public int YearBuilt;
        public bool IsUser;
        /// <summary>
        /// Club 12 with team 34 gives club:12/34, which TryParseKey and ByKey read back.
        /// </summary>
        public string Key => $"club:{ClubId}/{TeamId}";
        /// <summary>
        /// Prefers the short name, then the full name, and falls back to the key while neither has
        /// arrived.
        /// </summary>
        public string Label => !string.IsNullOrEmpty(Short) ? Short : Name ?? Key;
    }

    /// <summary>
    /// Start fills this object but does not put it in _byClub, so FindById and ByKey check it
    /// first.
    /// </summary>
    public static readonly Club User = new() { IsUser = true };
    /// <summary>
    /// Lists only clubs whose name has arrived, while Count also counts registered clubs still
    /// waiting for one.
    /// </summary>
    public static IEnumerable<Club> All => _byClub.Values.Where(c => !string.IsNullOrEmpty(c.Name));
    public static int Count => _byClub.Count;
    /// <summary>
    /// Club list paths that have already delivered items, joined for display.
    /// </summary>
    public static string Sources => string.Join(", ", _sourcesDone);

    /// <summary>
    /// Set by the next-match bindings as home and away names, with the date text appended once
    /// known.
    /// </summary>
    public static string? NextMatchText;
    public static string? NextCompetition;

    /// <summary>
    /// Keyed by ClubId; the first Club object registered for an id stays, and later duplicates only
    /// fill its gaps.
    /// </summary>
    private static readonly Dictionary<long, Club> _byClub = new();
    /// <summary>
    /// Handles from B and from directory items, kept apart from the browse and search lists that
    /// Clear releases.
    /// </summary>
    private static readonly List<ulong> _binds = [];
    private static readonly List<ulong> _nodes = [];
    private static readonly HashSet<string> _sourcesDone = [];
    /// <summary>
    /// Gives each temp node made by Item or SetNode a fresh number, so node names are unique across
    /// both.
    /// </summary>
    private static int _gen;
    private static bool _started;
    private static float _restartedAt = -100f;

    /// <summary>
    /// Runs once, and only after GameData.Data exists, so a caller can keep calling it until the
    /// data model is ready.
    /// </summary>
    public static void Start()
    {
        if (_started || GameData.Data == null) return;
        _started = true;
        // The store these bindings live in; Restart compares it to tell a recreated store.
        _dataPtr = GameData.DataPtr;

        // The user's club: the game root the caller is standing in.
        B("Human.Club.Name", v => User.Name = GameData.Text(v) ?? User.Name);
        // Each binding keeps the previous value when the game yields null, so a momentary null
        // read does not blank a known field.
        B("Human.Club.ShortName", v => User.Short = GameData.Text(v) ?? User.Short);
        B("Human.Club.UniqueId", v => User.ClubId = GameData.Id(v) ?? User.ClubId);
        B("Human.Club.MainTeam.UniqueId", v => User.TeamId = GameData.Id(v) ?? User.TeamId);
        B("Human.Club.MainTeam.Stadium.Name", v => User.Stadium = GameData.Text(v) ?? User.Stadium);
        // Capacity and build year arrive through GameData.Id as longs and are narrowed to int.
        B("Human.Club.MainTeam.Stadium.TotalCapacity", v => User.Capacity = (int)(GameData.Id(v) ?? User.Capacity));
        B("Human.Club.MainTeam.Stadium.YearBuilt", v => User.YearBuilt = (int)(GameData.Id(v) ?? User.YearBuilt));
        B("Human.Club.Nation.Name", v => User.Nation = GameData.Text(v) ?? User.Nation);
        B("Human.Club.MainTeam.Division.Name", v => User.Division = GameData.Text(v) ?? User.Division);

        // The game exposes the user's next match in several places; each is followed.
        foreach (var next in new[] { "game.GameCurrentManagerClubTeam.NextMatch", "Human.Club.MainTeam.NextMatch",
                "game.GameCurrentManager.NextManagedFixtureForTeam", "Human.Club.MainTeam.NextFixture",
                "game.GameCurrentManagerClubTeam.NextFixture" })
        {
            // Each next-match path gets its own array, so parts from different paths are never
            // mixed into one line.
            var names = new string[3]; // home, away, when
            void Note(int i, SI.Core.TypedValue v)
            {
                var s = GameData.Text(v);
                if (s == null) return;
                names[i] = s;
                // Nothing is published until both team names are known; the date is optional, e.g.
                // names A and B with no date give "A - B".
                if (names[0] != null && names[1] != null)
                {
                    var line = names[0] + " - " + names[1] + (names[2] != null ? "  ·  " + names[2] : "");
                    // Several paths may report the same match, so the line is stored and logged
                    // only when it changes.
                    if (NextMatchText != line)
                    {
                        NextMatchText = line;
                        Plugin.Logger.LogInfo($"Next match ({next}): {line}");
                    }
                }
            }
            B(next + ".HomeTeam.Name", v => Note(0, v));
            B(next + ".AwayTeam.Name", v => Note(1, v));
            B(next + ".DateString", v => Note(2, v));
            B(next + ".Competition.Name", v =>
            {
                var s = GameData.Text(v);
                if (s == null || s == NextCompetition) return;
                NextCompetition = s;
                Plugin.Logger.LogInfo($"Next match competition ({next}): {s}");
            });
        }

        // And the opponents themselves, from every place the game holds a list of clubs.
        Source("Human.Club.Nation.ClubListNation", isTeam: false);
        // Nation and continent lists hold clubs and division lists hold teams, which is what
        // isTeam tells Item.
        Source("Human.Club.Nation.Continent.ClubListContinent", isTeam: false);
        Source("Human.Club.MainTeam.Division.TeamList", isTeam: true);
        Source("Human.Club.MainTeam.DivisionOrNextDivisionIfNone.ComparisonTeamList", isTeam: true);
        Source("Human.Club.Nation.Clubs", isTeam: false);
    }

    /// <summary>
    /// Keeps the handle only when GameData returns a non-zero one.
    /// </summary>
    private static void B(string path, Action<SI.Core.TypedValue> cb)
    {
        var b = GameData.Bind(path, cb);
        if (b != 0) _binds.Add(b);
    }

    /// <summary>
    /// Filled only from the user's division team list; LeagueClubs removes duplicates, not this
    /// list.
    /// </summary>
    private static readonly List<Club> _league = [];

    /// <summary>A native source's items are <c>Club</c> objects (or <c>Team</c>s, one hop deeper).
    /// Each gets its own temp node so its name/id/stadium read the same way the user's do, and
    /// each team carries its OWN stadium.</summary>
    private static void Source(string path, bool isTeam)
    {
        B(path, v =>
        {
            var items = GameData.List(v);
            // A source is processed once, on its first non-empty list, and later updates of that
            // path are ignored.
            if (items == null || items.Count == 0 || _sourcesDone.Contains(path)) return;
            _sourcesDone.Add(path);
            Plugin.Logger.LogInfo($"Clubs: {path} -> {items.Count} items");
            // At most MaxItems items are copied, so a large continent list cannot create unbounded
            // nodes and bindings.
            int n = Math.Min(items.Count, MaxItems);
            bool isLeague = path == "Human.Club.MainTeam.Division.TeamList";
            for (int i = 0; i < n; i++)
            {
                var c = Item(items[i], isTeam);
                // Nations and whole continents are clubs too — only a club in THIS competition
                // is something you'd go and look at, so this list is exactly the league.
                if (isLeague && c != null) _league.Add(c);
            }
        });
    }

    /// <summary>
    /// Copies one native club or team into a fresh temp node, binds its club and team fields, and
    /// returns the Club at once with empty fields for the callbacks to fill. It returns null when
    /// the node cannot be stored. Node and bindings go to the caller's lists when given, otherwise
    /// to the search lists for search items, otherwise to the directory lists.
    /// </summary>
    private static Club? Item(SI.Core.TypedValue value, bool isTeam, bool search = false,
        List<ulong>? bindList = null, List<ulong>? nodeList = null)
    {
        var node = $"{Plugin.Root}C{++_gen}";
        ulong nid;
        try { nid = GameData.Set(node, value); }
        catch (Exception e) { Plugin.Logger.LogWarning($"Clubs: {e.Message}"); return null; }
        // A zero node id means nothing was stored, so no bindings are made.
        if (nid == 0) return null;
        (nodeList ?? (search ? _searchNodes : _nodes)).Add(nid);
        var binds = bindList ?? (search ? _searchBinds : _binds);

        var club = new Club();
        // For a team the club is one hop up at .Club; for a club the team is its .MainTeam.
        var cp = isTeam ? node + ".Club" : node;
        var tp = isTeam ? node : node + ".MainTeam";
        // Set once this Club object itself has been stored in _byClub.
        bool registered = false;
        // LoadTeams unbinds explicitly before removing its nodes, so a stale node can't write
        // into the list a later reload reused.
        void Bind(string path, Action<SI.Core.TypedValue> cb)
        {
            var b = GameData.Bind(path, cb);
            if (b != 0) binds.Add(b);
        }
        // Runs after every field update: it stamps LastChange and waits until ClubId is known. It
        // then either stores this object or, when another object already holds the id, copies this
        // one's values into that entry's gaps. A club seen in both the nation and continent lists
        // keeps the first object, and the second only supplies missing fields.
        void Register()
        {
            LastChange = UnityEngine.Time.unscaledTime;
            if (club.ClubId == 0) return;
            if (_byClub.TryGetValue(club.ClubId, out var prev))
            {
                if (!ReferenceEquals(prev, club)) Merge(prev, club);
                return;
            }
            if (registered) return; // already recorded; this was only a refresh
            registered = true;
            _byClub[club.ClubId] = club;
        }
        Bind($"{cp}.UniqueId", v => { club.ClubId = GameData.Id(v) ?? club.ClubId; Register(); });
        Bind($"{cp}.Name", v => { club.Name = GameData.Text(v) ?? club.Name; Register(); });
        Bind($"{cp}.ShortName", v => { club.Short = GameData.Text(v) ?? club.Short; Register(); });
        Bind($"{tp}.UniqueId", v => { club.TeamId = GameData.Id(v) ?? club.TeamId; Register(); });
        Bind($"{tp}.Stadium.Name", v => { club.Stadium = GameData.Text(v) ?? club.Stadium; Register(); });
        Bind($"{tp}.Stadium.TotalCapacity", v => { club.Capacity = (int)(GameData.Id(v) ?? club.Capacity); Register(); });
        Bind($"{tp}.Stadium.YearBuilt", v => { club.YearBuilt = (int)(GameData.Id(v) ?? club.YearBuilt); Register(); });
        // Callers hold this object, and Canonical maps it to the registered entry by ClubId.
        return club;
    }

    /// <summary>
    /// Releases every binding and temp node and reads everything again: the user's club, the
    /// club sources, the browse levels and the search. Handles of a store the game has recreated
    /// are only dropped, since that store no longer knows them. Calls within two seconds of the
    /// last restart do nothing.
    /// </summary>
    public static void Restart()
    {
        if (UnityEngine.Time.unscaledTime - _restartedAt < 2f) return;
        _restartedAt = UnityEngine.Time.unscaledTime;
        if (GameData.DataPtr == _dataPtr)
        {
            Clear(_binds, _nodes); Clear(_levelBinds, _levelNodes); Clear(_teamBinds, _teamNodes); Clear(_searchBinds, _searchNodes);
        }
        else
        {
            foreach (var b in _binds.Concat(_levelBinds).Concat(_teamBinds).Concat(_searchBinds)) GameData.Drop(b);
            foreach (var l in new[] { _binds, _nodes, _levelBinds, _levelNodes, _teamBinds, _teamNodes, _searchBinds, _searchNodes }) l.Clear();
        }
        _byClub.Clear(); _league.Clear(); _sourcesDone.Clear();
        Nations.Clear(); Comps.Clear(); Teams.Clear();
        NationsLoading = CompsLoading = TeamsLoading = false;
        _started = _nationsStarted = _searchBound = false;
        // The user may have loaded another save: the club is read afresh.
        User.Name = User.Short = User.Stadium = User.Nation = User.Division = null;
        User.ClubId = User.TeamId = 0; User.Capacity = User.YearBuilt = 0;
        Start();
    }

    // ---- browse levels ----------------------------------------------------------------------
    // The same drill-down a person uses: world → country → competition → team. Each level lives
    // in its own temp subtree (away from the user's data model) so selecting one team's stadium
    // shows ITS values instead of whatever the game has open.

    public sealed class Entry { public string? Name; public string? Node; public int Index; }
    public static readonly List<Entry> Nations = [];
    public static readonly List<Entry> Comps = [];
    public static readonly List<Club> Teams = [];
    /// <summary>
    /// Competition-level handles and nodes, released by the next LoadComps.
    /// </summary>
    private static readonly List<ulong> _levelBinds = [], _levelNodes = [];
    private static readonly List<ulong> _teamBinds = [], _teamNodes = [];
    /// <summary>
    /// Each load bumps its counter, so callbacks from an older load see a mismatch and return.
    /// </summary>
    private static int _compGen, _teamGen;
    private static bool _nationsStarted;

    /// <summary>
    /// Built fresh on each read; its node is the user's nation in the live model rather than a temp
    /// copy, and Index -1 sets it apart from listed nations.
    /// </summary>
    public static Entry UserNation => new() { Name = User.Nation ?? "Ülkem", Node = "Human.Club.Nation", Index = -1 };

    /// <summary>
    /// Each flag is true from the start of a load until a list with items has been copied, and
    /// stays true if no source ever delivers.
    /// </summary>
    public static bool NationsLoading, CompsLoading, TeamsLoading;
    /// <summary>
    /// Runs once, and only when game data exists. Four nation list paths are bound, and whichever
    /// first delivers items fills Nations; after that the Nations.Count check makes the rest
    /// return.
    /// </summary>
    public static void LoadNations()
    {
        if (_nationsStarted || GameData.Data == null) return;
        _nationsStarted = true;
        NationsLoading = true;
        Plugin.Logger.LogInfo("Browse: reading nations");
        foreach (var src in new[] { "game.PlayableNations", "game.HallOfFameNations", "game.Nations", "game.AllNations" })
            B(src, v => // the first list that arrives with items fills the nations
            {
                var items = GameData.List(v);
                if (items == null || items.Count == 0 || Nations.Count > 0) return;
                Plugin.Logger.LogInfo($"Browse: {src} -> {items.Count} nations");
                int n = Math.Min(items.Count, 300);
                for (int i = 0; i < n; i++)
                {
                    var e = new Entry { Index = i };
                    // An item whose node cannot be stored is skipped, so Index keeps its position
                    // in the source list and may leave gaps.
                    if (SetNode(items[i], _nodes, out e.Node))
                    {
                        Nations.Add(e);
                        // A country's name is read off its own node and filled in when the
                        // game produces it.
                        var en = e;
                        B(e.Node + ".Name", nv => { en.Name = GameData.Text(nv) ?? en.Name; LastChange = UnityEngine.Time.unscaledTime; });
                    }
                }
                NationsLoading = false;
                LastChange = UnityEngine.Time.unscaledTime;
            });
    }

    /// <summary>
    /// Releases the previous nation's competition nodes and bindings, then binds three list paths
    /// on the chosen nation. The first path to deliver items fills Comps, capped at 80.
    /// </summary>
    public static void LoadComps(Entry nation)
    {
        Clear(_levelBinds, _levelNodes);
        Comps.Clear();
        // Captured by the callbacks, so a late list from a nation chosen earlier is ignored.
        int gen = ++_compGen;
        CompsLoading = true;
        LastChange = UnityEngine.Time.unscaledTime;
        foreach (var suffix in new[] { ".Competitions", ".DomesticCompetitions", ".Leagues" })
        {
            var path = nation.Node + suffix;
            Bl(_levelBinds, path, v =>
            {
                if (gen != _compGen || Comps.Count > 0) return;
                var items = GameData.List(v);
                if (items == null || items.Count == 0) return;
                Plugin.Logger.LogInfo($"Browse: {path} -> {items.Count} competitions");
                int n = Math.Min(items.Count, 80);
                for (int i = 0; i < n; i++)
                {
                    var e = new Entry { Index = i };
                    if (SetNode(items[i], _levelNodes, out e.Node))
                    {
                        Comps.Add(e);
                        var en = e;
                        Bl(_levelBinds, e.Node + ".Name", nv => { en.Name = GameData.Text(nv) ?? en.Name; LastChange = UnityEngine.Time.unscaledTime; });
                    }
                }
                CompsLoading = false;
                LastChange = UnityEngine.Time.unscaledTime;
            });
        }
    }

    /// <summary>
    /// Drops the previous competition's team nodes and bindings, then reads the chosen
    /// competition's TeamList once, up to 120 teams. It passes the team-level lists to Item so the
    /// next call can release them.
    /// </summary>
    public static void LoadTeams(Entry comp)
    {
        Clear(_teamBinds, _teamNodes);
        Teams.Clear();
        int gen = ++_teamGen;
        TeamsLoading = true;
        LastChange = UnityEngine.Time.unscaledTime;
        var path = comp.Node + ".TeamList";
        Bl(_teamBinds, path, v =>
        {
            if (gen != _teamGen || Teams.Count > 0) return;
            var items = GameData.List(v);
            if (items == null || items.Count == 0) return;
            Plugin.Logger.LogInfo($"Browse: {path} -> {items.Count} teams");
            int n = Math.Min(items.Count, 120);
            for (int i = 0; i < n; i++)
            {
                // Item also registers these teams in _byClub, so browsing adds to the directory.
                var c = Item(items[i], isTeam: true, search: false, _teamBinds, _teamNodes);
                if (c != null) Teams.Add(c);
            }
            TeamsLoading = false;
            LastChange = UnityEngine.Time.unscaledTime;
        });
    }

    /// <summary>The directory entry for the same club, so lists joined by ClubId carry the
    /// club's registered values.</summary>
    public static Club Canonical(Club c) => c != null && c.ClubId != 0 && _byClub.TryGetValue(c.ClubId, out var k) ? k : c;

    /// <summary>Store a native value as its own node and bind it like the root ones.</summary>
    private static bool SetNode(SI.Core.TypedValue value, List<ulong> nodes, out string node)
    {
        // Uses the same counter as Item's C nodes. On a zero id or an exception it returns false;
        // node still holds the attempted name, but nothing is added to nodes.
        node = $"{Plugin.Root}N{++_gen}";
        try
        {
            var nid = GameData.Set(node, value);
            if (nid == 0) return false;
            nodes.Add(nid);
            return true;
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Browse: {e.Message}"); return false; }
    }

    /// <summary>
    /// Like B, but into a caller-chosen list, so Clear can release one browse level without
    /// touching the others.
    /// </summary>
    private static void Bl(List<ulong> into, string path, Action<SI.Core.TypedValue> cb)
    {
        var b = GameData.Bind(path, cb);
        if (b != 0) into.Add(b);
    }

    /// <summary>
    /// Unbinds before removing nodes, then empties both lists, so a second call does nothing.
    /// </summary>
    private static void Clear(List<ulong> binds, List<ulong> nodes)
    {
        foreach (var b in binds) GameData.Unbind(b);
        foreach (var n in nodes) GameData.Remove(n);
        binds.Clear();
        nodes.Clear();
    }

    /// <summary>
    /// Fills only the gaps of the registered entry, and its non-null text and non-zero numbers win.
    /// An entry with Capacity 0 takes 25000 from the other, but one already at 30000 keeps it.
    /// </summary>
    private static void Merge(Club into, Club from)
    {
        into.Name ??= from.Name; into.Short ??= from.Short; into.Stadium ??= from.Stadium;
        if (into.TeamId == 0) into.TeamId = from.TeamId;
        if (into.Capacity == 0) into.Capacity = from.Capacity;
        if (into.YearBuilt == 0) into.YearBuilt = from.YearBuilt;
    }

    // ---- The picker's search ----------------------------------------------------------------
    // The game is driven: typing sets its own search string and its own search result is read.
    // The game's search text is put back by RestoreSearch.

    public static bool Searching => _pendingQuery != null || (_sentQuery != null && UnityEngine.Time.unscaledTime - _queryAt < 2f);

    /// <summary>A fast series of letters is coalesced: each keystroke restarts a small timer, and
    /// only the LAST committed string is sent — never every letter.</summary>
    public static void Query(string q)
    {
        // Null becomes empty. Queries under two characters, or equal to the one already sent, are
        // dropped; anything else replaces the pending query and restarts the timer TickSearch
        // waits on.
        q = (q ?? "").Trim();
        if (q.Length < 2 || q == _sentQuery) return;
        _pendingQuery = q;
        _queryAt = UnityEngine.Time.unscaledTime;
    }

    /// <summary>
    /// Meant to be called repeatedly; it sends the pending query only after 0.35 seconds without a
    /// new keystroke. Typing "ars" and then "arse" within that gap sends only "arse".
    /// </summary>
    public static void TickSearch()
    {
        if (_pendingQuery == null || UnityEngine.Time.unscaledTime - _queryAt < .35f) return;
        var q = _pendingQuery;
        _pendingQuery = null;
        try
        {
            // The search bindings are made once, on the first query sent.
            if (!_searchBound)
            {
                _searchBound = true;
                // Captures the game's search text only before the first query is sent, so
                // RestoreSearch puts back that text rather than one of the plugin's queries.
                B("game.Search.Name", v => { if (_origSearch == null && _sentQuery == null) _origSearch = GameData.Text(v) ?? ""; });
                B("game.Search.Clubs", v =>
                {
                    var items = GameData.List(v);
                    if (items == null || items.Count == 0) return;
                    // Drop the previous query now that its results are out — only one set is
                    // ever alive, so repeated searches can't accumulate temp nodes.
                    foreach (var b in _searchBinds) GameData.Unbind(b);
                    foreach (var nd in _searchNodes) GameData.Remove(nd);
                    _searchBinds.Clear();
                    _searchNodes.Clear();
                    Plugin.Logger.LogInfo($"Clubs: search '{_sentQuery}' -> {items.Count} clubs");
                    // Up to 80 results become directory items through Item, so Search and FindById
                    // can find them.
                    int n = Math.Min(items.Count, 80);
                    for (int i = 0; i < n; i++) Item(items[i], false, search: true);
                });
            }
            _sentQuery = q;
            _queryAt = UnityEngine.Time.unscaledTime;
            // Writing the game's search field makes the game run its search and update
            // game.Search.Clubs.
            GameData.SetText("game.Search.Name", q);
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Clubs: search failed: {e.Message}"); }
    }

    /// <summary>
    /// Does nothing unless a query was sent. A failed write is swallowed, and _sentQuery is cleared
    /// either way so the same text can be searched again.
    /// </summary>
    public static void RestoreSearch()
    {
        if (_sentQuery == null) return;
        try { GameData.SetText("game.Search.Name", _origSearch ?? ""); }
        catch { }
        _sentQuery = null;
    }

    /// <summary>Every team in the user's own league, canonicalised, de-duplicated and ordered
    /// by name.</summary>
    public static List<Club> LeagueClubs() =>
        _league.Select(Canonical).Where(c => c != null && c.Name != null && c.ClubId != 0)
               .GroupBy(c => c.ClubId).Select(g => g.First()).OrderBy(c => c.Name, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// Searches the named directory clubs locally; a query under two normalised characters returns
    /// nothing. Matches are ranked by Score, ties are broken by name, and the top max are returned.
    /// </summary>
    public static List<Club> Search(string q, int max = 8)
    {
        var nq = Norm(q);
        if (nq.Length < 2) return [];
        return All.Select(c => new { c, s = Score(c, nq) }).Where(x => x.s > 0)
            .OrderByDescending(x => x.s).ThenBy(x => x.c.Name).Take(max).Select(x => x.c).ToList();
    }

    /// <summary>
    /// An exact name or short name scores 100, a prefix 80 and a substring 60, so "gal" on
    /// "Galatasaray" gives 80. A stadium substring scores 30 and counts only when no name matches.
    /// </summary>
    private static int Score(Club c, string nq)
    {
        var n = Norm(c.Name); var sh = Norm(c.Short); var st = Norm(c.Stadium);
        if (n == nq || sh == nq) return 100;
        if (n.StartsWith(nq) || sh.StartsWith(nq)) return 80;
        if (n.Contains(nq) || sh.Contains(nq)) return 60;
        if (st.Contains(nq)) return 30;
        return 0;
    }

    /// <summary>
    /// Maps a few letters that do not decompose to a base letter, then drops combining marks after
    /// FormD decomposition and lower-cases, so accented and plain spellings compare equal;
    /// "İstanbul" becomes "istanbul".
    /// </summary>
    public static string Norm(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        s = s.Replace('ı', 'i').Replace('İ', 'I').Replace('đ', 'd').Replace('Đ', 'D').Replace('ø', 'o').Replace('ł', 'l').Replace('ß', 's');
        var sb = new System.Text.StringBuilder();
        foreach (var ch in s.Normalize(System.Text.NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Accepts either a club or a team id: the user comes first, then a direct ClubId lookup, then
    /// a linear scan by TeamId; zero never matches.
    /// </summary>
    public static Club? FindById(long id)
    {
        if (id == 0) return null;
        if (User.ClubId == id || User.TeamId == id) return User;
        if (_byClub.TryGetValue(id, out var c)) return c;
        return _byClub.Values.FirstOrDefault(x => x.TeamId == id);
    }

    /// <summary>
    /// Uses only the club part of the key; the team part is parsed but ignored.
    /// </summary>
    public static Club? ByKey(string key)
    {
        if (!TryParseKey(key, out var cid, out _)) return null;
        return User.ClubId == cid ? User : (_byClub.TryGetValue(cid, out var c) ? c : null);
    }

    /// <summary>
    /// "club:12/34" gives 12 and 34, and "club:12" gives 12 with team 0. The non-short-circuit
    /// &amp; runs both parses, so teamId can be set even when the club part fails.
    /// </summary>
    public static bool TryParseKey(string? key, out long clubId, out long teamId)
    {
        clubId = teamId = 0;
        if (key == null || !key.StartsWith("club:", StringComparison.Ordinal)) return false;
        var parts = key[5..].Split('/');
        return long.TryParse(parts[0], out clubId) & (parts.Length < 2 || long.TryParse(parts[1], out teamId));
    }

    /// <summary>A usable record for a directory club whose stadium the library doesn't supply:
    /// capacity from the game, silhouette stands scaled from it.</summary>
    public static StadiumRegistry.Rec? Synth(Club? c)
    {
        if (c == null) return null;
        // An unknown capacity falls back to 12000.
        int cap = c.Capacity > 0 ? c.Capacity : 12000;
        // A build year after 1850 gives the age from the current year; zero or earlier years give
        // 20.
        int age = c.YearBuilt > 1850 ? Math.Max(0, DateTime.Now.Year - c.YearBuilt) : 20;
        // An open stand with the given share of capacity, truncated to int.
        StadiumRegistry.StandRec S(double f) => new() { Capacity = (int)(cap * f), Age = age, Roof = false };
        // Top and bottom get 30%, the sides 20%, and the four corners 5% only above 30000; the top
        // gets a roof above 15000. 40000 gives 12000 top and bottom with a roof, 8000 per side and
        // 2000 per corner. 20000 gives 6000, 6000, 4000 and 4000 with a roofed top and empty
        // corners.
        return new StadiumRegistry.Rec
        {
            Id = 0, Name = c.Stadium ?? c.Name, Capacity = cap, Age = age,
            Stands = new()
            {
                ["top"] = new() { Capacity = (int)(cap * .30), Age = age, Roof = cap > 15000 },
                ["bottom"] = S(.30), ["left"] = S(.20), ["right"] = S(.20),
                ["topLeft"] = S(cap > 30000 ? .05 : 0), ["topRight"] = S(cap > 30000 ? .05 : 0),
                ["bottomLeft"] = S(cap > 30000 ? .05 : 0), ["bottomRight"] = S(cap > 30000 ? .05 : 0),
            }
        };
    }

    /// <summary>
    /// Set once the search bindings exist.
    /// </summary>
    private static bool _searchBound;
    /// <summary>
    /// _origSearch is the game's text before the first query, _pendingQuery waits for TickSearch,
    /// and _sentQuery is what the field now holds.
    /// </summary>
    private static string? _origSearch, _pendingQuery, _sentQuery;
    private static float _queryAt;
    /// <summary>
    /// Hold only the latest search results and are replaced whenever new results arrive.
    /// </summary>
    private static readonly List<ulong> _searchBinds = [], _searchNodes = [];
    public static float LastChange; // UI rebuilds when club data arrives after first render
    private static nint _dataPtr;

    /// <summary>
    /// Upper bound on items copied from one club source list.
    /// </summary>
    private const int MaxItems = 600;
}
