/*
 * Builds the plugin's diagnostic timeline. When Iniciar runs with Ligado false, it logs one
 * machine line. Otherwise it picks a new timestamped log file, prunes older ones, records system
 * details and hooks process and Unity events. Every event then goes through Passo, which stamps
 * elapsed time, frame and memory, sends the line to the plugin logger and appends it to the file
 * under Trava. Escopo and Seguro wrap work so that durations and failures land in the same
 * timeline. Ligado must be set before Iniciar, since Iniciar, Passo and Escopo all read it.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;

namespace VallaNia;

// Diag.cs - linha do tempo de diagnostico do plugin.
//
//   - Cada coisa grande que acontece vira uma linha com o tempo, o quadro e a memoria.
//   - O arquivo e proprio, separado do LogOutput.log; cada escrita abre e fecha o arquivo,
//     entao a ultima linha gravada e a ultima viva.
//   - Erros da Unity, excecoes nao tratadas, saida do processo e o unloading da Unity
//     entram na mesma linha do tempo.
//   - Guarda os 5 arquivos mais novos.
//   - Desligavel: sem Ligado, so registra uma linha com a maquina.
internal static class Diag
{
    /// <summary>
    /// Starts when the class is first touched, so the +ms values count from the first use of Diag,
    /// not from process start.
    /// </summary>
    private static readonly Stopwatch Relogio = Stopwatch.StartNew();
    /// <summary>
    /// Null means there is no file of its own, and Passo then writes only to the plugin logger.
    /// </summary>
    private static string _arquivo;
    private static readonly object Trava = new object();
    /// <summary>
    /// Shared by every Unity log callback and never reset here, so the 150-error cap holds for the
    /// whole session.
    /// </summary>
    private static int _logsUnity;

    /// <summary>Liga a linha do tempo de diagnostico e o arquivo proprio.</summary>
    internal static bool Ligado;

    // -------------------------------------------------------------- arranque

    public static void Iniciar()
    {
        if (!Ligado)
        {
            Seguro("máquina", () => Plugin.L.LogInfo($"máquina: ram={SystemInfo.systemMemorySize} MB vram={SystemInfo.graphicsMemorySize} MB " +
                                                     $"gpu={SystemInfo.graphicsDeviceName} jogo={Application.version} " +
                                                     $"tela={Screen.width}x{Screen.height}"));
            return;
        }

        try
        {
            var pasta = Plugin.Pasta;
            _arquivo = Path.Combine(pasta, $"diagnostico_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            // Names embed yyyyMMdd_HHmmss, so descending string order is newest first. Skip(4)
            // keeps four old files, and the new file, which is not created yet, makes five. With
            // seven old files, three are deleted.
            foreach (var velho in Directory.GetFiles(pasta, "diagnostico_*.log").OrderByDescending(f => f).Skip(4))
                File.Delete(velho);
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"[diag] sem arquivo próprio: {e.Message}");
            // Cleared even if Combine succeeded and only the pruning failed, so every later Passo
            // is logger-only.
            _arquivo = null;
        }

        // This first append creates the file.
        Passo("build diagnóstico do VallaNia " + Plugin.VersaoCompleta);

        // A property that throws skips only the rest of this group, not the hooks below.
        Seguro("sistema", () =>
        {
            Passo($"so: {Environment.OSVersion} 64bit={Environment.Is64BitOperatingSystem} clr={Environment.Version} cpus={Environment.ProcessorCount}");
            Passo($"unity: {Application.unityVersion} jogo={Application.version} plataforma={Application.platform} idioma={Application.systemLanguage}");
            Passo($"cpu: {SystemInfo.processorType} ({SystemInfo.processorCount} threads, {SystemInfo.processorFrequency} MHz) ram={SystemInfo.systemMemorySize} MB");
            Passo($"gpu: {SystemInfo.graphicsDeviceName} | {SystemInfo.graphicsDeviceVendor} | {SystemInfo.graphicsDeviceVersion} | " +
                  $"vram={SystemInfo.graphicsMemorySize} MB | api={SystemInfo.graphicsDeviceType} | shader={SystemInfo.graphicsShaderLevel}");
            Passo($"tela: {Screen.width}x{Screen.height} tela cheia={Screen.fullScreen} qualidade={QualitySettings.GetQualityLevel()} " +
                  $"texturaMax={QualitySettings.globalTextureMipmapLimit} sombras={QualitySettings.shadows}");
            Passo($"compute={SystemInfo.supportsComputeShaders} instancing={SystemInfo.supportsInstancing} maxTextura={SystemInfo.maxTextureSize} " +
                  $"npot={SystemInfo.npotSupport} 32bitIndex={SystemInfo.supports32bitsIndexBuffer}");
        });

        Seguro("ganchos", () =>
        {
            AppDomain.CurrentDomain.UnhandledException += AoFalharSemTratar;
            AppDomain.CurrentDomain.ProcessExit += AoEncerrar;
        });

        // The threaded callback runs on Unity's threads, so AoLogarUnity and Passo can run
        // concurrently with the main thread.
        Seguro("log da Unity", () => Application.RegisterLogCallbackThreaded(AoLogarUnity));

        // Marca na linha do tempo o momento em que a Unity descarrega.
        Seguro("unloading", () => Application.unloading += (Il2CppSystem.Action)(() => Passo("Unity: Application.unloading")));
    }

    /// <summary>Excecao que atravessou o AppDomain sem tratamento.</summary>
    private static void AoFalharSemTratar(object remetente, UnhandledExceptionEventArgs a)
        => Passo($"EXCEÇÃO NÃO TRATADA (terminando={a.IsTerminating}): {a.ExceptionObject}");

    /// <summary>Saida ordenada do processo - diferente de morrer sozinho.</summary>
    private static void AoEncerrar(object remetente, EventArgs a) => Passo("processo encerrando (ProcessExit)");

    /// <summary>Log callback da Unity, nas threads dela: ignora Log e Warning e guarda
    /// os 150 primeiros erros, com mensagem e pilha cortadas em 500 caracteres.</summary>
    private static void AoLogarUnity(string mensagem, string pilha, LogType tipo)
    {
        if (tipo == LogType.Log || tipo == LogType.Warning) return;
        // Increments before the check, so the 151st error and every later one is dropped.
        if (Interlocked.Increment(ref _logsUnity) > 150) return;

        // Newlines are flattened so one error stays on one line, and the " | " prefix counts
        // toward the 500-character cut.
        var pilhaCurta = string.IsNullOrEmpty(pilha) ? "" : " | " + pilha.Replace('\n', ' ');
        if (pilhaCurta.Length > 500) pilhaCurta = pilhaCurta[..500];
        Passo($"UNITY {tipo}: {(mensagem.Length > 500 ? mensagem[..500] : mensagem)}{pilhaCurta}");
    }

    // ----------------------------------------------------------- linha do tempo

    public static void Passo(string texto)
    {
        if (!Ligado) return;
        // For example: "[diag] +1234ms f=560 gc=12MB mem=850MB/priv900MB texto".
        string linha = $"[diag] +{Relogio.ElapsedMilliseconds}ms f={Quadro()} gc={Gc()} mem={Memoria()} {texto}";
        // A logger failure is swallowed so the file append is still tried.
        try { Plugin.L.LogInfo(linha); } catch { }

        if (_arquivo == null) return;
        try
        {
            lock (Trava)
                File.AppendAllText(_arquivo, $"{DateTime.Now:HH:mm:ss.fff} {linha}\n");
        }
        catch { }
    }

    public static IDisposable Escopo(string nome)
    {
        // A using statement accepts null and skips Dispose, so callers can wrap code whether or
        // not diagnostics are on.
        if (!Ligado) return null;
        Passo("-> " + nome);
        return new Fecha(nome);
    }

    public static void Seguro(string nome, Action acao)
    {
        try { acao(); }
        catch (Exception e)
        {
            // When off, Passo would do nothing, so the failure goes to the plugin warning log
            // instead.
            if (Ligado) Passo($"FALHOU {nome}: {e.GetType().Name}: {e.Message}");
            else Plugin.L.LogWarning($"FALHOU {nome}: {e.GetType().Name}: {e.Message}");
        }
    }

    private sealed class Fecha : IDisposable
    {
        private readonly string _nome;
        /// <summary>
        /// Captured at construction, after the "-&gt;" line; start 1000 and dispose 1250 gives
        /// "(250 ms)".
        /// </summary>
        private readonly long _ini = Relogio.ElapsedMilliseconds;
        public Fecha(string nome) { _nome = nome; }
        public void Dispose() => Passo($"<- {_nome} ({Relogio.ElapsedMilliseconds - _ini} ms)");
    }

    /// <summary>
    /// Each probe falls back to "?", so a failed read never stops a timeline line.
    /// </summary>
    private static string Quadro()
    {
        try { return Time.frameCount.ToString(); } catch { return "?"; }
    }

    private static string Gc()
    {
        // false forces no collection, and integer division truncates, so 12.9 MB shows as 12MB.
        try { return $"{GC.GetTotalMemory(false) / (1024L * 1024)}MB"; } catch { return "?"; }
    }

    private static string Memoria()
    {
        try
        {
            // Runs for every timeline line; using releases the process handle each time.
            using var p = Process.GetCurrentProcess();
            return $"{p.WorkingSet64 / (1024L * 1024)}MB/priv{p.PrivateMemorySize64 / (1024L * 1024)}MB";
        }
        catch { return "?"; }
    }
}
