/*
 * When BepInEx loads it, it logs an error if the plugin tao.stadiummod reports a version other
 * than 1.7.2. It then warns about every VallaNia.dll under the plugin folder except the one
 * holding this class. Any exception ends the checks and is only logged as a warning.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using SemanticVersioning;

namespace VallaNia
{
    // Fiscaliza o deploy do VallaNia: valida a VERSÃO do plugin principal e
    // procura CÓPIA DA DLL DO MOD FORA da pasta oficial.
    [BepInPlugin(Guarda.GuidGuarda, "VallaNia (guarda de versão)", "1.7.2")]
    [BepInDependency("tao.stadiummod", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Guarda : BasePlugin
    {
        public const string GuidGuarda = "tao.stadiummod.guarda";

        public override void Load()
        {
            // Normalized to a full path so it can be compared with the full path of each file
            // found in the scan.
            var ours = Path.GetFullPath(typeof(Guarda).Assembly.Location);
            try
            {
                // The dependency is soft, so the plugin may be absent; in that case the version
                // check is skipped.
                if (IL2CPPChainloader.Instance.Plugins.TryGetValue("tao.stadiummod", out var pi))
                {
                    // Compara a versão do plugin carregado, em texto, com a esperada.
                    if (pi.Metadata.Version.ToString() != "1.7.2")
                        Log.LogError($"rodou o VallaNia {pi.Metadata.Version} (cópia antiga em {Path.GetDirectoryName(pi.Location)}) no lugar do {Plugin.VersaoCompleta}: apague essa pasta e deixe só BepInEx/plugins/TaoMods/VallaNia");
                }
                foreach (var dll in Directory.EnumerateFiles(Paths.PluginPath, "VallaNia.dll", SearchOption.AllDirectories))
                {
                    // The comparison ignores letter case, so our own file is not reported when its
                    // path differs only in case.
                    if (!string.Equals(Path.GetFullPath(dll), ours, StringComparison.OrdinalIgnoreCase))
                        Log.LogWarning($"outra cópia do VallaNia em {Path.GetDirectoryName(dll)}: apague essa pasta (o BepInEx carrega só uma)");
                }
            }
            catch (Exception e) { Log.LogWarning($"procura de cópias do VallaNia: {e.Message}"); }
        }
    }
}
