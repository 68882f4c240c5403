/*
 * Reaches the game's bound data store through the binding subsystem, fetched fresh on each access,
 * and exposes text writes, binding, unbinding and node removal over it. Bind calls into native
 * code by invoking a method-info pointer that Ptr reads once by reflection and caches in _ptrs.
 * The path is passed as a pointer-and-length key built on the stack. Each successful bind keeps
 * its callback delegate and an owner object in _live until Unbind or Drop removes them. Callbacks
 * decode values with Text, Id and List, and Clean and StripLinkBlob reduce raw strings to their
 * last readable fragment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Core.Logging.Interpolation;
using FM.Match;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Il2CppInterop.Runtime.Runtime;
using BindModel = SI.Bindable.Bindings;
using TypedValue = SI.Core.TypedValue;

namespace FM27StadiumMod;

// GameData — the mod's read-and-write surface over the game's own bound data
// store: every datum the mod reads or writes is addressed as a path in
// SI.Bindable's store. Bound callbacks are anchored in _live together with an
// owner object so they stay alive until they are unbound.
internal static partial class GameData {
    /// <summary>
    /// Names of static fields on the bindings type that hold native method-info pointers; Ptr reads
    /// them by reflection, so each must match a field name exactly or MissingFieldException is
    /// thrown.
    /// </summary>
    const string BindPtr = "NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_Object_ValueChangedCallback_0";
    const string SetPtr  = "NativeMethodInfoPtr_Set_Public_Key_byref_ReadOnlySpan_1_Char_TypedValue_NodeFlags_SetFlags_0";
    public const string Prefix = "FM27Stadium.";

    static readonly HashSet<string> GameWritable =
        new HashSet<string> { "game.Search.Name" }; // the one game-store path the mod writes

    // ---- Writes -----------------------------------------------------------------

    // Set a string value on a path (null is written as an empty string).
    public static ulong SetText(string path, string text) =>
        Set(path, TypedValue.Create(text ?? ""));

    // Store a value at a path through the store's native Set; returns the node key, or 0 when
    // there is no store or nothing was stored. Only the mod's own subtree (Prefix) and the
    // GameWritable paths may be written: any other path throws.
    public static unsafe ulong Set(string path, TypedValue value) {
        if (!path.StartsWith(Prefix, StringComparison.Ordinal) && !GameWritable.Contains(path))
            throw new InvalidOperationException($"GameData: the mod does not write '{path}'");
        var data = Data;
        if (data == null) return 0;
        // Same key layout as Bind: unmanaged UTF-16 copy of the path, pointer and length on the
        // stack, freed as soon as the native call returns.
        var chars = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(path);
        try {
            byte* keyVar = stackalloc byte[16]; // (ptr, len, 0)
            *(IntPtr*)keyVar = chars;
            *(int*)(keyVar + 8) = path.Length;
            int nodeFlags = 0, setFlags = 0;    // no flags: a plain node, a plain write
            var args = stackalloc void*[4];     // (byref Key, value, NodeFlags, SetFlags)
            args[0] = keyVar;
            args[1] = (void*)IL2CPP.Il2CppObjectBaseToPtrNotNull(value);
            args[2] = &nodeFlags;
            args[3] = &setFlags;
            return Invoke(SetPtr, data, args);
        } finally {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(chars);
        }
    }

    // ---- Reads ------------------------------------------------------------------

    // Live store access — NEVER cache: the client can dispose + recreate the
    // store at runtime.
    public static BindModel Data {
        get {
            // Any exception while fetching the subsystem is reported as null, so callers treat a
            // missing store and a failing lookup alike.
            try { return SI.Core.GameSubsystems.Get<SI.Bindable.BindingSubsystem>(); }
            catch { return null; }
        }
    }

    // Bind a path; the store invokes onValue(TypedValue) with its value and on
    // later changes. Exceptions thrown by onValue are logged. Returns the binding
    // handle, or 0 when there is no store or the bind failed.
    public static unsafe ulong Bind(string path, Action<TypedValue> onValue) {
        var data = Data;
        if (data == null) return 0;
        // The lambda wraps onValue so that a throwing handler is logged with its path and never
        // propagates back into native code; the key argument is ignored.
        var cb = (BindModel.ValueChangedCallback)new Action<BindModel.Key, TypedValue>((key, v) => {
            try { onValue(v); }
            catch (Exception ex) { Plugin.Logger.LogWarning($"GameData '{path}': {ex.Message}"); }
        });
        // owner goes in as the bind's object argument and is kept in _live next to the delegate.
        var owner = new Il2CppSystem.Object(); // stable managed object anchoring the binding
        // The path is copied to unmanaged UTF-16 memory because the key holds a raw character
        // pointer; the finally frees it as soon as the native call returns.
        var chars = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(path);
        try {
            // Key layout passed by reference: the character pointer occupies bytes 0–7 and the
            // character count, in UTF-16 units rather than bytes, occupies bytes 8–11.
            byte* keyVar = stackalloc byte[16]; // (ptr, len, 0)
            *(IntPtr*)keyVar = chars;
            *(int*)(keyVar + 8) = path.Length;

            // il2cpp_runtime_invoke takes an array of argument pointers: the by-ref key goes in as
            // its address, and the two reference arguments as their native object pointers.
            var args = stackalloc void*[3]; // (byref Key, object, callback)
            args[0] = keyVar;
            args[1] = (void*)IL2CPP.Il2CppObjectBaseToPtrNotNull(owner);
            args[2] = (void*)IL2CPP.Il2CppObjectBaseToPtrNotNull(cb);
            var handle = Invoke(BindPtr, data, args);
            // Only a nonzero handle is anchored; on a 0 return, cb and owner are no longer
            // referenced once this method exits.
            if (handle != 0) _live[handle] = (cb, owner);
            return handle;
        } finally {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(chars);
        }
    }

    // Native pointer of the game's live store object (0 if disposed/absent).
    // A pointer change means the client recreated the store.
    public static IntPtr DataPtr {
        // The null-conditional maps an absent store to IntPtr.Zero, and the catch covers a failure
        // while reading Pointer.
        get { try { return Data?.Pointer ?? IntPtr.Zero; } catch { return IntPtr.Zero; } }
    }

    // Drop our reference to a callback-anchoring entry without unbinding.
    public static void Drop(ulong key) => _live.Remove(key);

    // Explicit unbind of a handle obtained from Bind; releases the anchored callback.
    public static void Unbind(ulong key) {
        // Handles unknown to _live are ignored: never bound here, already unbound, or dropped. A
        // second Unbind of the same handle therefore does nothing.
        if (key == 0 || !_live.TryGetValue(key, out var entry)) return;
        try {
            var k = new BindModel.Key(key);
            // The handle is wrapped back into a Key, and the same delegate instance stored at bind
            // time is passed.
            Data?.Unbind(ref k, entry.cb);
        } catch { }
        // The entry is removed even when the native unbind threw or the store was gone, so it
        // never outlives this call.
        _live.Remove(key);
    }

    // Keyed removal of a node from the store.
    public static void Remove(ulong nodeKey) {
        if (nodeKey == 0) return;
        try {
            var k = new BindModel.Key(nodeKey);
            // Failures and a missing store are swallowed, and nothing reports whether the node
            // existed.
            Data?.Remove(ref k);
        } catch { }
    }

    // ---- Il2Cpp internals (runtime-only binding plumbing) -------------------

    static readonly Dictionary<string, IntPtr> _ptrs = new();
    /// <summary>
    /// Maps each bind handle to its delegate and owner, keeping managed references to both while
    /// the native store may still call back.
    /// </summary>
    static readonly Dictionary<ulong, (BindModel.ValueChangedCallback cb, Il2CppSystem.Object owner)> _live = new();

    static unsafe ulong Invoke(string field, BindModel data, void** args) {
        var ptr = Ptr(field);
        IntPtr ex = IntPtr.Zero;
        // ret is a boxed result object; ex receives a native exception pointer, which the next
        // line rethrows as a managed exception.
        var ret = IL2CPP.il2cpp_runtime_invoke(
            ptr, IL2CPP.Il2CppObjectBaseToPtrNotNull(data), args, ref ex);
        Il2CppException.RaiseExceptionIfNecessary(ex);
        // A null return becomes 0; otherwise the first 8 bytes of the unboxed value are read as
        // the handle.
        return ret == IntPtr.Zero ? 0 : *(ulong*)IL2CPP.il2cpp_object_unbox(ret);
    }

    static IntPtr Ptr(string field) {
        // Lookups are cached per field name, so reflection runs once per native method.
        if (_ptrs.TryGetValue(field, out var p)) return p;
        p = (IntPtr)(typeof(BindModel).GetField(field,
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            ?? throw new MissingFieldException(nameof(SI.Bindable.Bindings), field)).GetValue(null);
        // A zero pointer means the method was not resolved; throwing here keeps Invoke from
        // calling through a null method.
        if (p == IntPtr.Zero) throw new InvalidOperationException($"native method missing: {field}");
        return _ptrs[field] = p;
    }

    // ---- Value decoding -------------------------------------------------------

    // Cleaned string value of a bound node. Returns null when unset.
    public static string Text(TypedValue v) => v is { IsNull: false } ? Clean(v.AsString()) : null;

    // Strips markup tags, splits the text at control, format, private-use and
    // unassigned characters (and U+FFFC/U+FFFD), and keeps the last readable
    // fragment; bare token-like blobs are skipped when a readable one exists.
    public static string Clean(string t) {
        // Null, empty and whitespace-only input returns null, as does text that leaves no fragment
        // after splitting.
        if (string.IsNullOrWhiteSpace(t)) return null;
        // Anything from '<' to the next '>' is removed first, so a tag's contents never become a
        // fragment.
        t = Regex.Replace(t, "<[^>]+>", "");
        var parts = new List<string>();
        var sb = new StringBuilder();
        foreach (var c in t) {
            var cat = char.GetUnicodeCategory(c);
            bool split = cat is UnicodeCategory.Control or UnicodeCategory.Format
                or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned;
            // Each split character ends the current fragment and is dropped. Consecutive splitters
            // produce empty fragments, which the Trim and Length filter below discards.
            if (split || c == '\uFFFD' || c == '\uFFFC') { parts.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        parts.Add(sb.ToString());
        var kept = parts.Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        if (kept.Count == 0) return null;
        // The last fragment wins if it is shorter than 24 characters, contains a space, or has a
        // character outside letters, digits and '+/=_-'. If every fragment looks like a token, the
        // last one is used anyway. Example: 'Arsenal' followed by a 30-character run of letters
        // yields 'Arsenal'.
        return StripLinkBlob(kept.LastOrDefault(x => x.Length < 24 || x.Contains(' ')
            || !Regex.IsMatch(x, "^[A-Za-z0-9+/=_-]+$")) ?? kept[kept.Count - 1]);
    }

    // A fragment starting with a long base64 run carries an encoded link payload:
    // decode it, find the "tnih" tag, read the payload length after it and return
    // the readable text that follows the encoded block.
    static string StripLinkBlob(string s) {
        // Only strings of at least 40 characters whose first 32 are in the base64 alphabet are
        // examined; everything else returns unchanged.
        if (s.Length < 40 || !Regex.IsMatch(s, "^[A-Za-z0-9+/]{32}")) return s;
        try {
            int end = 0;
            while (end < s.Length && ((s[end] < 128 && char.IsLetterOrDigit(s[end])) || s[end] == '+' || s[end] == '/')) end++;
            // The run ends at the first character outside ASCII letters, digits, '+' and '/'. It
            // is then trimmed to a multiple of four so it decodes without padding; a 45-character
            // run decodes its first 44.
            end -= end % 4;
            var bytes = Convert.FromBase64String(s.Substring(0, end));
            var tag = Encoding.ASCII.GetBytes("tnih");
            // The loop bound leaves room for the four tag bytes, two skipped bytes and the
            // four-byte length that follows.
            for (int i = 0; i + tag.Length + 6 <= bytes.Length; i++) {
                bool match = true;
                for (int k = 0; k < tag.Length && match; k++) match = bytes[i + k] == tag[k];
                if (!match) continue;
                int lenAt = i + tag.Length + 2;
                // The length is read in machine byte order, starting two bytes past the tag's end.
                int len = BitConverter.ToInt32(bytes, lenAt);
                int payloadEnd = lenAt + 4 + len;
                // A negative length or one over 4096 returns the string unchanged; only the first
                // tag found is ever used.
                if (len < 0 || len > 4096) return s;
                // Converts the payload's end offset in bytes to base64 characters, rounding up to
                // a full 4-character group. Example: payloadEnd 10 gives 12 / 3 * 4 = 16, and any
                // '=' padding after that is skipped too.
                int cut = (payloadEnd + 2) / 3 * 4;
                while (cut < s.Length && s[cut] == '=') cut++;
                // If the cut reaches the end of the string, there is no trailing text, so the
                // whole fragment is kept.
                return cut < s.Length ? s.Substring(cut).Trim() : s;
            }
        } catch { }
        // Reached when no tag is found or decoding threw; the fragment is returned as it came.
        return s;
    }

    // Numeric id from a value's text: digits with '.', ',', space or no-break
    // space separators only. Null when anything else appears or the number is <= 0.
    public static long? Id(TypedValue v) {
        var t = Text(v);
        if (string.IsNullOrEmpty(t)) return null;
        var sb = new System.Text.StringBuilder();
        foreach (var c in t) {
            if (char.IsDigit(c)) sb.Append(c);
            else if (c is '.' or ',' or ' ' or '\u00A0') continue; // uid separators
            else return null;
        }
        // Examples: '1.234.567' gives 1234567, while '0', '-5', a value too large for long, or
        // separators alone give null.
        return long.TryParse(sb.ToString(), out var n) && n > 0 ? n : null;
    }

    // TypedValue holding a List<TypedValue>. One Il2Cpp list copy, then managed enumeration.
    public static List<TypedValue> List(TypedValue v) {
        if (v == null || v.IsNull) return null;
        // TryCast returns null when the payload is not an Il2Cpp List<TypedValue>, so scalar
        // values give null rather than throwing.
        var l = v.Get()?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
        if (l == null) return null;
        var r = new List<TypedValue>(l.Count);
        // Only the list itself is copied into managed storage, so callers can enumerate it without
        // touching the native list again.
        for (int i = 0; i < l.Count; i++) r.Add(l[i]);
        return r;
    }

    // Development probe: bind a few store paths once and log exactly what the
    // store returns for each. Purely observational — no writes.
    static bool _probed;
    public static void Probe() {
        // _probed is set before binding, so a later call never rebinds even if some binds fail;
        // with no store, the call returns without setting it and can be retried.
        if (_probed || Data == null) return;
        _probed = true;
        string[] paths = {
            "Human.Club.MainTeam.UniqueId",
            "Human.Club.ShortName",
            "Human.Club.MainTeam.Stadium.UniqueID",
            "Human.Club.MainTeam.Stadium.ID",
            "Human.Club.MainTeam.Stadium.City.Name",
            "Human.Club.Nation.UniqueId",
            "Human.Club.MainTeam.Division.Name",
            "Human.Club.MainTeam.Division.TeamList",
            "Human.Club.Nation.ClubListNation",
            "Human.Club.Nation.Continent.ClubListContinent",
        };
        foreach (var path in paths) {
            // The handles are not kept, so these bindings are never unbound and their callbacks
            // stay in _live.
            Bind(path, v => {
                string s;
                if (v == null || v.IsNull) s = "null";
                else { var list = List(v); s = list != null ? $"list[{list.Count}]" : $"'{Text(v)}'"; }
                Plugin.Logger.LogInfo($"[probe] {path} = {s}");
            });
        }
        // Counts the paths attempted, not the binds that succeeded.
        Plugin.Logger.LogInfo($"[probe] {paths.Length} paths bound");
    }
}
