/*
 * Parses the mod's text inputs and decides whether a match's stadium is replaced. The code is
 * pure, so it runs without the game. LerCfg turns ini lines into "Section.key" entries, LerMapa
 * turns id:bundle pairs into a lookup, and Ligado reads booleans with a default. Motivo combines
 * the config, the map and the set of available bundle file names. It returns a reason text, or
 * null when the original stadium stays.
 */
using System.Globalization;

namespace VallaNia;

/// <summary>
/// Lê o que o Jalvizo entrega. Puro: o mesmo código roda no mod e nos testes.
/// </summary>
internal static class JalvizoMapa
{
    /// <summary>Pares <c>id:bundle</c> separados por vírgula, com <c>#</c> para
    /// comentário: <c>12345678901234567:Stadium_SA_Wembley</c>.</summary>
    public static Dictionary<long, string> LerMapa(IEnumerable<string> linhas)
    {
        // '#' comments out only its own comma fragment. Later duplicates of an id overwrite
        // earlier ones. Example: "12:A, #3:B, 7:" yields only 12 → A, since "7:" has an empty
        // bundle.
        var mapa = new Dictionary<long, string>();
        foreach (var linha in linhas ?? Enumerable.Empty<string>())
        {
            foreach (var fragmento in (linha ?? "").Split(','))
            {
                var t = fragmento.Trim();
                if (t.Length == 0 || t[0] == '#')
                {
                    continue;
                }
                var corte = t.IndexOf(':');
                if (corte <= 0)
                {
                    continue;
                }
                var id = t.Substring(0, corte).Trim();
                var bundle = t.Substring(corte + 1).Trim();
                if (bundle.Length > 0 && long.TryParse(id, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var valor))
                {
                    mapa[valor] = bundle;
                }
            }
        }
        return mapa;
    }

    /// <summary>Lê uma opção <c>true</c>/<c>false</c>; o que não for isso vale o padrão.</summary>
    public static bool Ligado(Dictionary<string, string> cfg, string chave, bool padrao)
    {
        // A missing key or text bool.TryParse rejects gives the default; parsing ignores case, so
        // "TRUE" counts as true.
        if (!cfg.TryGetValue(chave, out var v) || !bool.TryParse(v, out var b))
        {
            return padrao;
        }
        return b;
    }

    /// <summary>Diz por que o estádio é trocado: mapeamento do estádio ou do mandante,
    /// ou ReplaceAllStadiums com seleção aleatória ou DefaultBundle. Null se não é.</summary>
    public static string Motivo(Dictionary<string, string> cfg,
        Dictionary<long, string> mapa, ISet<string> bundles,
        long estadio, long mandante)
    {
        // Custom stadiums are on unless explicitly set to false.
        if (!Ligado(cfg, "General.EnableCustomStadiums", true))
        {
            return null;
        }
        // The stadium id is tried before the home team id, and zero ids are skipped. A mapped
        // bundle counts only if its file name is available, with or without the .bundle
        // extension (the documented form names it without), or always when bundles is null.
        foreach (var id in new[] { estadio, mandante })
        {
            if (id != 0 && mapa.TryGetValue(id, out var bundle)
                && (bundles == null || bundles.Contains(Path.GetFileName(bundle)) || bundles.Contains(Path.GetFileName(bundle) + ".bundle")))
            {
                return $"mapeamento {id}:{bundle}";
            }
        }
        // ReplaceAllStadiums also defaults to true, so unmapped stadiums go on to the random or
        // default-bundle checks.
        if (!Ligado(cfg, "General.ReplaceAllStadiums", true))
        {
            return null;
        }
        // Random selection is accepted without checking which bundles exist.
        if (Ligado(cfg, "General.UseRandomSelection", false))
        {
            return "ReplaceAllStadiums com UseRandomSelection";
        }
        cfg.TryGetValue("General.DefaultBundle", out var nome);
        // Otherwise a non-blank DefaultBundle whose trimmed file name is available is required;
        // without one the result is null.
        return !string.IsNullOrWhiteSpace(nome) && (bundles == null ||
                bundles.Contains(Path.GetFileName(nome.Trim())))
            ? $"ReplaceAllStadiums com DefaultBundle {nome.Trim()}"
            : null;
    }

    /// <summary>Lê um .ini: <c>[Seção]</c> abre uma seção, <c>#</c> comenta, e cada
    /// <c>chave=valor</c> vira <c>Seção.chave</c>.</summary>
    public static Dictionary<string, string> LerCfg(IEnumerable<string> linhas)
    {
        // Keys ignore case and repeated keys overwrite. A key before any section is stored with a
        // leading dot, so "a=1" becomes ".a".
        var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var grupo = "";
        foreach (var raw in linhas ?? Enumerable.Empty<string>())
        {
            var linha = (raw ?? "").Trim();
            if (linha.Length == 0 || linha[0] == '#')
            {
                continue;
            }
            if (linha[0] == '[' && linha[linha.Length - 1] == ']')
            {
                // A line wrapped in brackets sets the section prefix for all following keys.
                grupo = linha.Substring(1, linha.Length - 2).Trim();
                continue;
            }
            var corte = linha.IndexOf('=');
            // Splits at the first '=', so "x=a=b" stores value "a=b". A line starting with '=' has
            // no key and is ignored.
            if (corte > 0)
            {
                r[grupo + "." + linha.Substring(0, corte).Trim()] =
                    linha.Substring(corte + 1).Trim();
            }
        }
        return r;
    }
}
