/*
 * Decides once per stadium whether the other stadium plugin claims it. It returns a reason string
 * when it does and null when this mod keeps working there. The first real query triggers a single
 * read: the other plugin's presence, its config file, a mappings file next to its assembly, and
 * the bundle names under the plugins folder. Every stadium's answer is then cached, failures
 * included, so lookup and logging happen at most once per stadium.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace VallaNia
{
    // ===============================================================
    // CÉDER A VEZ. Quando o Stadium Injection (plugin de modelo) assume
    // um estádio, o Tao não aplica NENHUMA das três coisas dele naquele
    // estádio: a receita, a malha nem o som da torcida.
    // A decisão é por estádio e o Tao segue valendo onde o do plugin
    // não assumiu.
    // `Ceder = false` (dev) põe o Tao de volta em tudo.
    // ===============================================================
    internal static class JalvizoVizinho
    {
        /// <summary>
        /// When false, Assume returns null for every stadium without reading anything or caching a
        /// result.
        /// </summary>
        internal static bool Ceder = true;
        public const string GuidDele = "com.jalvizo.fm26.stadiuminjection";
        private static bool _lido;
        private static bool _presente;
        private static Dictionary<string, string> _cfg = new(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<long, string> _mapa = new();
        /// <summary>
        /// Null when listing the bundle folder failed; it is then passed on as null rather than as
        /// an empty set.
        /// </summary>
        private static HashSet<string> _bundles;
        // o motivo, por estádio, ou null quando o Tao segue. Decidido
        // uma vez por estádio, na primeira vista.
        private static readonly Dictionary<int, string> _motivo = new();

        public static string Assume(int estadio)
        {
            // Stadium 0 is neither looked up nor cached.
            if (!Ceder || estadio == 0) return null;
            if (_motivo.TryGetValue(estadio, out var m)) return m;
            string motivo = null;
            try
            {
                Ler();
                if (_presente)
                    motivo = JalvizoMapa.Motivo(_cfg, _mapa, _bundles, estadio, Vistos.Mandante(estadio));
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning(
                    $"Stadium Injection: não consegui ler a configuração dele ({e.Message}); o Tao segue normal");
            }
            // Stored even when null or after an exception, so each stadium is decided and logged
            // only once.
            _motivo[estadio] = motivo;
            if (motivo != null)
                Plugin.L.LogInfo(
                    $"estádio {estadio}: o Stadium Injection assume ({motivo}); o Tao não aplica receita,"
                    + " malha nem torcida");
            return motivo;
        }

        private static void Ler()
        {
            if (_lido) return;
            // Flagged before any read, so a read that throws is never retried; later stadiums
            // reuse whatever was loaded up to that point.
            _lido = true;
            if (!IL2CPPChainloader.Instance.Plugins.TryGetValue(GuidDele, out var info))
            {
                Diag.Passo("Stadium Injection: não está instalado");
                return;
            }
            _presente = true;
            // o mapeamento vem de dois lugares: o `team_mappings.txt` ao
            // lado do plugin dele e o config dele.
            var cfg = Path.Combine(Paths.ConfigPath, $"{GuidDele}.cfg");
            // Without the config file, _cfg stays the empty case-insensitive dictionary, so
            // neither mapping key below adds anything.
            if (File.Exists(cfg)) _cfg = JalvizoMapa.LerCfg(File.ReadAllLines(cfg));
            var linhas = new List<string>();
            var dir = Path.GetDirectoryName(info.Location);
            var mapeamentos = dir == null ? null : Path.Combine(dir, "team_mappings.txt");
            if (mapeamentos != null && File.Exists(mapeamentos)) linhas.AddRange(File.ReadAllLines(mapeamentos));
            // Lines from the mappings file come first, then each non-blank config value is
            // appended as one extra line.
            foreach (var k in new[] { "TeamMappings.Mappings", "StadiumMappings.Mappings" })
                if (_cfg.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v))
                    linhas.Add(v);
            _mapa = JalvizoMapa.LerMapa(linhas);
            try
            {
                var pasta = Path.Combine(Paths.PluginPath, "CustomStadium");
                // Only file names are kept and compared ignoring case, so a bundle name repeated
                // in two subfolders counts once.
                _bundles = new(Directory.Exists(pasta)
                    ? Directory.EnumerateFiles(pasta, "*.bundle", SearchOption.AllDirectories).Select(Path.GetFileName)
                    : Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                _bundles = null;
                Plugin.L.LogWarning(
                    $"Stadium Injection: não consegui listar os bundles ({e.Message}); vale só o mapeamento");
            }
            // A null bundle set is logged as "?".
            Diag.Passo($"Stadium Injection presente: {_mapa.Count} mapeamento(s), {_bundles?.Count.ToString() ?? "?"} bundle(s) em plugins");
        }
    }
}
