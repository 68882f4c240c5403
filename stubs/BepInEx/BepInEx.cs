/*
 * Stand-in for BepInEx 6 (IL2CPP): the plug-in attributes, Paths, the logger that writes to the
 * console and BepInEx/LogOutput.log, ConfigFile writing and reading back BepInEx/config/<GUID>.cfg,
 * BasePlugin, and the chainloader that loads every DLL under BepInEx/plugins, orders the plug-ins
 * by their dependencies and calls Load().
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public SemanticVersioning.Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = SemanticVersioning.Version.Parse(Version, loose: true);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>The folders of the game and of BepInEx, set by the host before the chainloader runs.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = "";
        public static string BepInExRootPath { get; private set; } = "";
        public static string PluginPath { get; private set; } = "";
        public static string ConfigPath { get; private set; } = "";

        public static void SetUp(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; } = null!;
        public string Location { get; internal set; } = "";
        public object? Instance { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        internal Type Tipo = null!;
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource { string SourceName { get; } }

    public interface ILogListener { void LogEvent(object sender, LogEventArgs e); }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string nome) { SourceName = nome; }
        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            foreach (var l in Logger.Listeners.ToArray()) l.LogEvent(this, e);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static readonly List<ILogListener> Listeners = new();
        public static ManualLogSource CreateLogSource(string nome) => new(nome);
    }

    /// <summary>Writes every event to standard output and, once Abrir ran, to LogOutput.log.</summary>
    public sealed class ConsoleAndFileListener : ILogListener
    {
        private readonly StreamWriter? _arquivo;
        public bool Console { get; set; } = true;
        public ConsoleAndFileListener(string? arquivo)
        {
            if (arquivo != null) _arquivo = new StreamWriter(arquivo, false, new UTF8Encoding(false)) { AutoFlush = true };
        }
        /// <summary>
        /// Every level goes to both outputs. BepInEx's console and disk listeners pass only the
        /// levels set in their configuration.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs e)
        {
            var linha = e.ToString();
            lock (this)
            {
                if (Console) System.Console.WriteLine(linha);
                _arquivo?.WriteLine(linha);
            }
        }
        public void Fechar() { lock (this) _arquivo?.Dispose(); }
    }
}

namespace BepInEx.Core.Logging
{
    /// <summary>Marker of the logging namespace that plug-ins import.</summary>
    public static class LogNamespace { }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>Marker of the interpolated-log namespace that plug-ins import.</summary>
    public static class InterpolationNamespace { }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; } = null!;
        public string Description { get; protected set; } = "";
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultValue { get; }
        public abstract Type SettingType { get; }
        internal ConfigFile Arquivo = null!;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _valor;
        internal ConfigEntry(ConfigFile arquivo, ConfigDefinition def, T padrao, string descricao)
        {
            Arquivo = arquivo; Definition = def; Description = descricao; DefaultValue = padrao!; _valor = padrao;
        }
        public T Value
        {
            get => _valor;
            // Every set rewrites the whole file, even when the new value equals the old one, and
            // raises no SettingChanged event. In BepInEx the setter returns early on an equal
            // value, otherwise raises SettingChanged, and saves only when SaveOnConfigSet is on.
            set { _valor = value; Arquivo.Save(); }
        }
        public override object BoxedValue { get => _valor!; set => Value = (T)value; }
        public override object DefaultValue { get; }
        public override Type SettingType => typeof(T);
    }

    /// <summary>One plug-in's .cfg file: Bind reads a value written there, or writes the default.</summary>
    public sealed class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly BepInPlugin? _dono;
        private readonly List<ConfigEntryBase> _entradas = new();
        private readonly Dictionary<(string, string), string> _lidos = new();

        public ConfigFile(string caminho, bool saveOnInit, BepInPlugin? dono = null)
        {
            ConfigFilePath = caminho;
            _dono = dono;
            Reload();
            if (saveOnInit) Save();
        }

        /// <summary>
        /// Only the raw text is read again here, so entries already bound keep their values.
        /// BepInEx's Reload also pushes the reloaded text into the bound entries.
        /// </summary>
        public void Reload()
        {
            _lidos.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string secao = "";
            foreach (var bruta in File.ReadAllLines(ConfigFilePath))
            {
                var l = bruta.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                if (l.StartsWith("[") && l.EndsWith("]")) { secao = l[1..^1].Trim(); continue; }
                int i = l.IndexOf('=');
                if (i > 0) _lidos[(secao, l[..i].Trim())] = l[(i + 1)..].Trim();
            }
        }

        /// <summary>
        /// A second Bind of the same section and key makes a new entry and drops the old one from
        /// the list, so the earlier ConfigEntry is no longer written by Save. BepInEx returns the
        /// entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = "")
        {
            var def = new ConfigDefinition(section, key);
            var e = new ConfigEntry<T>(this, def, defaultValue, description);
            if (_lidos.TryGetValue((section, key), out var texto) && Converter<T>(texto, out var v))
                SetSemSalvar(e, v);
            _entradas.RemoveAll(x => x.Definition.Section == section && x.Definition.Key == key);
            _entradas.Add(e);
            Save();
            return e;
        }

        private static void SetSemSalvar<T>(ConfigEntry<T> e, T v)
        {
            typeof(ConfigEntry<T>).GetField("_valor", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(e, v);
        }

        private static bool Converter<T>(string texto, out T valor)
        {
            valor = default!;
            try
            {
                object? o = typeof(T) == typeof(string) ? texto
                    : typeof(T) == typeof(bool) ? bool.Parse(texto)
                    : typeof(T).IsEnum ? Enum.Parse(typeof(T), texto, true)
                    : Convert.ChangeType(texto, typeof(T), CultureInfo.InvariantCulture);
                valor = (T)o!;
                return true;
            }
            catch { return false; }
        }

        private static string Texto(object? v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString() ?? "",
        };

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            var sb = new StringBuilder();
            if (_dono != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_dono.Name} v{_dono.Version}");
                sb.AppendLine($"## Plugin GUID: {_dono.GUID}");
                sb.AppendLine();
            }
            foreach (var secao in _entradas.GroupBy(e => e.Definition.Section))
            {
                sb.AppendLine($"[{secao.Key}]").AppendLine();
                foreach (var e in secao)
                {
                    foreach (var l in e.Description.Split('\n')) sb.AppendLine("## " + l);
                    sb.AppendLine($"# Setting type: {e.SettingType.Name}");
                    sb.AppendLine($"# Default value: {Texto(e.DefaultValue)}");
                    sb.AppendLine($"{e.Definition.Key} = {Texto(e.BoxedValue)}").AppendLine();
                }
            }
            // Entries in the file that no Bind asked for yet stay in it.
            foreach (var kv in _lidos.Where(kv => !_entradas.Any(e => e.Definition.Section == kv.Key.Item1 && e.Definition.Key == kv.Key.Item2)))
                sb.AppendLine($"[{kv.Key.Item1}]").AppendLine($"{kv.Key.Item2} = {kv.Value}").AppendLine();
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; } = null!;
        public ConfigFile Config { get; internal set; } = null!;
        public abstract void Load();
        public virtual bool Unload() => false;
    }

    /// <summary>
    /// Loads every DLL under BepInEx/plugins, keeps the newest plug-in of each GUID, orders them
    /// so each comes after its dependencies and calls Load() on each.
    /// </summary>
    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; private set; } = new();
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
        public ManualLogSource Log { get; } = Logger.CreateLogSource("Chainloader");

        public static IL2CPPChainloader Novo() => Instance = new IL2CPPChainloader();

        public void Execute()
        {
            var achados = new List<PluginInfo>();
            foreach (var dll in Directory.EnumerateFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
            {
                Assembly asm;
                try { asm = Assembly.LoadFrom(dll); }
                catch (Exception e) { Log.LogWarning($"Could not load {dll}: {e.Message}"); continue; }
                Type[] tipos;
                try { tipos = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { tipos = e.Types.Where(t => t != null).ToArray()!; }
                foreach (var t in tipos)
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || t.IsAbstract || !typeof(BasePlugin).IsAssignableFrom(t)) continue;
                    // The same assembly found again (a second copy of the file) gives the same types.
                    if (achados.Any(p => p.Tipo == t)) continue;
                    achados.Add(new PluginInfo
                    {
                        Metadata = meta, Location = dll, Tipo = t,
                        Dependencies = t.GetCustomAttributes<BepInDependency>().ToArray(),
                    });
                }
            }
            var porGuid = new Dictionary<string, PluginInfo>();
            foreach (var p in achados)
            {
                if (porGuid.TryGetValue(p.Metadata.GUID, out var outro))
                {
                    var novo = p.Metadata.Version > outro.Metadata.Version;
                    Log.LogWarning($"Skipping [{(novo ? outro : p)}] because a newer version exists ({(novo ? p : outro)})");
                    if (!novo) continue;
                }
                porGuid[p.Metadata.GUID] = p;
            }
            var feitos = new HashSet<string>();
            void Carregar(PluginInfo p, HashSet<string> pilha)
            {
                if (feitos.Contains(p.Metadata.GUID) || !pilha.Add(p.Metadata.GUID)) return;
                foreach (var d in p.Dependencies)
                {
                    if (porGuid.TryGetValue(d.DependencyGUID, out var dep)) Carregar(dep, pilha);
                    else if ((d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    {
                        Log.LogError($"Could not load [{p}] because it has missing dependencies: {d.DependencyGUID}");
                        // The plug-in is only marked done, so a plug-in that depends on it still
                        // loads. BepInEx also skips plug-ins whose dependencies were rejected.
                        feitos.Add(p.Metadata.GUID);
                        return;
                    }
                }
                feitos.Add(p.Metadata.GUID);
                Log.LogInfo($"Loading [{p}]");
                try
                {
                    var inst = (BasePlugin)Activator.CreateInstance(p.Tipo)!;
                    inst.Log = Logger.CreateLogSource(p.Metadata.Name);
                    inst.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, p.Metadata.GUID + ".cfg"), false, p.Metadata);
                    p.Instance = inst;
                    // The plug-in is listed before Load runs and stays listed if Load throws, and
                    // plug-ins depending on it still load. BepInEx's chainloader removes a plug-in
                    // whose Load throws from Plugins and skips its dependents.
                    Plugins[p.Metadata.GUID] = p;
                    inst.Load();
                }
                catch (Exception e) { Log.LogError($"Error loading [{p}]: {e}"); }
            }
            foreach (var p in porGuid.Values.OrderBy(p => p.Location, StringComparer.Ordinal)) Carregar(p, new HashSet<string>());
            Log.LogMessage($"Chainloader startup complete ({Plugins.Count} plugins)");
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class MonoBehaviourExtensions
    {
        public static UnityEngine.Coroutine StartCoroutine(this UnityEngine.MonoBehaviour self, System.Collections.IEnumerator coroutine) =>
            self.StartCoroutine(new Il2CppSystem.Collections.EnumeratorGerenciado(coroutine));
    }
}

namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    public static class CollectionExtensions
    {
        public static Il2CppSystem.Collections.IEnumerator WrapToIl2Cpp(this System.Collections.IEnumerator self) =>
            new Il2CppSystem.Collections.EnumeratorGerenciado(self);
    }
}
