/*
 * Entry point loaded by BepInEx. Load stores the logger and data folder, binds the debug and web settings
 * and installs the seat-colour and goal Harmony hooks. It then registers StadiumController with IL2CPP and
 * attaches it to a persistent hidden object.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;

namespace FM27StadiumMod
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "fm27.stadiummod";
        public const string Name = "FM27 Stadium Mod";
        public const string Version = "1.0.0";
        internal static ManualLogSource Logger;
        internal static string DataDir;
        /// <summary>Root of the mod's temporary nodes in the game's data store.</summary>
        internal static string Root => GameData.Prefix;
        internal static ConfigEntry<bool> AutoDump;
        internal static ConfigEntry<int> MaxDepth;
        internal static ConfigEntry<string> WikidataApi;
        internal static ConfigEntry<string> FlagBase;

        public override void Load()
        {
            Logger = Log;
            DataDir = Path.Combine(Paths.PluginPath, "SyveRia/VallaNia/atmosfera");
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(DataDir);
            // Defaults apply on the first run; the values are kept in the BepInEx config file.
            AutoDump = Config.Bind("Debug", "AutoDumpStadium", true, "Write the stadium hierarchy to dumps\\ when a stadium is ready and again ~60s later.");
            MaxDepth = Config.Bind("Debug", "MaxDepth", 12, "Max hierarchy depth in dumps.");
            WikidataApi = Config.Bind("Web", "WikidataApi", "https://www.wikidata.org/w/api.php", "Wikidata API address used by the sponsor lookup.");
            FlagBase = Config.Bind("Web", "FlagBase", "https://flagcdn.com", "Flag image service address; flags are fetched from <address>/w160/<code>.png.");
            Log.LogInfo($"{Name} {Version} loaded. Data folder: {DataDir}");
            Log.LogInfo($"Unity {Application.unityVersion}, game version {Application.version}");
            Log.LogInfo($"Stadium config: {ConfigStore.FilePath} ({(File.Exists(ConfigStore.FilePath) ? "found" : "not found, game defaults")})");
            var harmony = new Harmony(Guid);
            // A hook failure is logged and only seat colours are lost; loading continues.
            try { SeatColorOverride.Install(harmony); }
            catch (Exception e) { Log.LogError($"Harmony hooks failed, seat colours disabled: {e}"); }
            // The goal hook is the primary goal detection; without it GoalWatcher.Poll still runs.
            try { GoalWatcher.Install(harmony); }
            catch (Exception e) { Log.LogError($"Goal hook failed, goals detected by polling only: {e}"); }
            // Registration must come before AddComponent, which cannot create an injected type
            // that is not registered.
            ClassInjector.RegisterTypeInIl2Cpp<StadiumController>();
            var go = new GameObject("FM27StadiumMod");
            UnityEngine.Object.DontDestroyOnLoad(go);
            // Persists across scene loads and is hidden from the hierarchy and from scene saves.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<StadiumController>();
        }
    }
}
