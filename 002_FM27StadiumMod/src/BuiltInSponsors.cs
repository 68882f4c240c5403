/*
 * Extracts the resources embedded under the "sponsor/" prefix into DataDir/ads/_builtin on first
 * call and returns their id and path pairs. Later calls return the cached list without touching
 * the files.
 */
using System.Reflection;
using BepInEx.Core.Logging.Interpolation;

namespace FM27StadiumMod;

// Sponsor packs embedded in the assembly: Assets/sponsor/<lang>/<id>.png.
// They are extracted and listed with every other file, so the menu
// differences checks and gallery wiring already present cover them. An
// extracted file is rewritten only when its length differs from the
// embedded one.
internal static class BuiltInSponsors
{
    const string Prefix = "sponsor/";
    static List<(string id, string path)>? _files;

    // Idempotent: built-in sponsors count as one of the player's own sponsors
    // everywhere all_ids is counted (menu config, gallery wiring), so they
    // must appear in the very first listing, which happens from static
    // initialisers that run before Awake.
    public static IReadOnlyList<(string id, string path)> Files()
    {
        // The list is cached even if extraction failed partway, and then holds only the entries
        // finished before the error.
        if (_files != null) return _files;
        _files = new();
        try
        {
            var asm = typeof(BuiltInSponsors).Assembly;
            var dir = Path.Combine(Plugin.DataDir, "ads", "_builtin");
            foreach (var res in asm.GetManifestResourceNames())
            {
                if (!res.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                // The rest of the resource name is used both as the sponsor id and as the file
                // name.
                var rel = res[Prefix.Length..];
                var dest = Path.Combine(dir, rel);
                // rel may hold a sub-folder (<lang>/<id>.png): the file's own folder is created.
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                using (var s = asm.GetManifestResourceStream(res)!)
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    var bytes = ms.ToArray();
                    // Same length as what is extracted means the same file.
                    if (!File.Exists(dest) || new FileInfo(dest).Length != bytes.Length)
                        File.WriteAllBytes(dest, bytes);
                }
                _files.Add((rel, dest));
            }
            if (_files.Count > 0)
                Plugin.Logger.LogInfo($"Built-in sponsors: {string.Join(", ", _files.ConvertAll(f => f.id))}");
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Built-in sponsors: {e.Message}"); }
        return _files;
    }
}
