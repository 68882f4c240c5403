/*
 * The host example: does what BepInEx and the game do around the plug-ins. It installs the
 * plug-in DLLs into <game>/BepInEx/plugins as a user does, runs the BepInEx chainloader, then
 * runs script commands with the frame loop between them (see README for the commands).
 */
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace Host;

public sealed class Hospedeiro
{
    /// <summary>One frame of the loop, in seconds.</summary>
    public const float Passo = 0.05f;
    public string Jogo { get; }
    private readonly ConsoleAndFileListener _log;

    /// <summary>Where each plug-in DLL goes under BepInEx/plugins.</summary>
    public static readonly (string dll, string pasta)[] Instalacao =
    {
        ("VallaNia.dll", "TaoMods/VallaNia"),
    };

    private Hospedeiro(string jogo, ConsoleAndFileListener log) { Jogo = jogo; _log = log; }

    /// <summary>Installs the plug-ins, starts the game's side and runs the chainloader.</summary>
    public static Hospedeiro Iniciar(string jogo, bool console = true)
    {
        Paths.SetUp(jogo);
        var origem = Path.Combine(AppContext.BaseDirectory, "plugins");
        foreach (var (dll, pasta) in Instalacao)
        {
            var destino = Path.Combine(Paths.PluginPath, pasta);
            Directory.CreateDirectory(destino);
            File.Copy(Path.Combine(origem, dll), Path.Combine(destino, dll), true);
        }
        var log = new ConsoleAndFileListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")) { Console = console };
        Logger.Listeners.Add(log);
        var fonte = Logger.CreateLogSource("Host");
        Motor.Erro += (e, onde) => fonte.LogError($"{onde}: {e}");
        if (int.TryParse(Environment.GetEnvironmentVariable("HOST_RAM_MB"), out var ram)) SystemInfo.MemoriaForcada = ram;
        global::Jogo.Inicio.Preparar();
        IL2CPPChainloader.Novo().Execute();
        Motor.Quadro(Passo);
        return new Hospedeiro(jogo, log);
    }

    public void Esperar(float segundos)
    {
        for (float t = 0; t < segundos - 1e-4f; t += Passo) Motor.Quadro(Passo);
    }

    /// <summary>Runs one script line; returns what it prints (also written to standard output).</summary>
    public string Executar(string linha)
    {
        var partes = linha.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (partes.Length == 0 || partes[0].StartsWith('#')) return "";
        var arg = partes.Skip(1).ToArray();
        string saida = "";
        switch (partes[0])
        {
            case "match":
                {
                    var op = arg.Skip(1).Select(a => a.Split('=', 2)).Where(kv => kv.Length == 2).ToDictionary(kv => kv[0], kv => kv[1]);
                    global::Jogo.Partida.Iniciar(int.Parse(arg[0], CultureInfo.InvariantCulture), op);
                    Motor.Quadro(Passo);
                    break;
                }
            case "wait": Esperar(float.Parse(arg[0], CultureInfo.InvariantCulture)); break;
            case "end": global::Jogo.Partida.Atual?.Encerrar(); Motor.Quadro(Passo); break;
            case "crowd":
                FM.Graphics.URPQualityManager.Instance.OpcaoTorcida = Enum.Parse<FM.Graphics.IURPQualityManager.CrowdQuality>(arg[0], true);
                break;
            case "camera":
                {
                    // The TV camera moves there and looks at the centre spot.
                    var cam = global::Jogo.Partida.Atual?.CameraTv;
                    if (cam == null) break;
                    cam.transform.position = new Vector3(float.Parse(arg[0], CultureInfo.InvariantCulture), float.Parse(arg[1], CultureInfo.InvariantCulture), float.Parse(arg[2], CultureInfo.InvariantCulture));
                    cam.transform.LookAt(Vector3.zero);
                    break;
                }
            case "scene": saida = Cena.Descrever(); break;
            case "quit": Application.Sair(); _log.Fechar(); break;
            default: throw new ArgumentException($"comando desconhecido: {partes[0]}");
        }
        if (saida.Length > 0) Console.Write(saida);
        return saida;
    }
}
