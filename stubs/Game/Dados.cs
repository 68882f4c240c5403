/*
 * Stand-in for the game's data-binding store (SI.Core.TypedValue, SI.Core.GameSubsystems,
 * SI.Bindable.Bindings / BindingSubsystem) and for the game data behind it.
 *
 * The store keeps nodes by path ("Human", "game", and whatever Set creates). A path is read by
 * taking the longest node that starts it and walking the rest through the fields of the game
 * objects (club, team, nation, competition, stadium, fixture) the values point at. Bind calls its
 * callback at once with the current value and again whenever the value changes; a callback that
 * binds or sets again has its own calls queued until the current one returns. The native entry
 * points Bind and Set are reached the way the plug-ins reach them: through the
 * NativeMethodInfoPtr_* fields and IL2CPP.il2cpp_runtime_invoke.
 *
 * The host loads the game data with Loja.Carregar("<file>.json"); loading again makes a new
 * store (the game recreating it), Loja.Descartar() removes it. The file:
 * {
 *   "user": 12,                                   // UniqueId of the user's club
 *   "search": "",                                 // the game's search text at start
 *   "nations": [ { "id": 90, "name": "Türkiye", "continent": "Europe", "playable": true } ],
 *   "competitions": [ { "id": 300, "name": "Süper Lig", "nation": 90, "league": true,
 *                       "teams": [12, 14] } ],    // clubs (UniqueId) that play in it
 *   "clubs": [ { "id": 12, "team": 1012,          // team: UniqueId of the main team (default: id)
 *                "name": "Galatasaray", "short": "Galatasaray", "nation": 90,
 *                "logo": "logos/12.png",          // relative to the JSON file's folder
 *                "adverts": ["ads/12_a.png"],     // its adverts on the home boards (same folder rule)
 *                "stadium": { "id": 512, "name": "RAMS Park", "capacity": 52223, "built": 2011,
 *                             "city": "İstanbul" },
 *                "players": [ { "id": 7001, "name": "Muslera", "shirtName": "MUSLERA",
 *                               "number": 1, "keeper": true, "bench": false } ] } ],
 *   "nextMatch": { "home": 12, "away": 14, "date": "Sat 18 Oct", "competition": 300 }
 * }
 * What the store then answers (paths start at the nodes "Human" and "game"):
 *   Human.Club                      club      game.PlayableNations, game.Nations  lists of nations
 *   game.Search.Name (writable)     text      game.Search.Clubs   clubs whose name holds the text
 *   club: Name, ShortName, UniqueId, Nation, MainTeam
 *   team: Name, UniqueId, Club, Stadium, Division and DivisionOrNextDivisionIfNone (its league),
 *         NextMatch (for both sides of "nextMatch")
 *   stadium: Name, UniqueID, TotalCapacity, YearBuilt, City.Name
 *   nation: Name, UniqueId, Continent (Name, ClubListContinent), ClubListNation, Competitions
 *   competition: Name, UniqueId, TeamList (teams)
 *   fixture: HomeTeam, AwayTeam, DateString, Competition
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime;

namespace SI.Core
{
    /// <summary>A value of the store: text, number, flag, list of values or a game object.</summary>
    public sealed class TypedValue : Il2CppSystem.Object
    {
        // Il2CppSystem.String, long, double, bool, or an object (list of values, game object).
        private readonly object? _valor;
        private TypedValue(object? valor) { _valor = valor; }

        internal static readonly TypedValue Nulo = new(null);

        public bool IsNull => _valor == null;

        public static TypedValue Create(string value) => value == null ? Nulo : new(new Il2CppSystem.String(value));

        /// <summary>Wraps a managed value: text, integer, real, flag, game object or list of values.</summary>
        internal static TypedValue De(object? v) => v switch
        {
            null => Nulo,
            TypedValue t => t,
            string s => Create(s),
            int i => new((long)i),
            long l => new(l),
            float f => new((double)f),
            double d => new(d),
            bool b => new(b),
            IEnumerable<TypedValue> lista => new(new Il2CppSystem.Collections.Generic.List<TypedValue>(lista)),
            Il2CppSystem.Object o => new(o),
            _ => throw new ArgumentException($"TypedValue de {v.GetType().Name}"),
        };

        /// <summary>The value as text; a game object reads as its Name; lists have no text.</summary>
        public string? AsString() => _valor switch
        {
            Il2CppSystem.String s => s.Valor,
            long n => n.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            SI.Bindable.Entidade e => e.Campo("Name")?.AsString(),
            _ => null,
        };

        /// <summary>The object the value holds (text, list, game object); numbers and flags hold none.</summary>
        public Il2CppSystem.Object? Get() => _valor as Il2CppSystem.Object;

        /// <summary>Same content: equal scalars, the same game object, lists equal item by item.</summary>
        internal static bool Iguais(TypedValue? a, TypedValue? b)
        {
            object? x = a?._valor, y = b?._valor;
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            if (x is Il2CppSystem.String sx && y is Il2CppSystem.String sy) return sx.Valor == sy.Valor;
            if (x is Il2CppSystem.Collections.Generic.List<TypedValue> lx && y is Il2CppSystem.Collections.Generic.List<TypedValue> ly)
            {
                if (lx.Count != ly.Count) return false;
                for (int i = 0; i < lx.Count; i++) if (!Iguais(lx[i], ly[i])) return false;
                return true;
            }
            return x is not Il2CppSystem.Object && x.Equals(y);
        }
    }

    /// <summary>The game's subsystems by type (the binding store among them).</summary>
    public static class GameSubsystems
    {
        private static readonly Dictionary<Type, object> _sistemas = new();

        /// <summary>The running subsystem of the type, or null when there is none.</summary>
        public static T? Get<T>() where T : class
        {
            lock (_sistemas) return _sistemas.TryGetValue(typeof(T), out var s) ? (T)s : null;
        }

        internal static void Registrar<T>(T? sistema) where T : class
        {
            lock (_sistemas)
            {
                if (sistema == null) _sistemas.Remove(typeof(T));
                else _sistemas[typeof(T)] = sistema;
            }
        }
    }
}

namespace SI.Bindable
{
    using SI.Core;

    /// <summary>
    /// The store: nodes by path, bindings with their callbacks. Bind and Set are the native entry
    /// points (NativeMethodInfoPtr_* fields); Unbind and Remove are called directly.
    /// </summary>
    public class Bindings : Il2CppSystem.Object
    {
        /// <summary>Handle of a binding or of a node.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Key
        {
            internal readonly ulong Valor;
            public Key(ulong value) { Valor = value; }
        }

        public sealed class ValueChangedCallback : Il2CppSystem.Delegate
        {
            public ValueChangedCallback(System.Delegate d) : base(d) { }
            public void Invoke(Key key, TypedValue value) => Alvo?.DynamicInvoke(key, value);
            public static implicit operator ValueChangedCallback(System.Action<Key, TypedValue> a) => new(a);
        }

        private static readonly IntPtr NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_Object_ValueChangedCallback_0 =
            IL2CPP.PonteiroDe(typeof(Bindings).GetMethod(nameof(BindNativo), BindingFlags.Instance | BindingFlags.NonPublic)!);
        private static readonly IntPtr NativeMethodInfoPtr_Set_Public_Key_byref_ReadOnlySpan_1_Char_TypedValue_NodeFlags_SetFlags_0 =
            IL2CPP.PonteiroDe(typeof(Bindings).GetMethod(nameof(SetNativo), BindingFlags.Instance | BindingFlags.NonPublic)!);

        private sealed class No
        {
            public ulong Chave;
            public string Caminho = "";
            public TypedValue Valor = TypedValue.Nulo;
        }

        private sealed class Ligacao
        {
            public ulong Chave;
            public string Caminho = "";
            public Il2CppSystem.Object? Dono; // kept alive while bound, as the game keeps it
            public ValueChangedCallback Callback = null!;
            public TypedValue Ultimo = TypedValue.Nulo;
            public bool Viva = true;
        }

        // Keys are unique across stores, so a handle of a discarded store never matches a new one.
        private static ulong _proximaChave;
        private readonly Dictionary<string, No> _nos = new(StringComparer.Ordinal);
        private readonly Dictionary<ulong, No> _nosPorChave = new();
        // Keys handed out for writes into a game object's field (game.Search.Name).
        private readonly Dictionary<string, ulong> _chavesDeCampo = new(StringComparer.Ordinal);
        private readonly List<Ligacao> _ligacoes = new();
        private readonly Queue<(Ligacao l, TypedValue v)> _fila = new();
        private bool _entregando;

        private static ulong NovaChave() => System.Threading.Interlocked.Increment(ref _proximaChave);

        // ---- native entry points (il2cpp_runtime_invoke) -----------------------------------

        private static unsafe string LerChave(IntPtr chave)
        {
            // The key is (char* text, int length) at the address the caller passed.
            var texto = *(char**)chave;
            int n = *(int*)((byte*)chave + 8);
            return texto == null || n <= 0 ? "" : new string(texto, 0, n);
        }

        private Key BindNativo(IntPtr key, Il2CppSystem.Object owner, ValueChangedCallback callback)
        {
            var caminho = LerChave(key);
            if (caminho.Length == 0 || callback == null) return new Key(0);
            var l = new Ligacao { Chave = NovaChave(), Caminho = caminho, Dono = owner, Callback = callback };
            _ligacoes.Add(l);
            l.Ultimo = Ler(caminho);
            _fila.Enqueue((l, l.Ultimo));
            Entregar();
            return new Key(l.Chave);
        }

        // NodeFlags and SetFlags arrive as their int values; the callers pass 0 (a plain node, a
        // plain write), the only kind this store keeps.
        private Key SetNativo(IntPtr key, TypedValue value, int nodeFlags, int setFlags) =>
            new Key(Definir(LerChave(key), value ?? TypedValue.Nulo));

        // ---- called directly -----------------------------------------------------------------

        /// <summary>Ends a binding; the callback must be the one it was made with.</summary>
        public void Unbind(ref Key key, ValueChangedCallback callback)
        {
            var k = key.Valor;
            var l = _ligacoes.FirstOrDefault(x => x.Chave == k && ReferenceEquals(x.Callback, callback));
            if (l == null) return;
            l.Viva = false;
            _ligacoes.Remove(l);
        }

        /// <summary>Removes a node; bindings below it now read null.</summary>
        public void Remove(ref Key key)
        {
            if (!_nosPorChave.Remove(key.Valor, out var no)) return;
            _nos.Remove(no.Caminho);
            Avisar(Abaixo(no.Caminho));
        }

        // ---- the store -------------------------------------------------------------------------

        /// <summary>The value at a path (null value when nothing answers it).</summary>
        internal TypedValue Ler(string caminho)
        {
            int corte = caminho.Length;
            while (corte > 0)
            {
                if (_nos.TryGetValue(caminho.Substring(0, corte), out var no))
                {
                    var v = no.Valor;
                    if (corte < caminho.Length)
                        foreach (var campo in caminho.Substring(corte + 1).Split('.'))
                        {
                            if (v.Get() is not Entidade e) return TypedValue.Nulo;
                            v = e.Campo(campo) ?? TypedValue.Nulo;
                        }
                    return v;
                }
                corte = caminho.LastIndexOf('.', corte - 1);
            }
            return TypedValue.Nulo;
        }

        /// <summary>
        /// Writes a path: a writable field of the game object the path's parent points at, else a
        /// node (made when missing). Returns the key, or 0 when the field refuses the write.
        /// </summary>
        internal ulong Definir(string caminho, TypedValue valor)
        {
            if (caminho.Length == 0) return 0;
            int ponto = caminho.LastIndexOf('.');
            if (!_nos.ContainsKey(caminho) && ponto > 0 && Ler(caminho.Substring(0, ponto)).Get() is Entidade dono
                && dono.Campo(caminho.Substring(ponto + 1)) != null)
            {
                if (!dono.Escrever(caminho.Substring(ponto + 1), valor)) return 0;
                if (!_chavesDeCampo.TryGetValue(caminho, out var ck)) _chavesDeCampo[caminho] = ck = NovaChave();
                Avisar(_ligacoes); // a game object changed: any path may go through it
                return ck;
            }
            if (!_nos.TryGetValue(caminho, out var no))
            {
                no = new No { Chave = NovaChave(), Caminho = caminho };
                _nos[caminho] = no;
                _nosPorChave[no.Chave] = no;
            }
            no.Valor = valor;
            Avisar(Abaixo(caminho));
            return no.Chave;
        }

        private IEnumerable<Ligacao> Abaixo(string caminho) =>
            _ligacoes.Where(l => l.Caminho.Length >= caminho.Length && l.Caminho.StartsWith(caminho, StringComparison.Ordinal)
                && (l.Caminho.Length == caminho.Length || l.Caminho[caminho.Length] == '.'));

        /// <summary>Reads the bindings again and queues the callbacks whose value changed.</summary>
        private void Avisar(IEnumerable<Ligacao> ligacoes)
        {
            foreach (var l in ligacoes.ToList())
            {
                var v = Ler(l.Caminho);
                if (TypedValue.Iguais(v, l.Ultimo)) continue;
                l.Ultimo = v;
                _fila.Enqueue((l, v));
            }
            Entregar();
        }

        private void Entregar()
        {
            if (_entregando) return; // the outer call delivers what callbacks queue
            _entregando = true;
            try
            {
                while (_fila.Count > 0)
                {
                    var (l, v) = _fila.Dequeue();
                    if (!l.Viva) continue;
                    try { l.Callback.Invoke(new Key(l.Chave), v); }
                    catch (TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException ?? e); }
                }
            }
            finally { _entregando = false; }
        }

        /// <summary>The store goes away: no binding is called again.</summary>
        internal void Descartar()
        {
            foreach (var l in _ligacoes) l.Viva = false;
            _ligacoes.Clear();
            _fila.Clear();
        }
    }

    /// <summary>The binding subsystem the game runs (GameSubsystems.Get&lt;BindingSubsystem&gt;()).</summary>
    public sealed class BindingSubsystem : Bindings { }

    /// <summary>A game object the store walks into: named fields holding values.</summary>
    internal class Entidade : Il2CppSystem.Object
    {
        internal readonly string Tipo;
        private readonly Dictionary<string, TypedValue> _campos = new(StringComparer.Ordinal);
        internal Entidade(string tipo) { Tipo = tipo; }

        internal TypedValue? Campo(string nome) => _campos.TryGetValue(nome, out var v) ? v : null;
        internal void Por(string nome, object? valor) => _campos[nome] = TypedValue.De(valor);

        /// <summary>A write from outside; game data is read-only unless a field says otherwise.</summary>
        internal virtual bool Escrever(string nome, TypedValue valor) => false;
    }

    /// <summary>game.Search: writing Name runs the search over the clubs into Clubs.</summary>
    internal sealed class Busca : Entidade
    {
        private readonly List<(Entidade clube, string nome, string curto)> _clubes;

        internal Busca(IEnumerable<Entidade> clubes, string texto) : base("Search")
        {
            _clubes = clubes.Select(c => (c, Normalizar(c.Campo("Name")?.AsString()), Normalizar(c.Campo("ShortName")?.AsString()))).ToList();
            Buscar(texto);
        }

        internal override bool Escrever(string nome, TypedValue valor)
        {
            if (nome != "Name") return false;
            Buscar(valor.AsString() ?? "");
            return true;
        }

        private void Buscar(string texto)
        {
            Por("Name", texto);
            var q = Normalizar(texto);
            Por("Clubs", q.Length == 0 ? new List<TypedValue>() :
                _clubes.Where(c => c.nome.Contains(q) || c.curto.Contains(q))
                       .OrderBy(c => c.nome, StringComparer.Ordinal).Select(c => TypedValue.De(c.clube)).ToList());
        }

        /// <summary>Lower case without accents, as the game's search compares names.</summary>
        private static string Normalizar(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            foreach (var ch in s.Replace('ı', 'i').Replace('İ', 'I').Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString().Trim();
        }
    }

    /// <summary>
    /// The game data the host loads (format at the top of this file) and the store made from it,
    /// registered as the running BindingSubsystem.
    /// </summary>
    public static class Loja
    {
        internal sealed class Jogador
        {
            [JsonPropertyName("id")] public int Id { get; set; }
            [JsonPropertyName("name")] public string Nome { get; set; } = "";
            [JsonPropertyName("shirtName")] public string? NomeCamisa { get; set; }
            [JsonPropertyName("number")] public int Numero { get; set; }
            [JsonPropertyName("keeper")] public bool Goleiro { get; set; }
            [JsonPropertyName("bench")] public bool Reserva { get; set; }
        }

        internal sealed class EstadioJson
        {
            [JsonPropertyName("id")] public long Id { get; set; }
            [JsonPropertyName("name")] public string? Nome { get; set; }
            [JsonPropertyName("capacity")] public long Capacidade { get; set; }
            [JsonPropertyName("built")] public long Ano { get; set; }
            [JsonPropertyName("city")] public string? Cidade { get; set; }
        }

        internal sealed class Clube
        {
            [JsonPropertyName("id")] public long Id { get; set; }
            [JsonPropertyName("team")] public long Time { get; set; }
            [JsonPropertyName("name")] public string Nome { get; set; } = "";
            [JsonPropertyName("short")] public string? Curto { get; set; }
            [JsonPropertyName("nation")] public long Nacao { get; set; }
            [JsonPropertyName("logo")] public string? Logo { get; set; }
            [JsonPropertyName("adverts")] public List<string> Anuncios { get; set; } = new();
            [JsonPropertyName("stadium")] public EstadioJson? Estadio { get; set; }
            [JsonPropertyName("players")] public List<Jogador> Jogadores { get; set; } = new();
            /// <summary>UniqueId of the main team.</summary>
            public long TimeId => Time != 0 ? Time : Id;
        }

        private sealed class Nacao
        {
            [JsonPropertyName("id")] public long Id { get; set; }
            [JsonPropertyName("name")] public string Nome { get; set; } = "";
            [JsonPropertyName("continent")] public string? Continente { get; set; }
            [JsonPropertyName("playable")] public bool Jogavel { get; set; }
        }

        private sealed class Competicao
        {
            [JsonPropertyName("id")] public long Id { get; set; }
            [JsonPropertyName("name")] public string Nome { get; set; } = "";
            [JsonPropertyName("nation")] public long Nacao { get; set; }
            [JsonPropertyName("league")] public bool Liga { get; set; }
            [JsonPropertyName("teams")] public List<long> Clubes { get; set; } = new();
        }

        private sealed class Partida
        {
            [JsonPropertyName("home")] public long Casa { get; set; }
            [JsonPropertyName("away")] public long Fora { get; set; }
            [JsonPropertyName("date")] public string? Data { get; set; }
            [JsonPropertyName("competition")] public long Competicao { get; set; }
        }

        private sealed class Mundo
        {
            [JsonPropertyName("user")] public long Usuario { get; set; }
            [JsonPropertyName("search")] public string? Busca { get; set; }
            [JsonPropertyName("nations")] public List<Nacao> Nacoes { get; set; } = new();
            [JsonPropertyName("competitions")] public List<Competicao> Competicoes { get; set; } = new();
            [JsonPropertyName("clubs")] public List<Clube> Clubes { get; set; } = new();
            [JsonPropertyName("nextMatch")] public Partida? Proxima { get; set; }
        }

        private static List<Clube> _clubes = new();
        private static string _pasta = "";

        /// <summary>The running store, or null before Carregar and after Descartar.</summary>
        public static BindingSubsystem? Atual { get; private set; }
        /// <summary>The user's club (null when the data names none).</summary>
        internal static Clube? Usuario { get; private set; }

        /// <summary>Reads the game data and starts a new store over it (the old one is discarded).</summary>
        public static BindingSubsystem Carregar(string arquivoJson)
        {
            var mundo = JsonSerializer.Deserialize<Mundo>(File.ReadAllText(arquivoJson),
                new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                ?? throw new InvalidDataException($"{arquivoJson}: vazio");
            Descartar();
            _pasta = Path.GetDirectoryName(Path.GetFullPath(arquivoJson)) ?? "";
            _clubes = mundo.Clubes;
            Usuario = _clubes.FirstOrDefault(c => c.Id == mundo.Usuario);

            // Objects first, their links after, so every field can point at any object.
            var nacoes = mundo.Nacoes.ToDictionary(n => n.Id, n => new Entidade("Nation"));
            var continentes = mundo.Nacoes.Select(n => n.Continente).Where(c => !string.IsNullOrEmpty(c)).Distinct()
                .ToDictionary(c => c!, c => new Entidade("Continent"));
            var comps = mundo.Competicoes.ToDictionary(c => c.Id, c => new Entidade("Competition"));
            var clubes = mundo.Clubes.ToDictionary(c => c.Id, c => new Entidade("Club"));
            var times = mundo.Clubes.ToDictionary(c => c.Id, c => new Entidade("Team"));

            TypedValue Lista(IEnumerable<Entidade> l) => TypedValue.De(l.Select(TypedValue.De).ToList());
            Entidade? NacaoDe(long id) => nacoes.TryGetValue(id, out var n) ? n : null;

            foreach (var c in mundo.Clubes)
            {
                var clube = clubes[c.Id];
                clube.Por("Name", c.Nome);
                clube.Por("ShortName", c.Curto ?? c.Nome);
                clube.Por("UniqueId", c.Id);
                clube.Por("Nation", NacaoDe(c.Nacao));
                clube.Por("MainTeam", times[c.Id]);

                var time = times[c.Id];
                time.Por("Name", c.Nome);
                time.Por("UniqueId", c.TimeId);
                time.Por("Club", clube);
                if (c.Estadio != null)
                {
                    var estadio = new Entidade("Stadium");
                    estadio.Por("Name", c.Estadio.Nome);
                    estadio.Por("UniqueID", c.Estadio.Id);
                    estadio.Por("TotalCapacity", c.Estadio.Capacidade);
                    estadio.Por("YearBuilt", c.Estadio.Ano);
                    if (c.Estadio.Cidade != null)
                    {
                        var cidade = new Entidade("City");
                        cidade.Por("Name", c.Estadio.Cidade);
                        estadio.Por("City", cidade);
                    }
                    time.Por("Stadium", estadio);
                }
                var liga = mundo.Competicoes.FirstOrDefault(k => k.Liga && k.Clubes.Contains(c.Id));
                if (liga != null)
                {
                    time.Por("Division", comps[liga.Id]);
                    time.Por("DivisionOrNextDivisionIfNone", comps[liga.Id]);
                }
            }

            foreach (var k in mundo.Competicoes)
            {
                comps[k.Id].Por("Name", k.Nome);
                comps[k.Id].Por("UniqueId", k.Id);
                comps[k.Id].Por("TeamList", Lista(k.Clubes.Where(times.ContainsKey).Select(id => times[id])));
            }

            foreach (var n in mundo.Nacoes)
            {
                var nacao = nacoes[n.Id];
                nacao.Por("Name", n.Nome);
                nacao.Por("UniqueId", n.Id);
                nacao.Por("ClubListNation", Lista(mundo.Clubes.Where(c => c.Nacao == n.Id).Select(c => clubes[c.Id])));
                nacao.Por("Competitions", Lista(mundo.Competicoes.Where(k => k.Nacao == n.Id).Select(k => comps[k.Id])));
                if (!string.IsNullOrEmpty(n.Continente)) nacao.Por("Continent", continentes[n.Continente]);
            }
            foreach (var (nome, continente) in continentes)
            {
                var dele = mundo.Nacoes.Where(n => n.Continente == nome).Select(n => n.Id).ToHashSet();
                continente.Por("Name", nome);
                continente.Por("ClubListContinent", Lista(mundo.Clubes.Where(c => dele.Contains(c.Nacao)).Select(c => clubes[c.Id])));
            }

            if (mundo.Proxima is { } p && times.ContainsKey(p.Casa) && times.ContainsKey(p.Fora))
            {
                var jogo = new Entidade("Fixture");
                jogo.Por("HomeTeam", times[p.Casa]);
                jogo.Por("AwayTeam", times[p.Fora]);
                jogo.Por("DateString", p.Data);
                jogo.Por("Competition", comps.TryGetValue(p.Competicao, out var k) ? k : null);
                times[p.Casa].Por("NextMatch", jogo);
                times[p.Fora].Por("NextMatch", jogo);
            }

            var humano = new Entidade("Human");
            humano.Por("Club", Usuario != null ? clubes[Usuario.Id] : null);
            var game = new Entidade("Game");
            game.Por("PlayableNations", Lista(mundo.Nacoes.Where(n => n.Jogavel).Select(n => nacoes[n.Id])));
            game.Por("Nations", Lista(mundo.Nacoes.Select(n => nacoes[n.Id])));
            game.Por("Search", new Busca(mundo.Clubes.Select(c => clubes[c.Id]), mundo.Busca ?? ""));

            var loja = new BindingSubsystem();
            loja.Definir("Human", TypedValue.De(humano));
            loja.Definir("game", TypedValue.De(game));
            Atual = loja;
            GameSubsystems.Registrar(loja);
            return loja;
        }

        /// <summary>The store goes away (a save closed): the game has no data store until the next Carregar.</summary>
        public static void Descartar()
        {
            Atual?.Descartar();
            Atual = null;
            GameSubsystems.Registrar<BindingSubsystem>(null);
        }

        /// <summary>A club by its UniqueId or its main team's UniqueId.</summary>
        internal static Clube? ClubePorId(long id) =>
            _clubes.FirstOrDefault(c => c.TimeId == id) ?? _clubes.FirstOrDefault(c => c.Id == id);

        /// <summary>The club's logo file, full path (null when it has none).</summary>
        internal static string? ArquivoDoLogo(Clube c) => string.IsNullOrEmpty(c.Logo) ? null : Path.Combine(_pasta, c.Logo);

        /// <summary>The club's advert images, full paths.</summary>
        internal static IEnumerable<string> ArquivosDosAnuncios(Clube c) => c.Anuncios.Select(a => Path.Combine(_pasta, a));
    }
}
