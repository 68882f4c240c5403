/*
 * Stand-in for the three stadium plug-ins of another author that VallaNia steps aside for
 * (JalvizoVizinho) and fences against (CercaJalvizo): Stadium Injection, Lighting Inject and
 * Enhanced Environment Overhaul. Each is a BepInEx plug-in under its real GUID; the types hold
 * only the static bool toggles and the methods CercaJalvizo looks up by name, every method logging
 * that it ran. Lighting Inject's shadows controller runs each frame and logs when its toggle
 * changes, which shows the fence switching it off and back on.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace StadiumInjection
{
    [BepInPlugin("com.jalvizo.fm26.stadiuminjection", "Stadium Injection", "2.3.0")]
    public sealed class StadiumInjectionPlugin : BasePlugin
    {
        internal static ManualLogSource L = null!;
        public override void Load() => L = Log;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyFM27RenderPathOverrides(string renderPath) => L.LogInfo($"ApplyFM27RenderPathOverrides({renderPath})");
    }

    public static class StadiumLoader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnableCornerFlags() => StadiumInjectionPlugin.L.LogInfo("StadiumLoader.EnableCornerFlags");
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnableAdboards() => StadiumInjectionPlugin.L.LogInfo("StadiumLoader.EnableAdboards");
    }
}

namespace LightingInject
{
    [BepInPlugin("com.jalvizo.fm26.lightinginject", "Lighting Inject", "1.4.0")]
    public sealed class LightingInjectPlugin : BasePlugin
    {
        internal static ManualLogSource L = null!;

        public override void Load()
        {
            L = Log;
            ClassInjector.RegisterTypeInIl2Cpp<JalvizoShadowsController>();
            var go = new GameObject("LightingInject");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<JalvizoShadowsController>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyShadowDistance() => L.LogInfo("ApplyShadowDistance");
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyShadowResolution() => L.LogInfo("ApplyShadowResolution");
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyShadowCascades() => L.LogInfo("ApplyShadowCascades");
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyCascadeSplits() => L.LogInfo("ApplyCascadeSplits");
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyCascadeBorder() => L.LogInfo("ApplyCascadeBorder");

        public sealed class SkyboxController : MonoBehaviour
        {
            public SkyboxController(IntPtr p) : base(p) { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private void Update() => L.LogInfo("SkyboxController.Update");
        }

        public sealed class LightingToggleController : MonoBehaviour
        {
            public LightingToggleController(IntPtr p) : base(p) { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private void Update() => L.LogInfo("LightingToggleController.Update");
        }
    }

    public sealed class CloudController : MonoBehaviour
    {
        public CloudController(IntPtr p) : base(p) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() => LightingInjectPlugin.L.LogInfo("CloudController.Update");
    }

    public static class StadiumShaderUpgrader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WalkAndSwapAll() => LightingInjectPlugin.L.LogInfo("StadiumShaderUpgrader.WalkAndSwapAll");
    }

    /// <summary>The plug-in's shadows, on while Enabled; each change of Enabled is logged.</summary>
    public sealed class JalvizoShadowsController : MonoBehaviour
    {
        public static bool Enabled = true;
        private bool? _aplicado;
        public JalvizoShadowsController(IntPtr p) : base(p) { }

        public void Update()
        {
            if (_aplicado == Enabled) return;
            _aplicado = Enabled;
            LightingInjectPlugin.L.LogInfo($"sombras do Lighting Inject {(Enabled ? "ligadas" : "desligadas")}");
        }
    }
}

namespace EEO
{
    [BepInPlugin("com.jalvizo.fm27.eeo", "Enhanced Environment Overhaul", "0.9.0")]
    public sealed class EeoPlugin : BasePlugin
    {
        internal static ManualLogSource L = null!;
        public override void Load() => L = Log;
    }
}

namespace EEO.Systems
{
    public static class SkyController { public static bool Install = true, DriveClouds = true, DriveCloudShadows = true; }
    public static class MoonCycle { public static bool DriveMoon = true; }
    public static class SunCycle { public static bool DriveSun = true, DriveAmbient = true; }
    public static class FogController { public static bool DriveFog = true; }
    public static class BeamController { public static bool DriveBeams = true; }
    public static class LightBudget { public static bool CullAreaLights = true, CullNonPitchLights = true; }
    public static class RainController { public static bool DriveRain = true, DriveRainLight = true; }
    public static class PuddleController { public static bool DrivePuddles = true; }
    public static class SplashController { public static bool DriveSplashes = true; }
    public static class PlayerSplashController { public static bool DrivePlayerSplashes = true; }
    public static class SurfaceController { public static bool DriveWetness = true; }
    public static class ShaderTakeover { public static bool AutoSwap = true, AutoSwapBall = true; }

    public static class FloodlightController
    {
        public static bool DriveFloods = true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnsurePipelineShadowSupport() => EEO.EeoPlugin.L.LogInfo("FloodlightController.EnsurePipelineShadowSupport");
    }
}

namespace EEO.Game
{
    public static class FMWeatherReader { public static bool SuppressFMWeather = true; }
}
