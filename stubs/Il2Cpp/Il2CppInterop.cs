/*
 * Stand-in for Il2CppInterop, the bridge BepInEx 6 uses between managed plug-ins and the game's
 * IL2CPP runtime. Here nothing is native: every wrapped object gets a made-up pointer that maps
 * back to the managed object, so Pointer, Cast/TryCast, class injection, arrays, delegate
 * conversion and il2cpp_runtime_invoke behave as the plug-ins expect.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every wrapped object: a pointer that stands for the native object.</summary>
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        internal static readonly ConcurrentDictionary<IntPtr, Il2CppObjectBase> Vivos = new();

        public IntPtr Pointer { get; private set; }
        public bool WasCollected => false;

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer == IntPtr.Zero ? (IntPtr)Interlocked.Add(ref _next, 16) : pointer;
            Vivos[Pointer] = this;
        }

        public static IntPtr NovoPonteiro() => (IntPtr)Interlocked.Add(ref _next, 16);

        /// <summary>The wrapped object behind a pointer, or null.</summary>
        public static Il2CppObjectBase? De(IntPtr p) => p != IntPtr.Zero && Vivos.TryGetValue(p, out var o) ? o : null;

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} não é {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    /// <summary>A field of an injected type that holds a reference (kept managed here).</summary>
    public sealed class Il2CppReferenceField<T> where T : class
    {
        public T? Value { get; set; }
        public T? Get() => Value;
        public void Set(T? v) => Value = v;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        protected readonly T[] Itens;
        protected Il2CppArrayBase(T[] itens) : base(IntPtr.Zero) { Itens = itens; }
        public int Length => Itens.Length;
        public int Count => Itens.Length;
        public T this[int i] { get => Itens[i]; set => Itens[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Itens).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Itens.GetEnumerator();
        public T[] ToArray() => (T[])Itens.Clone();
        public static implicit operator T[]?(Il2CppArrayBase<T>? a) => a?.Itens;
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long n) : base(new T[n]) { }
        public Il2CppStructArray(T[] itens) : base(itens) { }
        public static implicit operator Il2CppStructArray<T>?(T[]? a) => a == null ? null : new Il2CppStructArray<T>(a);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long n) : base(new T[n]) { }
        public Il2CppReferenceArray(T[] itens) : base(itens) { }
        public static implicit operator Il2CppReferenceArray<T>?(T[]? a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }

    public sealed class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long n) : base(new string[n]) { }
        public Il2CppStringArray(string[] itens) : base(itens) { }
        public static implicit operator Il2CppStringArray?(string[]? a) => a == null ? null : new Il2CppStringArray(a);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Registers managed MonoBehaviours so the runtime may create them (AddComponent).</summary>
    public static class ClassInjector
    {
        private static readonly HashSet<Type> _registrados = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));
        public static void RegisterTypeInIl2Cpp(Type t) { lock (_registrados) _registrados.Add(t); }
        public static bool IsTypeRegisteredInIl2Cpp(Type t) { lock (_registrados) return _registrados.Contains(t); }
        public static bool IsTypeRegisteredInIl2Cpp<T>() => IsTypeRegisteredInIl2Cpp(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>Version data of the runtime (the namespace is what the plug-ins import).</summary>
    public static class UnityVersionHandler
    {
        public static string Versao => "6000.0";
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    public class Il2CppException : Exception
    {
        public Il2CppException(string message) : base(message) { }

        /// <summary>Rethrows what an invoke left in its exception pointer.</summary>
        public static void RaiseExceptionIfNecessary(IntPtr exc)
        {
            if (exc == IntPtr.Zero) return;
            var e = IL2CPP.Excecao(exc);
            throw new Il2CppException(e?.Message ?? "exceção nativa");
        }
    }

    /// <summary>Turns managed delegates into the IL2CPP delegate classes.</summary>
    public static class DelegateSupport
    {
        public static T? ConvertDelegate<T>(Delegate? d) where T : Il2CppSystem.Delegate
        {
            if (d == null) return null;
            var ctor = typeof(T).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(Delegate) })
                ?? throw new InvalidOperationException($"{typeof(T).Name} não recebe delegate");
            return (T)ctor.Invoke(new object[] { d });
        }
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.De(typeof(T));
        public static Il2CppSystem.Type From(Type t) => Il2CppSystem.Type.De(t);
    }

    /// <summary>
    /// The runtime's C entry points that GameData calls. A method pointer is the value of a
    /// game type's NativeMethodInfoPtr_* field; it names the stand-in's managed method, which
    /// il2cpp_runtime_invoke calls with the arguments read from the pointer array.
    /// </summary>
    public static unsafe class IL2CPP
    {
        private static readonly ConcurrentDictionary<IntPtr, MethodInfo> _metodos = new();
        private static readonly ConcurrentDictionary<IntPtr, object> _caixas = new();
        private static long _next = 0x7000_0000;

        /// <summary>Gives a managed method a pointer (what a NativeMethodInfoPtr_ field holds).</summary>
        public static IntPtr PonteiroDe(MethodInfo m)
        {
            foreach (var kv in _metodos) if (kv.Value == m) return kv.Key;
            var p = (IntPtr)Interlocked.Add(ref _next, 8);
            _metodos[p] = m;
            return p;
        }

        /// <summary>Boxes a value as an object pointer (what a method returning a struct gives).</summary>
        public static IntPtr Caixa(object v)
        {
            var p = (IntPtr)Interlocked.Add(ref _next, 8);
            _caixas[p] = v;
            return p;
        }

        public static object? Objeto(IntPtr p) =>
            p == IntPtr.Zero ? null : _caixas.TryGetValue(p, out var v) ? v : Il2CppObjectBase.De(p);

        public static IntPtr Il2CppObjectBaseToPtr(Il2CppObjectBase? o) => o?.Pointer ?? IntPtr.Zero;
        public static IntPtr Il2CppObjectBaseToPtrNotNull(Il2CppObjectBase o) =>
            o?.Pointer ?? throw new NullReferenceException("objeto nulo");

        /// <summary>Unboxing gives the address of a pinned copy of the boxed value.</summary>
        public static IntPtr il2cpp_object_unbox(IntPtr obj)
        {
            if (!_caixas.TryGetValue(obj, out var v)) throw new Il2CppException("não é uma caixa");
            if (v is IntPtr ja) return ja;
            var h = System.Runtime.InteropServices.GCHandle.Alloc(v, System.Runtime.InteropServices.GCHandleType.Pinned);
            return h.AddrOfPinnedObject();
        }

        /// <summary>
        /// Calls the method behind <paramref name="method"/> on the object behind
        /// <paramref name="obj"/>; args points to an array of argument pointers: a pointer to the
        /// value for by-ref and value parameters, the object pointer for reference parameters.
        /// </summary>
        public static IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** args, ref IntPtr exc)
        {
            exc = IntPtr.Zero;
            if (!_metodos.TryGetValue(method, out var m)) { exc = Caixa(new Il2CppException("método desconhecido")); return IntPtr.Zero; }
            try
            {
                var ps = m.GetParameters();
                var valores = new object?[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    valores[i] = Ler(ps[i].ParameterType, (IntPtr)args[i]);
                var alvo = m.IsStatic ? null : Objeto(obj);
                var r = m.Invoke(alvo, valores);
                if (r == null) return IntPtr.Zero;
                return r is Il2CppObjectBase ob ? ob.Pointer : Caixa(r);
            }
            catch (TargetInvocationException e) { exc = Caixa(e.InnerException ?? e); return IntPtr.Zero; }
        }

        private static object? Ler(Type t, IntPtr p)
        {
            if (t.IsByRef) t = t.GetElementType()!;
            if (typeof(Il2CppObjectBase).IsAssignableFrom(t)) return Objeto(p);
            if (t == typeof(IntPtr)) return p;
            if (t.IsEnum) return Enum.ToObject(t, System.Runtime.InteropServices.Marshal.ReadInt32(p)); // a by-ref key: the method reads it at this address
            if (t.IsValueType) return System.Runtime.InteropServices.Marshal.PtrToStructure(p, t);
            return Objeto(p);
        }

        /// <summary>The exception an invoke left behind, for the caller's message.</summary>
        public static Exception? Excecao(IntPtr exc) => _caixas.TryGetValue(exc, out var e) ? e as Exception : null;
    }
}
