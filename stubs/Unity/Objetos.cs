/*
 * Stand-in for UnityEngine's object model: Object with instance ids and Destroy/Find*,
 * GameObject, Component, Transform (hierarchy with real local/world maths), Behaviour and
 * MonoBehaviour (Awake/Start/Update/LateUpdate/OnDestroy and coroutines), and the frame loop
 * (Motor) that runs them, advances Time, raises the render-pipeline camera events and
 * finishes pending destroys at the end of each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum Space { World = 0, Self = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public class Object : Il2CppSystem.Object
    {
        private static int _proximoId = 1000;
        internal static readonly List<Object> Todos = new();

        private readonly int _id;
        internal bool Destruido;
        private string _nome = "";

        public Object() : this(IntPtr.Zero) { }
        public Object(IntPtr p) : base(p)
        {
            _id = System.Threading.Interlocked.Add(ref _proximoId, 2);
            lock (Todos) Todos.Add(this);
        }

        public virtual string name { get => _nome; set => _nome = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";

        // Unity's "fake null": a destroyed object compares equal to null.
        public static bool operator ==(Object? a, Object? b)
        {
            bool an = a is null || a.Destruido, bn = b is null || b.Destruido;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public static implicit operator bool(Object? o) => !(o is null) && !o.Destruido;
        public override bool Equals(object? o) => o is Object u ? this == u : o == null && Destruido;
        public override int GetHashCode() => _id;

        public static void Destroy(Object? o) => Destroy(o, 0f);
        public static void Destroy(Object? o, float t)
        {
            if (o is null || o.Destruido) return;
            Motor.Destruir(o, t);
        }
        public static void DestroyImmediate(Object? o) => DestroyImmediate(o, false);
        /// <summary>
        /// allowAssets is ignored, so an asset is destroyed either way; Unity refuses to destroy an
        /// asset unless allowAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object? o, bool allowAssets)
        {
            if (o is null || o.Destruido) return;
            Motor.DestruirAgora(o);
        }
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null) return;
            // A child object is handled here by moving its root to the DontDestroy scene, while
            // Unity applies DontDestroyOnLoad only to root objects and warns for any other.
            go.transform.root.gameObject.Cena = SceneManager.DontDestroy;
        }

        /// <summary>Called once when the object is really destroyed.</summary>
        internal virtual void AoDestruir()
        {
            Destruido = true;
            lock (Todos) Todos.Remove(this);
        }

        internal static IEnumerable<T> Vivos<T>() where T : class
        {
            Object[] copia;
            lock (Todos) copia = Todos.ToArray();
            return copia.Where(o => !o.Destruido).OfType<T>();
        }

        private static bool Ativo(object o) => o switch
        {
            GameObject g => g.activeInHierarchy,
            Component c => c.gameObject != null && c.gameObject.activeInHierarchy,
            _ => true,
        };

        public static T[] FindObjectsByType<T>(FindObjectsSortMode modo) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, modo);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inativos, FindObjectsSortMode modo) where T : Object
        {
            var l = Vivos<T>().Where(o => (inativos == FindObjectsInactive.Include || Ativo(o)) && !(o is Component c && c.gameObject.EhAsset) && !(o is GameObject g && g.EhAsset));
            if (modo == FindObjectsSortMode.InstanceID) l = l.OrderBy(o => o.GetInstanceID());
            return l.ToArray();
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static T? FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T? FindFirstObjectByType<T>(FindObjectsInactive inativos) where T : Object => FindObjectsByType<T>(inativos, FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T? FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T? FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T Instantiate<T>(T original) where T : Object => (T)Clonar(original, null);
        public static T Instantiate<T>(T original, Transform? pai) where T : Object => (T)Clonar(original, pai);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object
        {
            var c = (T)Clonar(original, null);
            var t = (c as GameObject)?.transform ?? (c as Component)?.transform;
            if (t != null) { t.position = pos; t.rotation = rot; }
            return c;
        }
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot, Transform pai) where T : Object
        {
            var c = (T)Clonar(original, pai);
            var t = (c as GameObject)?.transform ?? (c as Component)?.transform;
            if (t != null) { t.position = pos; t.rotation = rot; }
            return c;
        }

        private static Object Clonar(Object o, Transform? pai)
        {
            switch (o)
            {
                case GameObject g: { var c = g.Copiar(pai); return c; }
                case Component comp: { var c = comp.gameObject.Copiar(pai); return c.GetComponent(comp.GetType())!; }
                case ICopiavel k: return k.Copia();
                // Only GameObjects, Components and ICopiavel assets can be cloned here; Unity's
                // Instantiate also clones other Object kinds such as ScriptableObject.
                default: throw new NotSupportedException($"Instantiate de {o.GetType().Name}");
            }
        }
    }

    /// <summary>Assets that Instantiate copies (materials, meshes, textures).</summary>
    internal interface ICopiavel { Object Copia(); }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _componentes = new();
        private bool _ativo = true;
        internal Scene Cena;
        /// <summary>Prefabs inside bundles: not part of any scene, never found or updated.</summary>
        internal bool EhAsset;
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] componentes) : this(name, true)
        {
            foreach (var t in componentes) AddComponent(t);
        }
        internal GameObject(string name, bool naCena)
        {
            this.name = name;
            transform = new Transform { Dono = this };
            _componentes.Add(transform);
            Cena = naCena ? SceneManager.Ativa : default;
        }

        public Scene scene => transform.parent != null ? transform.root.gameObject.Cena : Cena;
        public bool activeSelf => _ativo;
        public bool activeInHierarchy => !Destruido && _ativo && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }

        public void SetActive(bool v)
        {
            if (_ativo == v) return;
            var antes = activeInHierarchy;
            _ativo = v;
            if (antes != activeInHierarchy) Motor.MudouAtivo(this, activeInHierarchy);
        }

        public static GameObject? Find(string nome)
        {
            if (nome.Contains('/'))
            {
                var partes = nome.Trim('/').Split('/');
                foreach (var raiz in Vivos<GameObject>().Where(g => g.transform.parent == null && g.activeInHierarchy && g.name == partes[0] && !g.EhAsset))
                {
                    var t = partes.Length == 1 ? raiz.transform : raiz.transform.Find(string.Join("/", partes.Skip(1)));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Vivos<GameObject>().FirstOrDefault(g => g.name == nome && g.activeInHierarchy && !g.EhAsset);
        }

        public static GameObject CreatePrimitive(PrimitiveType tipo)
        {
            var go = new GameObject(tipo.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitiva(tipo);
            // Unity also adds a collider that matches the shape; this stub adds none, so a
            // primitive made here has no collider.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            if (t == typeof(Transform)) throw new InvalidOperationException("Transform já existe");
            var projeto = !t.Assembly.Equals(typeof(GameObject).Assembly);
            // Like the real loader: a managed MonoBehaviour must be registered before the runtime can make it.
            if (projeto && !ClassInjector.IsTypeRegisteredInIl2Cpp(t))
                throw new Il2CppInterop.Runtime.Il2CppException($"AddComponent<{t.Name}>: tipo não registrado no IL2CPP (ClassInjector.RegisterTypeInIl2Cpp)");
            return AddComponentSemChecar(t);
        }

        internal void RemoverComponente(Component c) => _componentes.Remove(c);
        internal IReadOnlyList<Component> Componentes => _componentes;

        public T? GetComponent<T>() where T : class => _componentes.Where(c => !c.Destruido).OfType<T>().FirstOrDefault();
        public Component? GetComponent(Type t) => _componentes.FirstOrDefault(c => !c.Destruido && t.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T? c) where T : class { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() where T : class => _componentes.Where(c => !c.Destruido).OfType<T>().ToArray();
        public Component[] GetComponents(Type t) => _componentes.Where(c => !c.Destruido && t.IsInstanceOfType(c)).ToArray();
        public T? GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);
        public T? GetComponentInChildren<T>(bool inativos) where T : class => transform.Descendentes(true).Where(t => inativos || t.gameObject.activeInHierarchy).Select(t => t.gameObject.GetComponent<T>()).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool inativos) where T : class =>
            transform.Descendentes(true).Where(t => inativos || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public T? GetComponentInParent<T>() where T : class
        {
            // This loop checks inactive parents too, whereas Unity's GetComponentInParent without
            // includeInactive skips inactive objects.
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInParent<T>() where T : class
        {
            var l = new List<T>();
            for (var t = transform; t != null; t = t.parent) l.AddRange(t.gameObject.GetComponents<T>());
            return l.ToArray();
        }

        internal override void AoDestruir()
        {
            foreach (var c in _componentes.ToArray()) if (!c.Destruido) c.AoDestruir();
            base.AoDestruir();
        }

        /// <summary>Deep copy of this object and its children (Instantiate).</summary>
        internal GameObject Copiar(Transform? pai)
        {
            var c = new GameObject(name + (pai == null && transform.parent == null ? "(Clone)" : ""), true) { layer = layer, tag = tag, hideFlags = hideFlags };
            // A source that is not an asset but has a parent keeps its plain name, while Unity's
            // Instantiate adds "(Clone)" to the top copy in every case.
            c.name = EhAsset || transform.parent == null ? name + "(Clone)" : name;
            c._ativo = _ativo;
            if (pai != null) c.transform.SetParent(pai, false);
            c.transform.localPosition = transform.localPosition;
            c.transform.localRotation = transform.localRotation;
            c.transform.localScale = transform.localScale;
            foreach (var comp in _componentes.Where(x => x is not Transform && !x.Destruido))
            {
                // Awake and OnEnable of each copied MonoBehaviour run inside
                // AddComponentSemChecar, before CopiarPara fills its fields and before the
                // children are copied; Unity calls Awake on a clone only after the whole copy
                // holds its values.
                var nova = c.AddComponentSemChecar(comp.GetType());
                comp.CopiarPara(nova);
            }
            foreach (Transform filho in transform.Filhos.ToArray())
            {
                var f = filho.gameObject.Copiar(c.transform);
                f.name = filho.gameObject.name;
            }
            return c;
        }

        internal Component AddComponentSemChecar(Type t)
        {
            var ctor = t.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(IntPtr) });
            var c = (Component)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(t, true)!);
            c.Dono = this;
            _componentes.Add(c);
            Motor.NovoComponente(c);
            return c;
        }
    }

    public class Component : Object
    {
        internal GameObject Dono = null!;
        public Component() { }
        public Component(IntPtr p) : base(p) { }
        public GameObject gameObject => Dono;
        public Transform transform => Dono.transform;
        public override string name { get => Dono?.name ?? ""; set { if (Dono != null) Dono.name = value; } }
        public string tag { get => Dono.tag; set => Dono.tag = value; }
        public T? GetComponent<T>() where T : class => Dono.GetComponent<T>();
        public Component? GetComponent(Type t) => Dono.GetComponent(t);
        public bool TryGetComponent<T>(out T? c) where T : class => Dono.TryGetComponent(out c);
        public T[] GetComponents<T>() where T : class => Dono.GetComponents<T>();
        public T? GetComponentInChildren<T>() where T : class => Dono.GetComponentInChildren<T>();
        public T? GetComponentInChildren<T>(bool inativos) where T : class => Dono.GetComponentInChildren<T>(inativos);
        public T[] GetComponentsInChildren<T>() where T : class => Dono.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool inativos) where T : class => Dono.GetComponentsInChildren<T>(inativos);
        public T? GetComponentInParent<T>() where T : class => Dono.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() where T : class => Dono.GetComponentsInParent<T>();

        internal override void AoDestruir()
        {
            if (this is MonoBehaviour mb) Motor.Chamar(mb, "OnDestroy");
            base.AoDestruir();
            Dono?.RemoverComponente(this);
        }

        /// <summary>Copies the data a component holds (Instantiate); the game's components copy their fields.</summary>
        internal virtual void CopiarPara(Component nova)
        {
            for (var t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(this);
                    // References inside the copied hierarchy are not re-pointed; the stand-in's prefabs don't need it.
                    f.SetValue(nova, v);
                }
        }
    }

    public class Transform : Component, IEnumerable<Transform>
    {
        private Transform? _pai;
        internal readonly List<Transform> Filhos = new();
        private Vector3 _pos = Vector3.zero, _escala = Vector3.one;
        private Quaternion _rot = Quaternion.identity;

        public Transform() { }
        public Transform(IntPtr p) : base(p) { }

        public Transform? parent { get => _pai; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._pai != null) t = t._pai; return t; } }
        public int childCount => Filhos.Count;
        public Transform GetChild(int i) => Filhos[i];
        public int GetSiblingIndex() => _pai?.Filhos.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int i) { if (_pai == null) return; _pai.Filhos.Remove(this); _pai.Filhos.Insert(Math.Clamp(i, 0, _pai.Filhos.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._pai) if (t == p) return true; return false; }

        public void SetParent(Transform? p) => SetParent(p, true);
        public void SetParent(Transform? p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            Vector3 pos = position, esc = lossyScale; Quaternion rot = rotation;
            var estavaAtivo = gameObject.activeInHierarchy;
            if (_pai == null && p != null) gameObject.Cena = default;
            if (_pai != null && p == null) gameObject.Cena = _pai.gameObject.scene;
            _pai?.Filhos.Remove(this);
            _pai = p;
            p?.Filhos.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                var pe = p?.lossyScale ?? Vector3.one;
                _escala = new Vector3(pe.x != 0 ? esc.x / pe.x : esc.x, pe.y != 0 ? esc.y / pe.y : esc.y, pe.z != 0 ? esc.z / pe.z : esc.z);
            }
            if (estavaAtivo != gameObject.activeInHierarchy) Motor.MudouAtivo(gameObject, gameObject.activeInHierarchy);
        }

        public Vector3 localPosition { get => _pos; set => _pos = value; }
        public Quaternion localRotation { get => _rot; set => _rot = value.normalized; }
        public Vector3 localScale { get => _escala; set => _escala = value; }
        public Vector3 localEulerAngles { get => _rot.eulerAngles; set => _rot = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix => _pai == null ? Matrix4x4.TRS(_pos, _rot, _escala) : _pai.localToWorldMatrix * Matrix4x4.TRS(_pos, _rot, _escala);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _pai == null ? _pos : _pai.TransformPoint(_pos);
            set => _pos = _pai == null ? value : _pai.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _pai == null ? _rot : _pai.rotation * _rot;
            set => _rot = (_pai == null ? value : Quaternion.Inverse(_pai.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale
        {
            get { var s = _escala; for (var t = _pai; t != null; t = t._pai) s = Vector3.Scale(s, t._escala); return s; }
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { _pos = p; localRotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void Translate(Vector3 d) => Translate(d, Space.Self);
        public void Translate(Vector3 d, Space s) => position += s == Space.Self ? TransformDirection(d) : d;
        public void Rotate(Vector3 e) => Rotate(e, Space.Self);
        public void Rotate(Vector3 e, Space s) { var q = Quaternion.Euler(e); if (s == Space.Self) localRotation = _rot * q; else rotation = q * rotation; }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 eixo, float angulo) => localRotation = _rot * Quaternion.AngleAxis(angulo, eixo);
        public void RotateAround(Vector3 ponto, Vector3 eixo, float angulo)
        {
            var q = Quaternion.AngleAxis(angulo, eixo);
            position = ponto + q * (position - ponto);
            rotation = q * rotation;
        }
        public void LookAt(Vector3 alvo) => LookAt(alvo, Vector3.up);
        public void LookAt(Vector3 alvo, Vector3 cima) { var d = alvo - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, cima); }
        public void LookAt(Transform alvo) => LookAt(alvo.position);

        public Transform? Find(string caminho)
        {
            Transform? t = this;
            foreach (var parte in caminho.Split('/'))
            {
                if (parte.Length == 0) continue;
                t = t!.Filhos.FirstOrDefault(f => f.gameObject.name == parte);
                if (t == null) return null;
            }
            return t;
        }
        public Transform? FindChild(string nome) => Find(nome);
        public void DetachChildren() { foreach (var f in Filhos.ToArray()) f.SetParent(null); }

        internal IEnumerable<Transform> Descendentes(bool incluirEste)
        {
            if (incluirEste) yield return this;
            foreach (var f in Filhos.ToArray())
                foreach (var d in f.Descendentes(true)) yield return d;
        }

        public IEnumerator<Transform> GetEnumerator() => Filhos.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void CopiarPara(Component nova) { }
    }

    public class Behaviour : Component
    {
        private bool _ligado = true;
        public Behaviour() { }
        public Behaviour(IntPtr p) : base(p) { }
        public bool enabled
        {
            get => _ligado;
            set
            {
                if (_ligado == value) return;
                _ligado = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy) Motor.Chamar(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _ligado && gameObject != null && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<object> Pilha = new();
        internal MonoBehaviour Dono = null!;
        internal float Espera;
        internal bool Acabou;
        internal object? AguardaOutra;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Segundos;
        public WaitForSeconds(float s) { Segundos = s; }
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Segundos;
        public WaitForSecondsRealtime(float s) { Segundos = s; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public class CustomYieldInstruction : System.Collections.IEnumerator
    {
        public virtual bool keepWaiting => false;
        public object? Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Iniciado;
        internal readonly List<Coroutine> Rotinas = new();
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr p) : base(p) { }

        public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator rotina) =>
            Motor.IniciarRotina(this, rotina is Il2CppSystem.Collections.EnumeratorGerenciado g ? g.Dentro : new Adaptador(rotina));
        public Coroutine StartCoroutine(System.Collections.IEnumerator rotina) => Motor.IniciarRotina(this, rotina);
        public void StopCoroutine(Coroutine? c) { if (c != null) c.Acabou = true; }
        public void StopAllCoroutines() { foreach (var c in Rotinas) c.Acabou = true; }
        /// <summary>
        /// Invoke runs as a coroutine here, so StopAllCoroutines or deactivating the object cancels
        /// it; in Unity neither does, only CancelInvoke.
        /// </summary>
        public void Invoke(string metodo, float t) => StartCoroutine(Atrasar(metodo, t));
        private System.Collections.IEnumerator Atrasar(string metodo, float t) { yield return new WaitForSeconds(t); Motor.Chamar(this, metodo); }

        private sealed class Adaptador : System.Collections.IEnumerator
        {
            private readonly Il2CppSystem.Collections.IEnumerator _e;
            public Adaptador(Il2CppSystem.Collections.IEnumerator e) { _e = e; }
            public object? Current => _e.Current;
            public bool MoveNext() => _e.MoveNext();
            public void Reset() => _e.Reset();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static double timeAsDouble => time;
        public static float timeSinceLevelLoad => time - Motor.InicioDaCena;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// No smoothing is done: this returns the last deltaTime, whereas Unity returns a smoothed
        /// value.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
    }

    /// <summary>
    /// The frame loop: the host calls Quadro(dt) for each frame. It calls Start/Update/LateUpdate
    /// of every active MonoBehaviour, resumes coroutines, raises beginCameraRendering and
    /// endCameraRendering for every enabled camera and finishes the destroys asked in the frame.
    /// </summary>
    public static class Motor
    {
        private static readonly List<(Object o, float quando)> _destruir = new();
        private static readonly Dictionary<(Type, string), MethodInfo?> _metodos = new();
        internal static float InicioDaCena;
        /// <summary>Exceptions thrown by scripts, as Unity logs them (the host prints them).</summary>
        public static event Action<Exception, string>? Erro;
        /// <summary>Runs after LateUpdate and before the cameras draw (the game's own per-frame work).</summary>
        public static event Action? AntesDeDesenhar;
        /// <summary>Runs at the start of each frame, before Start/Update (the input devices take the host's input here).</summary>
        public static event Action? InicioDoQuadro;

        internal static MethodInfo? Metodo(Type t, string nome)
        {
            lock (_metodos)
            {
                if (_metodos.TryGetValue((t, nome), out var m)) return m;
                for (var x = t; x != null && x != typeof(MonoBehaviour); x = x.BaseType)
                {
                    m = x.GetMethod(nome, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                return _metodos[(t, nome)] = m;
            }
        }

        internal static void Chamar(MonoBehaviour mb, string nome)
        {
            var m = Metodo(mb.GetType(), nome);
            if (m == null) return;
            try
            {
                var r = m.Invoke(mb, null);
                if (r is System.Collections.IEnumerator e) IniciarRotina(mb, e);
            }
            catch (TargetInvocationException e) { Erro?.Invoke(e.InnerException ?? e, $"{mb.GetType().Name}.{nome}"); }
        }

        internal static void NovoComponente(Component c)
        {
            if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy && !c.gameObject.EhAsset)
            {
                Chamar(mb, "Awake");
                if (mb.enabled) Chamar(mb, "OnEnable");
            }
        }

        /// <summary>
        /// Every enabled MonoBehaviour under go gets the callback, also those whose own GameObject
        /// has activeSelf false, and Awake is never called here; Unity only notifies objects whose
        /// activeInHierarchy really changed and runs Awake the first time a component becomes
        /// active.
        /// </summary>
        internal static void MudouAtivo(GameObject go, bool ativo)
        {
            foreach (var t in go.transform.Descendentes(true))
                foreach (var mb in t.gameObject.Componentes.OfType<MonoBehaviour>().ToArray())
                    if (mb.enabled) Chamar(mb, ativo ? "OnEnable" : "OnDisable");
        }

        internal static void Destruir(Object o, float t) { lock (_destruir) _destruir.Add((o, Time.time + t)); }

        internal static void DestruirAgora(Object o)
        {
            if (o.Destruido) return;
            if (o is GameObject go)
            {
                foreach (var f in go.transform.Filhos.ToArray()) DestruirAgora(f.gameObject);
                go.transform.parent?.Filhos.Remove(go.transform);
            }
            else if (o is Transform tr) { DestruirAgora(tr.gameObject); return; }
            o.AoDestruir();
        }

        public static Coroutine IniciarRotina(MonoBehaviour mb, System.Collections.IEnumerator e)
        {
            var c = new Coroutine { Dono = mb };
            c.Pilha.Push(e);
            mb.Rotinas.Add(c);
            Avancar(c); // Unity runs a coroutine up to its first yield right away.
            return c;
        }

        private static void Avancar(Coroutine c)
        {
            while (c.Pilha.Count > 0 && !c.Acabou)
            {
                if (c.Dono == null || c.Dono.Destruido || !c.Dono.gameObject.activeInHierarchy) { c.Acabou = true; return; }
                var topo = c.Pilha.Peek();
                if (topo is AsyncOperation op) { if (!op.isDone) return; c.Pilha.Pop(); continue; }
                if (topo is Coroutine outra) { if (!outra.Acabou) return; c.Pilha.Pop(); continue; }
                var e = (System.Collections.IEnumerator)topo;
                bool tem;
                try { tem = e.MoveNext(); }
                catch (Exception ex) { Erro?.Invoke(ex, $"coroutine de {c.Dono.GetType().Name}"); c.Acabou = true; return; }
                if (!tem) { c.Pilha.Pop(); continue; }
                switch (e.Current)
                {
                    case WaitForSeconds w: c.Espera = Time.time + w.Segundos; return;
                    case WaitForSecondsRealtime w: c.Espera = -(Time.unscaledTime + w.Segundos); return;
                    case AsyncOperation op2: c.Pilha.Push(op2); if (!op2.isDone) return; break;
                    case Coroutine cc: c.Pilha.Push(cc); if (!cc.Acabou) return; break;
                    case Il2CppSystem.Collections.EnumeratorGerenciado g: c.Pilha.Push(g.Dentro); break;
                    case System.Collections.IEnumerator sub: c.Pilha.Push(sub); break;
                    // Unity resumes WaitForEndOfFrame at the end of the same frame, after
                    // rendering, rather than in the next frame's coroutine pass.
                    default: return; // null, WaitForEndOfFrame, anything else: next frame.
                }
            }
            if (c.Pilha.Count == 0) c.Acabou = true;
        }

        private static void Rotinas()
        {
            foreach (var mb in Object.Vivos<MonoBehaviour>().ToArray())
            {
                foreach (var c in mb.Rotinas.ToArray())
                {
                    if (c.Acabou) { mb.Rotinas.Remove(c); continue; }
                    if (c.Espera > 0 && Time.time < c.Espera) continue;
                    if (c.Espera < 0 && Time.unscaledTime < -c.Espera) continue;
                    c.Espera = 0;
                    Avancar(c);
                }
            }
        }

        private static MonoBehaviour[] Ativos() =>
            Object.Vivos<MonoBehaviour>().Where(m => m.enabled && m.gameObject != null && !m.gameObject.EhAsset && m.gameObject.activeInHierarchy).ToArray();

        /// <summary>One frame of dt seconds of game time (unscaled time advances by dt too).</summary>
        public static void Quadro(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            InicioDoQuadro?.Invoke();
            // FixedUpdate is never called by this loop; Unity runs it on the fixedDeltaTime step
            // before Update.
            foreach (var mb in Ativos())
                if (!mb.Iniciado) { mb.Iniciado = true; Chamar(mb, "Start"); }
            foreach (var mb in Ativos()) if (!mb.Destruido && mb.isActiveAndEnabled) Chamar(mb, "Update");
            Rotinas();
            foreach (var mb in Ativos()) if (!mb.Destruido && mb.isActiveAndEnabled) Chamar(mb, "LateUpdate");
            AntesDeDesenhar?.Invoke();
            Desenhar();
            // Pending destroys are finished only after the cameras have drawn, while Unity
            // finishes them after the Update loop and before rendering.
            FimDoQuadro();
        }

        private static void Desenhar()
        {
            var ctx = new Rendering.ScriptableRenderContext();
            foreach (var cam in Camera.allCameras.OrderBy(c => c.depth))
            {
                Camera.current = cam;
                try { Rendering.RenderPipelineManager.Inicio(ctx, cam); }
                catch (Exception e) { Erro?.Invoke(e, "beginCameraRendering"); }
                cam.Desenhou();
                try { Rendering.RenderPipelineManager.Fim(ctx, cam); }
                catch (Exception e) { Erro?.Invoke(e, "endCameraRendering"); }
                Camera.current = null;
            }
        }

        private static void FimDoQuadro()
        {
            List<Object> agora;
            lock (_destruir)
            {
                agora = _destruir.Where(x => x.quando <= Time.time).Select(x => x.o).ToList();
                _destruir.RemoveAll(x => x.quando <= Time.time);
            }
            foreach (var o in agora) DestruirAgora(o);
        }

        internal static void NovaCena() => InicioDaCena = Time.time;
    }
}
