/*
 * Stand-in for Il2CppSystem, the IL2CPP copies of the .NET base types that game APIs take:
 * Object (with the runtime type), String, delegates and List/IList/IEnumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { }
        public Type GetIl2CppType() => Type.De(GetType());
        public virtual string ToString_() => GetType().Name;
    }

    /// <summary>The runtime type of a wrapped object.</summary>
    public sealed class Type : Object
    {
        private static readonly Dictionary<System.Type, Type> _tipos = new();
        public System.Type Gerenciado { get; }
        private Type(System.Type t) { Gerenciado = t; }
        /// <summary>
        /// The type is built from the managed System.Type and cached once per type, whereas the
        /// real Il2CppSystem.Type wraps the IL2CPP runtime's own type object.
        /// </summary>
        public static Type De(System.Type t) { lock (_tipos) return _tipos.TryGetValue(t, out var x) ? x : _tipos[t] = new Type(t); }
        public string Name => Gerenciado.Name;
        public string FullName => Gerenciado.FullName ?? Gerenciado.Name;
        public string Namespace => Gerenciado.Namespace ?? "";
        public override string ToString() => FullName;
    }

    public sealed class String : Object
    {
        public string Valor { get; }
        public String(string s) { Valor = s; }
        public static implicit operator String?(string? s) => s == null ? null : new String(s);
        public static implicit operator string?(String? s) => s?.Valor;
        public override string ToString() => Valor;
    }

    public abstract class Delegate : Object
    {
        /// <summary>
        /// This holds a managed delegate and calls it through DynamicInvoke, whereas the real
        /// Il2CppSystem.Delegate wraps a delegate object of the IL2CPP runtime.
        /// </summary>
        protected internal readonly System.Delegate? Alvo;
        protected Delegate(System.Delegate? d) { Alvo = d; }
        public object? DynamicInvoke(params object?[] args) => Alvo?.DynamicInvoke(args);

        /// <summary>Combines like System.Delegate.Combine, so += and -= work on events.</summary>
        protected static D? Juntar<D>(D? a, D? b, Func<System.Delegate?, D> novo) where D : Delegate =>
            a == null ? b : b == null ? a : novo(System.Delegate.Combine(a.Alvo, b.Alvo));
        protected static D? Tirar<D>(D? a, D? b, Func<System.Delegate?, D> novo) where D : Delegate
        {
            if (a == null || b == null) return a;
            var r = System.Delegate.Remove(a.Alvo, b.Alvo);
            return r == null ? null : novo(r);
        }
    }

    public sealed class Action : Delegate
    {
        public Action(System.Delegate d) : base(d) { }
        public void Invoke() => Alvo?.DynamicInvoke();
        public static implicit operator Action(System.Action a) => new(a);
        public static Action? operator +(Action? a, Action? b) => Juntar(a, b, d => new Action(d!));
        public static Action? operator -(Action? a, Action? b) => Tirar(a, b, d => new Action(d!));
    }

    public sealed class Action<T> : Delegate
    {
        public Action(System.Delegate d) : base(d) { }
        public void Invoke(T a) => Alvo?.DynamicInvoke(a);
        public static implicit operator Action<T>(System.Action<T> a) => new(a);
        public static Action<T>? operator +(Action<T>? a, Action<T>? b) => Juntar(a, b, d => new Action<T>(d!));
        public static Action<T>? operator -(Action<T>? a, Action<T>? b) => Tirar(a, b, d => new Action<T>(d!));
    }

    public sealed class Action<T1, T2> : Delegate
    {
        public Action(System.Delegate d) : base(d) { }
        public void Invoke(T1 a, T2 b) => Alvo?.DynamicInvoke(a, b);
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> a) => new(a);
        public static Action<T1, T2>? operator +(Action<T1, T2>? a, Action<T1, T2>? b) => Juntar(a, b, d => new Action<T1, T2>(d!));
        public static Action<T1, T2>? operator -(Action<T1, T2>? a, Action<T1, T2>? b) => Tirar(a, b, d => new Action<T1, T2>(d!));
    }
}

namespace Il2CppSystem.Collections
{
    public interface IEnumerator
    {
        bool MoveNext();
        object? Current { get; }
        void Reset();
    }

    /// <summary>A managed iterator handed to the runtime (what WrapToIl2Cpp returns).</summary>
    public sealed class EnumeratorGerenciado : Object, IEnumerator
    {
        public readonly System.Collections.IEnumerator Dentro;
        public EnumeratorGerenciado(System.Collections.IEnumerator e) { Dentro = e; }
        public bool MoveNext() => Dentro.MoveNext();
        public object? Current => Dentro.Current;
        public void Reset() => Dentro.Reset();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public interface IList<T> : IEnumerable<T>
    {
        int Count { get; }
        T this[int i] { get; set; }
    }

    public class List<T> : Object, IList<T>
    {
        /// <summary>
        /// The items sit in a managed list, whereas the real Il2CppSystem List&lt;T&gt; wraps a
        /// list that lives in the IL2CPP runtime.
        /// </summary>
        private readonly System.Collections.Generic.List<T> _itens = new();
        public List() { }
        public List(IEnumerable<T> itens) { _itens.AddRange(itens); }
        public int Count => _itens.Count;
        public T this[int i] { get => _itens[i]; set => _itens[i] = value; }
        public void Add(T item) => _itens.Add(item);
        public bool Remove(T item) => _itens.Remove(item);
        public void Clear() => _itens.Clear();
        public bool Contains(T item) => _itens.Contains(item);
        public T[] ToArray() => _itens.ToArray();
        public IEnumerator<T> GetEnumerator() => _itens.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _itens.GetEnumerator();
    }
}
