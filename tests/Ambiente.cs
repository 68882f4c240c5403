/*
 * One game folder per test run: the host installs the plug-ins there and runs the chainloader
 * once; every test then plays matches on it, one test at a time (the plug-ins keep static state).
 */
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public static class Ambiente
{
    private static readonly Lazy<Hospedeiro> _h = new(() =>
    {
        var pasta = Path.Combine(Path.GetTempPath(), "jogo-testes-" + Environment.ProcessId);
        if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
        return Hospedeiro.Iniciar(pasta, console: false);
    });

    public static Hospedeiro H => _h.Value;
    public static string Plugins => BepInEx.Paths.PluginPath;
    public static string Pasta => Path.Combine(Plugins, "TaoMods", "VallaNia");
    public static string Log => File.ReadAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log"));

    /// <summary>The log lines written while the action ran.</summary>
    public static string LogDurante(Action a)
    {
        var antes = Log.Length;
        a();
        return Log[antes..];
    }
}
