/*
 * Keeps a third-party lighting and weather suite out of matches in this mod's own stadiums. On
 * load it snapshots the game's pipeline asset, reads the suite's static bool toggles by reflection
 * and puts Harmony prefixes on some of its methods. When a scene with the match controller at its
 * root loads, it saves sky and fog and turns the toggles off until Decidir names the stadium. For
 * an own stadium the toggles stay off and pipeline, sky and fog are put back; otherwise the
 * toggles return to their saved values. Unloading that same scene ends the match and restores the
 * toggles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace VallaNia
{
    /// <summary>
    /// Um estádio com os arquivos do Tao e os mods do Jalvizo por cima: as partes do Jalvizo
    /// não servem a um estádio que não é dele.
    /// Por isso o barco vigia a cena da partida (a MatchPlaybackController) e, se a
    /// partida for de um estádio com os arquivos do Tao, desliga os interruptores e
    /// bloqueia os métodos do Jalvizo até sair da cena. Fora disso os mods do Jalvizo
    /// seguem normais.
    /// </summary>
    internal static class CercaJalvizo
    {
        // desligada, a cerca não faz nada e os mods do Jalvizo rodam do jeito de antes
        internal static bool Ativa;
        /// <summary>
        /// Read only by Instalar: when false it returns first, so no hook, snapshot or scene
        /// listener is ever set up.
        /// </summary>
        internal static bool Ligado = true;

        /// <summary>
        /// Each entry is a full type name plus a static bool field after the last dot; it goes to
        /// whichever plugin's prefix it starts with.
        /// </summary>
        private static readonly string[] Chaves =
        {
            // interruptores dos mods do Jalvizo que viram o mundo do avesso em estádio alheio
            "EEO.Systems.SkyController.Install",
            "EEO.Systems.SkyController.DriveClouds",
            "EEO.Systems.SkyController.DriveCloudShadows",
            "EEO.Systems.MoonCycle.DriveMoon",
            "EEO.Systems.SunCycle.DriveSun",
            "EEO.Systems.SunCycle.DriveAmbient",
            "EEO.Systems.FogController.DriveFog",
            "EEO.Systems.FloodlightController.DriveFloods",
            "EEO.Systems.BeamController.DriveBeams",
            "EEO.Systems.LightBudget.CullAreaLights",
            "EEO.Systems.LightBudget.CullNonPitchLights",
            "EEO.Systems.RainController.DriveRain",
            "EEO.Systems.RainController.DriveRainLight",
            "EEO.Systems.PuddleController.DrivePuddles",
            "EEO.Systems.SplashController.DriveSplashes",
            "EEO.Systems.PlayerSplashController.DrivePlayerSplashes",
            "EEO.Systems.SurfaceController.DriveWetness",
            "EEO.Systems.ShaderTakeover.AutoSwap",
            "EEO.Systems.ShaderTakeover.AutoSwapBall",
            "EEO.Game.FMWeatherReader.SuppressFMWeather",
            "LightingInject.JalvizoShadowsController.Enabled",
        };

        /// <summary>
        /// Plugin id and the namespace prefix its names start with; Ganchar looks up Bloqueados,
        /// FM27Path and Chaves entries with that prefix only in that plugin's assembly.
        /// </summary>
        private static readonly (string plugin, string prefixo)[] Plugins =
        {
            ("com.jalvizo.fm26.stadiuminjection", "StadiumInjection."),
            ("com.jalvizo.fm26.lightinginject", "LightingInject."),
            ("com.jalvizo.fm27.eeo", "EEO."),
        };

        /// <summary>
        /// Type name and method split at the last dot; a '+' marks a nested type, as
        /// Assembly.GetType expects.
        /// </summary>
        private static readonly string[] Bloqueados =
        {
            // métodos dos mods do Jalvizo que não rodam enquanto a cerca estiver ativa
            "StadiumInjection.StadiumLoader.EnableCornerFlags",
            "StadiumInjection.StadiumLoader.EnableAdboards",
            "LightingInject.LightingInjectPlugin.ApplyShadowDistance",
            "LightingInject.LightingInjectPlugin.ApplyShadowResolution",
            "LightingInject.LightingInjectPlugin.ApplyShadowCascades",
            "LightingInject.LightingInjectPlugin.ApplyCascadeSplits",
            "LightingInject.LightingInjectPlugin.ApplyCascadeBorder",
            "LightingInject.LightingInjectPlugin+SkyboxController.Update",
            "LightingInject.LightingInjectPlugin+LightingToggleController.Update",
            "LightingInject.CloudController.Update",
            "LightingInject.StadiumShaderUpgrader.WalkAndSwapAll",
            "EEO.Systems.FloodlightController.EnsurePipelineShadowSupport",
        };

        /// <summary>
        /// Gets AntesFM27Path as its prefix instead of Bloquear, and that prefix does not look at
        /// Ativa, so it acts in every match and outside them.
        /// </summary>
        private const string FM27Path = "StadiumInjection.StadiumInjectionPlugin.ApplyFM27RenderPathOverrides";
        /// <summary>
        /// Shader name that marks a skybox material as the suite's own.
        /// </summary>
        private const string ShaderDoCeuEeo = "Custom/AEESky";

        /// <summary>
        /// Set by Instalar before the first Ganchar; Gancho patches through it, so no hooking can
        /// happen before Instalar.
        /// </summary>
        private static Harmony _h;
        /// <summary>
        /// Plugin ids already handled; once its Count equals Plugins.Length, Ganchar returns at
        /// once.
        /// </summary>
        private static readonly HashSet<string> _prontos = new();
        private static readonly List<FieldInfo> _chaves = new();       // uma chave que se acha depois entra na cerca também
        /// <summary>
        /// The value each toggle had before the fence turned it off; filled once per activation,
        /// written back and emptied by Desligar.
        /// </summary>
        private static readonly Dictionary<FieldInfo, bool> _antes = new();

        /// <summary>
        /// Handle of the loaded match scene, so only its unload ends the match; -1 while there is
        /// none.
        /// </summary>
        private static int _cenaPartida = -1;
        private static bool _emPartida;
        private static int _decidido;            // estádio da partida já decidido: a decisão só é anunciada uma vez
        private static bool _temCena;            // estado da cena guardado
        private static Material _ceu;            // o EEO pôs o céu em runtime; a cena de cada estádio tem o seu
        private static bool _neblina;
        private static Color _corNeblina;
        private static FogMode _modoNeblina;
        private static float _densidade;

        /// <summary>
        /// Chamada no Load do barco: lê o URP do jogo, põe os ganchos nos mods do Jalvizo
        /// já carregados e passa a ouvir a troca de cena.
        /// </summary>
        public static void Instalar(Harmony h)
        {
            // Turned off in config: nothing below runs, and Decidir stays a no-op because
            // _emPartida never becomes true.
            if (!Ligado)
            {
                Plugin.L.LogInfo(
                    "cerca do Jalvizo desligada (BepInEx/config/tao.stadiummod.cfg, Compatibilidade.CercaZeca)");
                return;
            }
            _h = h;
            // The snapshot taken here is what Urp.Devolver later writes back.
            Urp.Ler();
            Ganchar();
            try
            {
                // Each handler goes through a managed Action first so the interop layer can turn
                // it into the Unity delegate type; if this fails, the hooks placed just above stay
                // in place.
                SceneManager.sceneLoaded += (UnityAction<Scene, LoadSceneMode>)(Action<Scene, LoadSceneMode>)AoCarregar;
                SceneManager.sceneUnloaded += (UnityAction<Scene>)(Action<Scene>)AoDescarregar;
            }
            catch (Exception e) { Plugin.L.LogWarning($"cerca do Jalvizo: não consegui ouvir a troca de cena ({e.Message})"); }
        }

        /// <summary>
        /// O estádio da partida mudou: anuncia a decisão e desliga ou religa os
        /// mods do Jalvizo.
        /// </summary>
        public static void Decidir(int estadio, bool nossa)
        {
            // Calls before a match scene has loaded or after it has unloaded change nothing.
            if (!_emPartida) { return; }
            try
            {
                // Own stadium: toggles off, then pipeline values, then the sky and fog saved at
                // scene load.
                if (nossa)
                {
                    Ligar();
                    Urp.Devolver();
                    DevolverCena();
                }
                else { Desligar(); }
                // Logs only when the stadium changes: Decidir(12, true) twice logs once; nothing
                // is logged if no suite plugin was found.
                if (_decidido != estadio && _prontos.Count > 0)
                {
                    Plugin.L.LogInfo(nossa
                        ? $"cerca do Jalvizo: estádio {estadio} é do Tao; nada do {string.Join(", ", _prontos)} entra nele"
                        : $"cerca do Jalvizo: estádio {estadio} não é do Tao; os mods do Jalvizo seguem normais");
                }
                _decidido = estadio;
            }
            catch (Exception e) { Plugin.L.LogWarning($"cerca do Jalvizo: {e.Message}"); }
        }

        private static void AoCarregar(Scene cena, LoadSceneMode modo)
        {
            try
            {
                // Run again on every scene load so a plugin that loaded after this one still gets
                // hooked.
                Ganchar();                                            // o mod pode ter carregado depois do barco
                // With no suite plugin present there is nothing to fence, so the match is not
                // tracked at all.
                if (_prontos.Count == 0 || !EhPartida(cena)) { return; }
                _emPartida = true;
                _cenaPartida = (int)cena.handle;
                // Zero means no stadium decided yet, so the first Decidir of the match always
                // logs.
                _decidido = 0;
                // Sky and fog are saved here, before the stadium is known, so DevolverCena has
                // something to restore.
                GuardarCena();
                // The toggles go off until the stadium is known; Decidir with nossa false turns
                // them back on.
                Ligar();
                Diag.Passo("cerca do Jalvizo: cena da partida carregou; Jalvizo em espera até saber o estádio");
            }
            catch (Exception e) { Plugin.L.LogWarning($"cerca do Jalvizo (carga de cena): {e.Message}"); }
        }

        private static void AoDescarregar(Scene cena)
        {
            try
            {
                // Unloads of any other scene leave the match state alone.
                if (!_emPartida || cena.handle != (SceneHandle)_cenaPartida) { return; }
                _emPartida = false;
                _cenaPartida = -1;
                _decidido = 0;
                // Cleared so DevolverCena does nothing until the next match scene saves again.
                _temCena = false;
                _ceu = null;
                Desligar();
            }
            catch (Exception e) { Plugin.L.LogWarning($"cerca do Jalvizo (fim da partida): {e.Message}"); }
        }

        /// <summary>
        /// Cena da partida: tem a MatchPlaybackController na raiz
        /// </summary>
        private static bool EhPartida(Scene cena)
        {
            // Only root objects are checked, by exact name.
            foreach (var raiz in cena.GetRootGameObjects())
            {
                if (raiz != null && raiz.name == "MatchPlaybackController") { return true; }
            }
            return false;
        }

        /// <summary>
        /// Prefix do renderPath do StadiumInjection: o "Reveal" segue normal; nos outros
        /// o sistema de luz do URP volta e o método original não roda.
        /// </summary>
        private static bool AntesFM27Path(string __0)
        {
            try
            {
                // Returning true lets the original method run; false skips it, after the
                // pipeline's light probe system and drawer mode have been put back.
                if (__0 == "Reveal") { return true; }
                Urp.DevolverLuz();
                return false;
            }
            catch (Exception e)
            {
                // On an error the original method runs as usual.
                Plugin.L.LogWarning($"cerca do Jalvizo ([FM27Path] {__0}): {e.Message}");
                return true;
            }
        }

        /// <summary>
        /// Põe os ganchos e acha as chaves dos mods do Jalvizo que já carregaram.
        /// Um mod que ainda não está lá fica para a chamada seguinte.
        /// </summary>
        private static void Ganchar()
        {
            if (_prontos.Count == Plugins.Length) { return; }
            foreach (var (plugin, prefixo) in Plugins)
            {
                // A plugin that is unknown or not yet instantiated is skipped and retried on the
                // next scene load.
                if (_prontos.Contains(plugin)
                    || !IL2CPPChainloader.Instance.Plugins.TryGetValue(plugin, out var info)
                    || info.Instance == null) { continue; }
                // Marked before any lookup, so a plugin whose names are missing is handled and
                // logged only once.
                _prontos.Add(plugin);
                var asm = info.Instance.GetType().Assembly;
                var faltam = new List<string>();
                int ganchos = 0;
                int chaves = 0;
                foreach (var nome in Bloqueados.Where(n => n.StartsWith(prefixo)))
                {
                    // Each method is patched with Bloquear, so while Ativa is true its body does
                    // not run.
                    if (Gancho(asm, nome, nameof(Bloquear))) { ganchos++; }
                    else { faltam.Add(nome); }
                }
                if (FM27Path.StartsWith(prefixo))
                {
                    if (Gancho(asm, FM27Path, nameof(AntesFM27Path))) { ganchos++; }
                    else { faltam.Add(FM27Path); }
                }
                foreach (var chave in Chaves.Where(n => n.StartsWith(prefixo)))
                {
                    // "A.B.C.Campo" splits into type "A.B.C" and field "Campo".
                    int ponto = chave.LastIndexOf('.');
                    var campo = asm.GetType(chave.Substring(0, ponto))?.GetField(chave.Substring(ponto + 1),
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    // A missing field or one that is not bool is only reported, never touched.
                    if (campo == null || campo.FieldType != typeof(bool))
                    {
                        faltam.Add(chave);
                        continue;
                    }
                    _chaves.Add(campo);
                    // A plugin that loads mid-match while the fence is active gets its toggle
                    // saved and switched off right away, so Desligar restores it too.
                    if (Ativa)
                    {
                        _antes[campo] = (bool)campo.GetValue(null);
                        campo.SetValue(null, false);
                    }
                    chaves++;
                }
                // One line per plugin, listing every name that could not be found.
                Plugin.L.LogInfo(
                    $"cerca do Jalvizo: {info.Metadata.Name} {info.Metadata.Version}: {ganchos} gancho(s), {chaves} chave(s)"
                    + (faltam.Count == 0 ? "" : "; não achei " + string.Join(", ", faltam)));
            }
        }

        /// <summary>Põe o Prefix da cerca no método nomeado; um método que falta devolve false</summary>
        private static bool Gancho(Assembly asm, string nome, string prefixo)
        {
            try
            {
                // Same split as the toggles: type before the last dot, method name after it.
                int ponto = nome.LastIndexOf('.');
                var tipo = asm.GetType(nome.Substring(0, ponto));
                var metodo = tipo == null ? null : AccessTools.Method(tipo, nome.Substring(ponto + 1));
                if (metodo == null) { return false; }
                // Here prefixo is the name of a static method in this class used as the Harmony
                // prefix, not a namespace prefix.
                _h.Patch(metodo, new HarmonyMethod(typeof(CercaJalvizo), prefixo));
                return true;
            }
            catch (Exception e)
            {
                // A failed patch counts as missing, and the other names still get tried.
                Plugin.L.LogWarning($"cerca do Jalvizo: gancho em {nome} falhou: {e.Message}");
                return false;
            }
        }

        /// <summary>Vira os interruptores de desligado e anota o estado de antes (uma vez)</summary>
        private static void Ligar()
        {
            // Only the first call of an activation records values: scene load calls Ligar and
            // Decidir calls it again, but _antes keeps the values from before the load.
            foreach (var c in _chaves)
            {
                if (!Ativa) { _antes[c] = (bool)c.GetValue(null); }
                c.SetValue(null, false);
            }
            Ativa = true;
        }

        private static void Desligar()
        {
            // Running twice is harmless; once inactive there is nothing to restore.
            if (!Ativa) { return; }
            foreach (var (c, antes) in _antes) { c.SetValue(null, antes); }
            _antes.Clear();
            Ativa = false;
        }

        /// <summary>É nisso que o Harmony aponta: o original não roda enquanto a cerca estiver ativa</summary>
        private static bool Bloquear() => !Ativa;

        private static void GuardarCena()
        {
            // If the sky is already the suite's material, null is stored so it is never restored
            // as the scene's own sky.
            var ceu = RenderSettings.skybox;                          // o EEO põe a céu dele em runtime
            _ceu = ceu != null && ceu.shader != null && ceu.shader.name == ShaderDoCeuEeo ? null : ceu;
            _neblina = RenderSettings.fog;
            _corNeblina = RenderSettings.fogColor;
            _modoNeblina = RenderSettings.fogMode;
            _densidade = RenderSettings.fogDensity;
            _temCena = true;
            Diag.Passo($"cerca do Jalvizo: céu da cena '{(ceu == null ? "nenhum" : ceu.name)}'" +
                       $"{(_ceu == null && ceu != null ? " (já era o do EEO)" : "")}, neblina={_neblina}");
        }

        private static void DevolverCena()
        {
            if (!_temCena) { return; }
            var ceu = RenderSettings.skybox;
            // Restores only when a scene sky was saved and something else has replaced it.
            if (_ceu != null && ceu != _ceu)
            {
                RenderSettings.skybox = _ceu;
                Plugin.L.LogInfo(
                    $"cerca do Jalvizo: céu da cena devolvido ('{_ceu.name}' no lugar de '{(ceu == null ? "nenhum" : ceu.name)}')");
            }
            else if (_ceu == null && ceu != null && ceu.shader != null && ceu.shader.name == ShaderDoCeuEeo)
            {
                // o céu do EEO já estava na cena quando ela foi guardada: não há outro para devolver
                Plugin.L.LogWarning("cerca do Jalvizo: o céu do EEO entrou antes da carga da cena; fica nesta partida");
            }
            // Fog is always written back, whatever happened to the sky.
            RenderSettings.fog = _neblina;
            RenderSettings.fogColor = _corNeblina;
            RenderSettings.fogMode = _modoNeblina;
            RenderSettings.fogDensity = _densidade;
        }

        /// <summary>
        /// O URP do jogo como estava no Load: sistema de sondas de luz, GPU resident drawer,
        /// resolução da sombra do sol e sombra das luzes extras, para devolver depois que
        /// os mods do Jalvizo mexerem nele.
        /// </summary>
        private static class Urp
        {
            /// <summary>
            /// False when the asset was missing or unreadable at load; then both restore methods do
            /// nothing.
            /// </summary>
            private static bool _lido;
            private static LightProbeSystem _sondas;
            private static GPUResidentDrawerMode _gpu;
            private static int _resolucao;
            private static bool _sombraExtra;
            private static int _tierAlto;

            public static void Ler()
            {
                try
                {
                    var a = UniversalRenderPipeline.asset;
                    // With no asset at load nothing is stored, and no pipeline value is ever
                    // restored.
                    if (a == null)
                    {
                        Plugin.L.LogWarning("cerca do Jalvizo: URP ainda sem asset no Load; o sistema de luz não será devolvido");
                        return;
                    }
                    // Light probe system and drawer mode are the two values the render path prefix
                    // also restores.
                    _sondas = a.m_LightProbeSystem;
                    _gpu = a.m_GPUResidentDrawerMode;
                    _resolucao = a.mainLightShadowmapResolution;
                    _sombraExtra = a.supportsAdditionalLightShadows;
                    _tierAlto = a.additionalLightsShadowResolutionTierHigh;
                    _lido = true;
                    Diag.Passo($"cerca do Jalvizo: URP do jogo sondas={_sondas} gpuDrawer={_gpu} sombra={_resolucao} extra={_sombraExtra}/{_tierAlto}");
                }
                catch (Exception e) { Plugin.L.LogWarning($"cerca do Jalvizo: não li o URP ({e.Message})"); }
            }

            /// <summary>Só o sistema de sondas e o GPU resident drawer; chamada antes do renderPath</summary>
            public static void DevolverLuz()
            {
                // Called from the render path prefix on every call it blocks, so it stays cheap
                // and never throws on a missing asset.
                if (!_lido) { return; }
                var a = UniversalRenderPipeline.asset;
                if (a == null) { return; }
                // Each value is written only when it differs, so repeated calls leave an unchanged
                // asset alone.
                if (a.m_LightProbeSystem != _sondas) { a.m_LightProbeSystem = _sondas; }
                if (a.m_GPUResidentDrawerMode != _gpu) { a.m_GPUResidentDrawerMode = _gpu; }
            }

            /// <summary>Em partida do Tao: volta tudo, inclusive a resolução da sombra</summary>
            public static void Devolver()
            {
                if (!_lido) { return; }
                try
                {
                    // The light values first, then the shadow settings only this method restores.
                    DevolverLuz();
                    var a = UniversalRenderPipeline.asset;
                    if (a == null) { return; }
                    // Main light shadow resolution, extra light shadow support and the high
                    // resolution tier all go back to the load-time values.
                    if (a.mainLightShadowmapResolution != _resolucao) { a.mainLightShadowmapResolution = _resolucao; }
                    if (a.supportsAdditionalLightShadows != _sombraExtra) { a.supportsAdditionalLightShadows = _sombraExtra; }
                    if (a.additionalLightsShadowResolutionTierHigh != _tierAlto) { a.additionalLightsShadowResolutionTierHigh = _tierAlto; }
                }
                catch (Exception e) { Plugin.L.LogWarning($"cerca do Jalvizo: devolver o URP falhou ({e.Message})"); }
            }
        }
    }
}
