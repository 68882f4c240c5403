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
    public static readonly (string dll, string pasta, string nome)[] Instalacao =
    {
        ("VallaNia.dll", "TaoMods/VallaNia", "VallaNia.dll"),
        ("FM27StadiumMod.dll", "SyveRia/VallaNia", "FM27StadiumMod.dll"),
        // The studio's DLL also ships renamed beside VallaNia: its stand catalogue (Pecas).
        ("FM27StadiumMod.dll", "TaoMods/VallaNia/atmosfera", "TaoAtmosfera.dat"),
    };
    private static Stubs.WebService.WebServer? _web;

    private Hospedeiro(string jogo, ConsoleAndFileListener log) { Jogo = jogo; _log = log; }

    /// <summary>Installs the plug-ins, starts the game's side and runs the chainloader.</summary>
    public static Hospedeiro Iniciar(string jogo, bool console = true)
    {
        Paths.SetUp(jogo);
        // gdi32.dll (the text-drawing stand-in) is built beside the host; the studio's DLL asks for it.
        System.Runtime.Loader.AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, nome) =>
            nome == "gdi32.dll" ? System.Runtime.InteropServices.NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "gdi32.dll.so")) : IntPtr.Zero;
        var origem = Path.Combine(AppContext.BaseDirectory, "plugins");
        foreach (var (dll, pasta, nome) in Instalacao)
        {
            var destino = Path.Combine(Paths.PluginPath, pasta);
            Directory.CreateDirectory(destino);
            File.Copy(Path.Combine(origem, dll), Path.Combine(destino, nome), true);
        }
        // <game>/web/entities.json: the web-service stand-in serves it (and web/flags) on this
        // machine, and the studio's settings point at it.
        var web = Path.Combine(jogo, "web");
        if (File.Exists(Path.Combine(web, "entities.json")))
        {
            _web?.Dispose();
            _web = Stubs.WebService.WebServer.Start(Path.Combine(web, "entities.json"), Path.Combine(web, "flags"));
            var cfg = new BepInEx.Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, "fm27.stadiummod.cfg"), false);
            cfg.Bind("Web", "WikidataApi", "").Value = _web.ApiUrl;
            cfg.Bind("Web", "FlagBase", "").Value = _web.BaseUrl;
        }
        // <game>/dados.json: the game's data (user's club, nations, competitions, clubs).
        var dados = Path.Combine(jogo, "dados.json");
        if (File.Exists(dados)) SI.Bindable.Loja.Carregar(dados);
        var log = new ConsoleAndFileListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")) { Console = console };
        Logger.Listeners.Add(log);
        var fonte = Logger.CreateLogSource("Host");
        Motor.Erro += (e, onde) => fonte.LogError($"{onde}: {e}");
        if (int.TryParse(Environment.GetEnvironmentVariable("HOST_RAM_MB"), out var ram)) SystemInfo.MemoriaForcada = ram;
        global::Jogo.Inicio.Preparar();
        // The game's own UI (the studio attaches to the front-most document).
        var ui = new GameObject("GameUI");
        UnityEngine.Object.DontDestroyOnLoad(ui);
        ui.AddComponent<UnityEngine.UIElements.UIDocument>();
        IL2CPPChainloader.Novo().Execute();
        Motor.Quadro(Passo);
        return new Hospedeiro(jogo, log);
    }

    public void Esperar(float segundos)
    {
        for (float t = 0; t < segundos - 1e-4f; t += Passo) Motor.Quadro(Passo);
    }

    private static UnityEngine.UIElements.VisualElement Achar(string texto) =>
        UnityEngine.UIElements.UIElementsStandIn.FindByText(texto) ?? throw new ArgumentException($"nada na tela com '{texto}'");

    /// <summary>The switch beside a label: the text-less button on the row of the first visible label with that text (the pill a player clicks).</summary>
    private static UnityEngine.UIElements.VisualElement Interruptor(string texto)
    {
        foreach (var l in UnityEngine.UIElements.UIElementsStandIn.FindAll<UnityEngine.UIElements.Label>().Where(l => l.text.Trim() == texto.Trim()))
        {
            var linha = l.hierarchy.parent;
            for (int i = 0; linha != null && i < linha.hierarchy.childCount; i++)
                if (linha.hierarchy.ElementAt(i) is UnityEngine.UIElements.Button b && string.IsNullOrEmpty(b.text)) return b;
        }
        throw new ArgumentException($"nenhum interruptor ao lado de '{texto}'");
    }

    /// <summary>What the screen shows: each document's visible tree and the active camera.</summary>
    public static string Tela()
    {
        var sb = new StringBuilder();
        foreach (var d in UnityEngine.Object.FindObjectsByType<UnityEngine.UIElements.UIDocument>(FindObjectsSortMode.InstanceID))
            if (d.rootVisualElement != null) sb.Append(UnityEngine.UIElements.UIElementsStandIn.Dump(d.rootVisualElement));
        var cams = Camera.allCameras.OrderByDescending(c => c.depth).Select(c => $"{c.name}{(c.targetTexture != null ? $"->{c.targetTexture.name}" : "")}");
        sb.AppendLine("câmeras: " + string.Join(", ", cams));
        return sb.ToString();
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
            case "screen": saida = Tela(); break;
            case "kickoff": FM.Match.MotorDaPartida.ApitoInicial(); Motor.Quadro(Passo); break;
            case "minute":
                FM.Match.MotorDaPartida.Minuto(float.Parse(arg[0], CultureInfo.InvariantCulture), arg.Length > 1 ? int.Parse(arg[1].TrimStart('+'), CultureInfo.InvariantCulture) : 0);
                Motor.Quadro(Passo);
                break;
            case "goal": FM.Match.MotorDaPartida.Gol(arg.Length == 0 || arg[0] != "away", arg.Length > 1 ? string.Join(' ', arg.Skip(1)) : null); Motor.Quadro(Passo); break;
            case "sub": FM.Match.MotorDaPartida.Substituicao(arg.Length == 0 || arg[0] != "away", arg.Length > 1 ? arg[1] : null, arg.Length > 2 ? arg[2] : null); Motor.Quadro(Passo); break;
            case "var":
                if (arg.Length >= 2) FM.Match.MotorDaPartida.Var(arg[0], arg[1]); else FM.Match.MotorDaPartida.Var();
                Motor.Quadro(Passo);
                break;
            case "final": FM.Match.MotorDaPartida.ApitoFinal(); Motor.Quadro(Passo); break;
            case "key":
                {
                    var k = Enum.Parse<UnityEngine.InputSystem.Key>(arg[0], true);
                    UnityEngine.InputSystem.InputStandIn.Press(k);
                    Motor.Quadro(Passo);
                    UnityEngine.InputSystem.InputStandIn.Release(k);
                    Motor.Quadro(Passo);
                    break;
                }
            case "click": UnityEngine.UIElements.UIElementsStandIn.Click(Achar(string.Join(' ', arg))); Motor.Quadro(Passo); Motor.Quadro(Passo); break;
            case "switch": UnityEngine.UIElements.UIElementsStandIn.Click(Interruptor(string.Join(' ', arg))); Motor.Quadro(Passo); Motor.Quadro(Passo); break;
            case "type":
                UnityEngine.UIElements.UIElementsStandIn.Click(UnityEngine.UIElements.UIElementsStandIn.FindAll<UnityEngine.UIElements.TextField>().FirstOrDefault() ?? throw new ArgumentException("nenhum campo de texto na tela"));
                Motor.Quadro(Passo);
                UnityEngine.InputSystem.InputStandIn.Type(string.Join(' ', arg));
                do Motor.Quadro(Passo); while (UnityEngine.InputSystem.InputStandIn.Typing);
                UnityEngine.InputSystem.InputStandIn.Press(UnityEngine.InputSystem.Key.Enter);
                Motor.Quadro(Passo);
                UnityEngine.InputSystem.InputStandIn.Release(UnityEngine.InputSystem.Key.Enter);
                Motor.Quadro(Passo);
                break;
            case "mouse": UnityEngine.InputSystem.InputStandIn.MoveMouse(float.Parse(arg[0], CultureInfo.InvariantCulture), float.Parse(arg[1], CultureInfo.InvariantCulture)); Motor.Quadro(Passo); break;
            case "drag":
                {
                    // drag x0 y0 x1 y1: press at the first point, move in 10 frames, release.
                    var v = arg.Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray();
                    UnityEngine.InputSystem.InputStandIn.MoveMouse(v[0], v[1]);
                    UnityEngine.InputSystem.InputStandIn.PressMouse();
                    Motor.Quadro(Passo);
                    for (int i = 1; i <= 10; i++) { UnityEngine.InputSystem.InputStandIn.MoveMouse(v[0] + (v[2] - v[0]) * i / 10, v[1] + (v[3] - v[1]) * i / 10); Motor.Quadro(Passo); }
                    UnityEngine.InputSystem.InputStandIn.ReleaseMouse();
                    Motor.Quadro(Passo);
                    break;
                }
            case "quit": Application.Sair(); _web?.Dispose(); _log.Fechar(); break;
            default: throw new ArgumentException($"comando desconhecido: {partes[0]}");
        }
        if (saida.Length > 0) Console.Write(saida);
        return saida;
    }
}
