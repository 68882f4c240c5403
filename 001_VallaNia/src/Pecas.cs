/*
 * Replaces the seating piece the game's stadium builder picks for each stand with the piece named
 * in the stadium's recipe. Instalar adds two prefixes. The one on EvaluateStandForSide records
 * every piece the game passes in, then writes the recipe's piece into the stand data's override,
 * loading that piece by key if it is not held yet. The one on GetBestStand works out which of the
 * eight stands it is being asked about and returns the recipe's piece instead of the game's
 * choice. All paths share the static, case-insensitive name-to-piece cache PorNome, which
 * GuardarLista can also refill from a whole list. PrepararCatalogo must fill the name-to-GUID map
 * before Pedir or Buscar can fall back to GUIDs, and every hook catches and logs its own
 * exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BepInEx.Logging;
using FM.Graphics.StadiumBuilder;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Core;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace VallaNia;

/// <summary>
/// Troca a <em>peça</em> de um stand. Há dois ganchos no StadiumBuilder: GetBestStand (peça por tribuna)
/// e EvaluateStandForSide, onde a peça pedida pela receita vai em standData._StandOverride_k__BackingField,
/// como faz o Estadio Studio.
///
/// O catálogo nome -> GUID vem do stand_catalog.json embutido no DLL do RSE; as peças que o jogo oferece
/// (ou entrega no OnStandsLoaded) são guardadas por nome, e as que faltam são carregadas pela chave.
/// </summary>
internal static class Pecas
{
    /// <summary>
    /// Keyed by the Unity object name, case-insensitively. It is filled from three places: pieces
    /// seen in EvaluateStandForSide, the list given to GuardarLista, and successful loads in
    /// Carregar, which store the result under the recipe's name.
    /// </summary>
    private static readonly Dictionary<string, StandScriptableObject> PorNome =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>nomes das peças do catálogo do RSE -> GUID do Addressables.</summary>
    private static readonly Dictionary<string, string> GuidPorNome =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>operações de carga já pedidas (uma por peça), pra não pedir a mesma duas vezes.</summary>
    private static readonly Dictionary<string, AsyncOperationHandle<StandScriptableObject>> Pedidos =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One-time log keys. A prefix such as "sem-guid:", "viu:" or "ok:" lets one set suppress
    /// several kinds of repeated message.
    /// </summary>
    private static readonly HashSet<string> Avisados = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names that Buscar has already tried to load. A name is added before the attempt and stays
    /// only if the load failed, so a failed name gets one attempt; a loaded one can be loaded
    /// again once GuardarLista has emptied the cache.
    /// </summary>
    private static readonly HashSet<string> Falhas = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set by GuardarLista, and true only when the last list it read held at least one named piece.
    /// </summary>
    internal static bool CatalogoChegou;
    /// <summary>
    /// Counts EvaluateStandForSide calls so that only a sample of them is logged.
    /// </summary>
    private static int _avaliacoes;

    /// <summary>
    /// If GetBestStand is not found, the method returns before looking for EvaluateStandForSide, so
    /// neither hook is installed.
    /// </summary>
    public static void Instalar(Harmony h)
    {
        var tipo = typeof(StadiumBuilder);
        // GetBestStand(StandAttributes, StandScriptableObject) -> StandScriptableObject
        var alvo = AccessTools.Method(tipo, "GetBestStand",
            new[] { typeof(StadiumBuilder.StandAttributes), typeof(StandScriptableObject) });
        if (alvo == null) { Plugin.L.LogError("GetBestStand não existe: peças por tribuna desligadas"); return; }
        h.Patch(alvo, prefix: new HarmonyMethod(typeof(Pecas), nameof(Escolher)));
        Plugin.L.LogInfo("gancho em GetBestStand (peça por tribuna; OnStandsLoaded fica sem gancho)");

        // Found by name and a parameter count of 7 rather than by exact types. The prefix declares
        // only sso, standType and standData, which Harmony binds by name to the original's
        // parameters.
        var aval = tipo.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == "EvaluateStandForSide" && m.GetParameters().Length == 7);
        if (aval == null) { Plugin.L.LogError("EvaluateStandForSide(7) não existe: StandOverride desligado"); return; }
        h.Patch(aval, prefix: new HarmonyMethod(typeof(Pecas), nameof(AntesDeAvaliar)));
        Plugin.L.LogInfo("gancho em EvaluateStandForSide (StandOverride, como o Estadio Studio)");
    }

    /// <summary>
    /// Monta o catálogo SEM depender do jogo: lê os GUIDs do catálogo que o RSE embutiu no DLL
    /// (stand_catalog.json).
    /// </summary>
    public static void PrepararCatalogo()
    {
        // Failures are only logged. GuidPorNome stays empty, so a later call retries because
        // LerGuids returns early only once the map has entries.
        try { LerGuids(); }
        catch (System.Exception e) { Plugin.L.LogError($"Pecas.PrepararCatalogo: {e.Message}"); }
    }

    /// <summary>Pede cada peça que a receita usa.</summary>
    public static void Pedir(Receita r)
    {
        // A recipe with no slot table requests nothing. Names are trimmed and blank ones skipped,
        // so whitespace around a piece name in the recipe does not matter.
        if (r?.Config?.Stands?.Slots == null) return;
        foreach (var t in r.Config.Stands.Slots.Values)
        {
            var nome = t?.Peca?.Trim();
            if (!string.IsNullOrEmpty(nome)) PedirUma(nome);
        }
    }

    private static void PedirUma(string nome)
    {
        // Skips a name that already has a request in flight or is already cached, so repeated
        // recipes never start a second load.
        if (Pedidos.ContainsKey(nome) || PorNome.ContainsKey(nome)) return;
        // A name missing from the GUID map is warned about once per name and never requested.
        if (!GuidPorNome.TryGetValue(nome, out var guid))
        {
            if (Avisados.Add("sem-guid:" + nome))
                Plugin.L.LogWarning($"peça '{nome}' sem GUID no catálogo do RSE");
            return;
        }
        // operação assíncrona, sem WaitForCompletion
        var op = Addressables.LoadAssetAsync<StandScriptableObject>((Il2CppSystem.String)guid);
        // The handle is stored at once, even though the load is still running, which is what makes
        // the check above see the name as requested.
        Pedidos[nome] = op;
        Plugin.L.LogInfo($"pedindo peça {nome}");
    }

    /// <summary>lê o stand_catalog.json embutido no DLL do RSE e fica com nome -> GUID.</summary>
    private static void LerGuids()
    {
        // Runs its work only while the map is empty; once filled it is never reread.
        if (GuidPorNome.Count > 0) return;
        // Tries the .dat file under the plugin folder first. Only if that file is missing does it
        // try the DLL path two folders up.
        var dll = Path.Combine(Plugin.Pasta, "atmosfera", "TaoAtmosfera.dat");
        if (!File.Exists(dll))
            dll = Path.GetFullPath(Path.Combine(Plugin.Pasta, "..", "..",
                "plugins_off", "FM27StadiumMod", "FM27StadiumMod.dll"));
        if (!File.Exists(dll)) { Plugin.L.LogWarning($"catálogo do RSE ausente: {dll}"); return; }

        // The file is loaded as an assembly only to read its embedded stand_catalog.json resource.
        using var s = Assembly.LoadFile(dll).GetManifestResourceStream("stand_catalog.json");
        if (s == null) { Plugin.L.LogWarning("stand_catalog.json não está no DLL do RSE"); return; }
        using var r = new StreamReader(s);
        // A JSON document that is literally null yields an empty list. Entries with an empty n or
        // g are skipped, and for a duplicate n the last entry wins.
        var itens = JsonSerializer.Deserialize<List<ItemCatalogo>>(r.ReadToEnd()) ?? new();
        foreach (var it in itens)
            if (!string.IsNullOrEmpty(it?.n) && !string.IsNullOrEmpty(it.g))
                GuidPorNome[it.n] = it.g;
        Plugin.L.LogInfo($"GUIDs do catálogo FM27: {GuidPorNome.Count}");
    }

    /// <summary>
    /// Property names n and g must match the JSON keys exactly, because the serializer is used with
    /// its default case-sensitive options.
    /// </summary>
    private sealed class ItemCatalogo
    {
        public string n { get; set; }
        public string g { get; set; }
    }

    /// <summary>
    /// Gancho no EvaluateStandForSide (o mesmo que o Estadio Studio usa para o StandOverride):
    /// aqui standData._StandOverride_k__BackingField recebe a peça que a receita pede para o tipo de tribuna.
    /// Retorno: <see langword="void"/> — Harmony chama com (instancia, sso, standType, standData).
    /// </summary>
    public static void AntesDeAvaliar(StadiumBuilder __instance, StandScriptableObject sso,
        StandType standType, StadiumBuilder.StandAttributes standData)
    {
        try
        {
            _avaliacoes++;
            // Logs calls 1 to 40, then only every fiftieth: calls 41 to 49 are silent, 50 is
            // logged, 51 to 99 are silent, 100 is logged.
            if (_avaliacoes <= 40 || _avaliacoes % 50 == 0)
                Diag.Passo($"EvaluateStandForSide #{_avaliacoes}: tipo={(int)standType} " +
                    $"peça='{sso?.name}' standData={(standData == null ? "nulo" : "ok")}");
            // cataloga por nome a peça que o jogo oferece
            if (sso != null && !string.IsNullOrEmpty(sso.name))
            {
                // Recording the game's piece happens before the standData check, so pieces are
                // catalogued even on calls where no override can be set.
                PorNome[sso.name] = sso;
                if (Avisados.Add("viu:" + sso.name))
                    Plugin.L.LogInfo($"jogo ofereceu {sso.name}");
            }
            if (standData == null) return;

            // a receita do estádio em montagem (ou do último estádio visto)
            var estadio = __instance != null && __instance.StadiumID != 0
                ? __instance.StadiumID : Ganchos.UltimoEstadio;
            // The builder's own stadium ID is used unless the instance is missing or has ID 0, in
            // which case Ganchos.UltimoEstadio is used. Receitas.Para, with capacity 0 when there
            // is no instance, is tried only when Montada gives null.
            var r = Receitas.Montada(estadio)
                ?? Receitas.Para(estadio, __instance != null ? __instance.StadiumCapacity : 0);
            // Stand types are matched by their integer value, so type 1 takes the piece from the
            // left slot, or from right if left is empty.
            var peca = PecaDoTipo(r, (int)standType);
            if (string.IsNullOrEmpty(peca)) return;
            Diag.Passo($"EvaluateStandForSide: receita pede peça '{peca}' para o tipo {(int)standType}");
            // Unlike Escolher, this path can load a missing piece by key, blocking until the load
            // finishes.
            var alvo = Buscar(peca);
            if (alvo == null) return;

            // Writes the backing field directly, which sets StandOverride on the stand data before
            // the original method evaluates it.
            standData._StandOverride_k__BackingField = alvo;
            // Logged once per stadium and stand type pair.
            if (Avisados.Add("ok:" + estadio + ":" + (int)standType))
                Plugin.L.LogInfo($"StandOverride tipo {(int)standType}: {alvo.name}");
        }
        catch (Exception e) { Plugin.L.LogError($"Pecas.AntesDeAvaliar: {e}"); }
    }

    /// <summary>a peça oferecida pelo jogo, ou a carregada pela chave como segunda tentativa.</summary>
    private static StandScriptableObject Buscar(string nome)
    {
        // A cached entry that is null is treated as missing.
        if (PorNome.TryGetValue(nome, out var so) && so != null) return so;
        // Any name that already failed returns null right away. A name that loaded earlier is
        // answered by the cache above, or loaded again if GuardarLista emptied the cache.
        if (!Falhas.Add(nome)) return null;                    // já tentamos
        // The recipe's name is tried as a key first, and the catalogue GUID only if that gives
        // nothing.
        so = Carregar(nome, nome);                             // pelo nome
        if (so == null && GuidPorNome.TryGetValue(nome, out var guid))
            so = Carregar(nome, guid);                         // pelo GUID do catálogo
        if (so == null) Plugin.L.LogWarning($"peça '{nome}' não carregou nem pelo nome nem pelo GUID");
        else Falhas.Remove(nome);                              // carregou: não é falha
        return so;
    }

    /// <summary>Carrega a StandScriptableObject pela chave (nome ou GUID do catálogo).</summary>
    private static StandScriptableObject Carregar(string nome, string chave)
    {
        try
        {
            Diag.Passo($"Addressables: carregando peça '{nome}' pela chave '{chave}'");
            var op = Addressables.LoadAssetAsync<StandScriptableObject>((Il2CppSystem.String)chave);
            // Waits only when the operation has not already finished, for example when the asset
            // was loaded before.
            if (!op.IsDone)
            {
                Diag.Passo("Addressables: WaitForCompletion (bloqueia a thread principal)");
                op.WaitForCompletion();
            }
            // Both success and a non-null result are required. The cache entry uses the recipe's
            // name, not the asset's name, so the next Buscar with the same name hits PorNome.
            if (op.Status == AsyncOperationStatus.Succeeded && op.Result != null)
            {
                PorNome[nome] = op.Result;
                Plugin.L.LogInfo($"peça {nome} carregada pela chave '{chave}'");
                return op.Result;
            }
            Plugin.L.LogWarning($"peça {nome} chave '{chave}': {op.Status} {op.OperationException?.Message}");
            Addressables.Release(op);                          // a carga que falhou não fica presa
        }
        catch (Exception e) { Plugin.L.LogWarning($"peça {nome} chave '{chave}': {e.Message}"); }
        return null;
    }

    /// <summary>peça do tipo de tribuna (0 = top/bottom, 1 = left/right, 2 = cantos).</summary>
    private static string PecaDoTipo(Receita r, int tipo)
    {
        // Example: for tipo 2 with topLeft blank and topRight set to " X ", the loop skips topLeft
        // and returns "X". Any type other than 0, 1 or 2 checks no slots and returns null.
        if (r?.Config?.Stands?.Slots == null) return null;
        var nomes = tipo switch
        {
            0 => new[] { "top", "bottom" },
            1 => new[] { "left", "right" },
            2 => new[] { "topLeft", "topRight", "bottomLeft", "bottomRight" },
            _ => Array.Empty<string>()
        };
        foreach (var n in nomes)
            if (r.Config.Stands.Slots.TryGetValue(n, out var t) && !string.IsNullOrWhiteSpace(t?.Peca))
                return t.Peca.Trim();
        return null;
    }

    /// <summary>
    /// Recebe o ResourceHandle&lt;IList&lt;StandScriptableObject&gt;&gt; do OnStandsLoaded, com as peças do
    /// catálogo do jogo, e guarda cada uma por nome.
    /// </summary>
    public static void GuardarLista(ResourceHandle<Il2CppSystem.Collections.Generic.IList<StandScriptableObject>> handle)
    {
        try
        {
            // A handle that is invalid or still running is ignored and leaves the cache as it is.
            if (!handle.IsValid || !handle.IsCompleted) return;
            object bruto = handle.Result;
            if (bruto == null) return;
            // The cache is emptied before the list is read, so it holds only what this list
            // supplies; pieces loaded earlier by key are loaded again by Buscar when asked for.
            PorNome.Clear();
            // The common case reads a native List by index. Any other result type goes through
            // reflection.
            if (bruto is Il2CppSystem.Collections.Generic.List<StandScriptableObject> l)
            {
                for (int i = 0; i < l.Count; i++) Guardar(l[i]);
            }
            else if (!GuardarPorReflexo(bruto)) return;
            CatalogoChegou = PorNome.Count > 0;
            Diag.Passo($"OnStandsLoaded: lista com {PorNome.Count} peça(s)");
            Plugin.L.LogInfo($"catálogo do jogo: {PorNome.Count} peça(s)");
        }
        catch (Exception e) { Plugin.L.LogError($"Pecas.GuardarLista: {e}"); }
    }

    private static void Guardar(StandScriptableObject so)
    {
        if (so == null || string.IsNullOrEmpty(so.name)) return;
        PorNome[so.name] = so;
    }

    /// <summary>
    /// Quando o .Result não é uma List, a lista é lida por reflexão (Count + indexador), guardando cada
    /// item que for StandScriptableObject.
    /// </summary>
    private static bool GuardarPorReflexo(object bruto)
    {
        // Uses only a Count property and the indexer's get_Item accessor, so any list-like type
        // with those members works.
        var tipo = bruto.GetType();
        var count = tipo.GetProperty("Count");
        var item = tipo.GetMethod("get_Item", new[] { typeof(int) });
        if (count == null || item == null)
        {
            Plugin.L.LogWarning($"lista de peças é {tipo.Name}, sem Count/get_Item");
            return false;
        }
        int n = (int)count.GetValue(bruto);
        for (int i = 0; i < n; i++)
            Guardar(item.Invoke(bruto, new object[] { i }) as StandScriptableObject);
        return true;
    }

    /// <summary>
    /// Gancho no GetBestStand: troca a peça pela que a receita do estádio pede para esta tribuna
    /// (o slot sai da comparação do StandAttributes com os campos do StadiumBuilder).
    /// </summary>
    public static bool Escolher(StadiumBuilder __instance, StadiumBuilder.StandAttributes stand,
        ref StandScriptableObject __result)
    {
        try
        {
            // A null slot means the stand is not one of the builder's eight fields, and the
            // original method then runs untouched.
            var slot = Slot(__instance, stand);
            Diag.Passo("GetBestStand: tribuna=" + (slot ?? "?"));
            if (slot == null) return true;

            int estadio = __instance.StadiumID;
            var r = Receitas.Montada(estadio) ?? Receitas.Para(estadio, __instance.StadiumCapacity);
            if (r?.Config?.Stands?.Slots == null
                || !r.Config.Stands.Slots.TryGetValue(slot, out var tribuna)) return true;
            var peca = tribuna?.Peca?.Trim();
            if (string.IsNullOrEmpty(peca)) return true;

            // This hook only reads the cache and never loads, so a piece not yet offered or loaded
            // leaves the game's choice in place.
            if (!PorNome.TryGetValue(peca, out var so) || so == null)
            {
                Plugin.L.LogWarning($"tribuna {slot}: peça '{peca}' ausente no catálogo ({PorNome.Count} nomes)");
                return true;
            }
            // Returning false after setting __result skips the original GetBestStand, so the
            // recipe's piece is used as-is. Every other path returns true, and the game chooses.
            __result = so;
            Plugin.L.LogInfo($"tribuna {slot}: {so.name}");
            return false;
        }
        catch (Exception e) { Plugin.L.LogError($"Pecas.Escolher: {e}"); return true; }
    }

    /// <summary>qual tribuna do estádio é esta? Compara o StandAttributes com os campos do StadiumBuilder.</summary>
    private static string Slot(StadiumBuilder b, StadiumBuilder.StandAttributes s)
    {
        if (s == null) return null;
        // Compares native pointers rather than managed references, because the same native object
        // can be reached through different wrapper instances.
        var p = s.Pointer;
        if (Igual(b.m_topStand, p)) return "top";
        if (Igual(b.m_bottomStand, p)) return "bottom";
        if (Igual(b.m_leftStand, p)) return "left";
        if (Igual(b.m_rightStand, p)) return "right";
        if (Igual(b.m_topLeftStand, p)) return "topLeft";
        if (Igual(b.m_topRightStand, p)) return "topRight";
        if (Igual(b.m_bottomLeftStand, p)) return "bottomLeft";
        if (Igual(b.m_bottomRightStand, p)) return "bottomRight";
        return null;
    }

    /// <summary>
    /// A null field never matches, so an unset stand field is simply passed over.
    /// </summary>
    private static bool Igual(StadiumBuilder.StandAttributes a, nint p) =>
        a != null && a.Pointer == p;
}
