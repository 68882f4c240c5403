/*
 * Remembers every stadium the game has set up and the teams that play at home there, and keeps
 * that record in vistos.json in the plugin folder across sessions. Registrar runs at the start of
 * every setup and also keeps the home team known before this match, because the setup hook notes
 * the match's home team (through the colouring postfix) before the neutral-venue decision is
 * taken. Marking a stadium as NeutroAgora gives it that earlier home team back and makes later
 * notes for it count for nothing. The owner (the national team of an international match) wins
 * over the last home team in Mandante.
 */
using System.Text.Json;
using SI.Match;

namespace VallaNia;

/// <summary>Estádios vistos: o setup do jogo, o último mandante e o dono (seleção).</summary>
internal static class Vistos
{
    /// <summary>Um estádio visto.</summary>
    private sealed class Registro
    {
        public int Id { get; set; }
        public long Mandante { get; set; }   // último mandante fora de campo neutro
        public long Dono { get; set; }       // a seleção que joga em casa aqui
        public int Capacidade { get; set; }
        public int Idade { get; set; }
        public float Comprimento { get; set; }
        public float Largura { get; set; }
        public DateTime Visto { get; set; }
    }

    private static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private static Dictionary<int, Registro> _regs;
    private static int _neutro;
    /// <summary>O estádio do último Registrar e o mandante que ele tinha antes desta partida.</summary>
    private static (int Id, long Mandante) _antes;

    private static string Arquivo => Path.Combine(Plugin.Pasta, "vistos.json");

    /// <summary>O estádio da partida atual quando ela é em campo neutro; 0 = nenhum. Marcar um
    /// estádio devolve a ele o mandante de antes da partida.</summary>
    internal static int NeutroAgora
    {
        get => _neutro;
        set
        {
            _neutro = value;
            // O mandante desta partida já foi anotado (DepoisCores roda antes da decisão): volta
            // o de antes.
            if (value != 0 && _antes.Id == value && Pegar(value) is { } r && r.Mandante != _antes.Mandante)
            {
                r.Mandante = _antes.Mandante;
                Salvar();
            }
        }
    }

    /// <summary>Anota o setup do jogo (valores do jogo, antes da receita).</summary>
    internal static void Registrar(in StadiumSetupInfo s, in PitchSetupInfo campo)
    {
        if (s.stadiumID == 0) return;
        var r = Pegar(s.stadiumID, criar: true);
        _antes = (r.Id, r.Mandante);
        r.Capacidade = s.stadiumCapacity;
        r.Idade = s.stadiumAge;
        r.Comprimento = campo.pitchLength;
        r.Largura = campo.pitchWidth;
        r.Visto = DateTime.Now;
        Salvar();
    }

    /// <summary>O mandante da partida no estádio; não vale em campo neutro nem para o dono.</summary>
    internal static void NotarMandante(int estadio, long mandante)
    {
        if (estadio == 0 || mandante == 0 || estadio == _neutro) return;
        var r = Pegar(estadio, criar: true);
        if (r.Mandante == mandante || r.Dono == mandante) return;
        r.Mandante = mandante;
        Salvar();
    }

    /// <summary>A seleção que joga em casa no estádio (jogo internacional).</summary>
    internal static void NotarDono(int estadio, long mandante)
    {
        if (estadio == 0 || mandante == 0) return;
        var r = Pegar(estadio, criar: true);
        if (r.Dono == mandante && r.Mandante != mandante) return;
        r.Dono = mandante;
        // A nota do DepoisCores desta partida pôs a seleção no lugar do clube da casa.
        if (r.Mandante == mandante && _antes.Id == estadio) r.Mandante = _antes.Mandante;
        Salvar();
    }

    /// <summary>O time da casa do estádio: o dono, senão o último mandante; 0 = desconhecido.</summary>
    internal static long Mandante(int estadio)
    {
        var r = Pegar(estadio);
        return r == null ? 0 : r.Dono != 0 ? r.Dono : r.Mandante;
    }

    /// <summary>O dono e o mandante que o estádio tinha antes da partida atual.</summary>
    internal static (long Dono, long Mandante) Antes(int estadio)
    {
        var r = Pegar(estadio);
        return (r?.Dono ?? 0, _antes.Id == estadio && estadio != 0 ? _antes.Mandante : r?.Mandante ?? 0);
    }

    /// <summary>O estádio onde o time joga em casa (o visto por último), fora o dado; 0 = nenhum.</summary>
    internal static int CasaDe(long time, int exceto)
    {
        Carregar();
        return _regs.Values
            .Where(r => r.Id != exceto && (Mesmo(r.Dono, time) || Mesmo(r.Mandante, time)))
            .OrderByDescending(r => r.Visto).FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>Mesmo time. O stadiums_seen.json da parte 002 guarda só os 32 bits de baixo do id.</summary>
    internal static bool Mesmo(long a, long b) => a != 0 && b != 0 && (a == b || (int)a == (int)b);

    /// <summary>Mandantes sabidos de antes (importados); não troca o que já foi visto aqui.</summary>
    internal static int Importar(IEnumerable<(int Estadio, long Mandante)> lista)
    {
        int n = 0;
        foreach (var (estadio, mandante) in lista)
        {
            if (estadio == 0 || mandante == 0) continue;
            var r = Pegar(estadio, criar: true);
            if (r.Mandante != 0 || r.Dono != 0) continue;
            r.Mandante = mandante;
            n++;
        }
        if (n > 0) Salvar();
        return n;
    }

    private static Registro Pegar(int estadio, bool criar = false)
    {
        Carregar();
        if (_regs.TryGetValue(estadio, out var r)) return r;
        if (!criar) return null;
        return _regs[estadio] = new Registro { Id = estadio, Visto = DateTime.Now };
    }

    private static void Carregar()
    {
        if (_regs != null) return;
        _regs = new();
        try
        {
            if (File.Exists(Arquivo))
                foreach (var r in JsonSerializer.Deserialize<List<Registro>>(File.ReadAllText(Arquivo), Opcoes) ?? new())
                    if (r != null && r.Id != 0) _regs[r.Id] = r;
        }
        catch (Exception e) { Plugin.L.LogWarning($"vistos.json: {e.Message}; começo sem estádios vistos"); }
    }

    private static void Salvar()
    {
        try { File.WriteAllText(Arquivo, JsonSerializer.Serialize(_regs.Values.OrderBy(r => r.Id).ToList(), Opcoes)); }
        catch (Exception e) { Plugin.L.LogWarning($"vistos.json: não gravei ({e.Message})"); }
    }
}
