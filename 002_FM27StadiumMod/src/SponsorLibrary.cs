/*
 * Finds a logo image in the user's library folder for a sponsor name. Files keeps a sorted list of
 * the .png and .jpg files under the folder, rescanned at most every 5 seconds. Find scores each
 * file's normalised base name against the normalised sponsor name and returns the relative path of
 * the best one. Callers use FullPath to load that file.
 */
namespace FM27StadiumMod;

/// <summary>
/// Sponsor banners sourced from a local library folder.
/// Put logo images in the ads\library folder of the mod's data directory (any subfolders).
/// A sponsor is matched to a file by name (case/punctuation-insensitive,
/// fuzzy contains-match both ways).
/// </summary>
internal static class SponsorLibrary
{
    public static string Dir => Path.Combine(Plugin.DataDir, "ads", "library");

    /// <summary>
    /// The cached scan and the time it was taken; a failed scan caches an empty list until the next
    /// rescan.
    /// </summary>
    private static List<string> _files;
    private static DateTime _scanned;

    /// <summary>All usable logo files, as paths relative to <see cref="Dir"/>.</summary>
    public static List<string> Files()
    {
        // Re-scan at most every 5s so newly added downloads show up without a restart.
        if (_files != null && (DateTime.UtcNow - _scanned).TotalSeconds < 5) return _files;
        // The timestamp is set before scanning, so a failing scan is also not retried for 5
        // seconds.
        _scanned = DateTime.UtcNow;
        try
        {
            Directory.CreateDirectory(Dir);
            // The sort makes the order stable, which decides ties in Find.
            _files = Directory.EnumerateFiles(Dir, "*.*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                         || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                .Select(f => Path.GetRelativePath(Dir, f))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { _files = new(); }
        return _files;
    }

    public static string FullPath(string rel) => Path.Combine(Dir, rel);

    /// <summary>Best-matching logo (relative path) for a sponsor name, or null.</summary>
    public static string Find(string sponsor)
    {
        var key = Norm(sponsor);
        // Names that normalise to fewer than 2 characters match nothing.
        if (key.Length < 2) return null;
        string best = null; int bestScore = 0;
        foreach (var f in Files())
        {
            var n = Norm(Path.GetFileNameWithoutExtension(f));
            int score;
            // An exact match scores 100; containment scores 50 plus the length of the shorter
            // name, which must be at least 4. For example, for sponsor "acmebank", the file "acme"
            // scores 54, while "acmebankltd" scores 58 and is chosen.
            if (n == key) score = 100;
            else if (n.Length >= 4 && key.Contains(n)) score = 50 + Math.Min(n.Length, key.Length);
            else if (key.Length >= 4 && n.Contains(key)) score = 50 + Math.Min(n.Length, key.Length);
            else score = 0;
            // The strict comparison keeps the earlier file in sorted order on a tie, and a zero
            // score never selects anything.
            if (score > bestScore) { bestScore = score; best = f; }
        }
        return best;
    }

    /// <summary>
    /// Null is treated as empty, and only letters and digits are kept from ClubDirectory.Norm's
    /// result.
    /// </summary>
    public static string Norm(string s)
        => new(ClubDirectory.Norm(s ?? "").Where(char.IsLetterOrDigit).ToArray());
}
