/*
 * Stand-in for UnityEngine.UIElements (UI Toolkit) as the stadium studio uses it: a real element
 * tree (VisualElement, TextElement/Label/Button, TextField, Slider/SliderInt, PopupField,
 * ScrollView) with inline styles, a plain flexbox layout that gives layout/worldBound, callbacks
 * with trickle-down and bubble-up phases, focus, and UIDocument/PanelSettings whose root hangs in
 * a panel while the document is enabled. Also UnityEngine's TextAnchor, FontStyle and KeyCode,
 * which the styles and key events take. UIElementsStandIn is the host's and tests' side: Click,
 * FindByText, KeyDown/KeyUp, pointer hover and Dump (the visible tree as text).
 *
 * Layout, kept simple but deterministic: a document's root fills the screen; an absolute element
 * sits by its left/top/right/bottom/width/height (pixels or percent) inside its parent's padding
 * box; the others stack in a column, or a row (wrapping when flexWrap says so), with margins,
 * padding, borders, flexGrow, alignItems and justifyContent; a size not given comes from the
 * content (text at 0.55 x font size per character and 1.3 x per line). Nothing shrinks: content
 * that does not fit runs past its box. Elements under display:none get an empty box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    /// <summary>The keys the Input System stand-in's keys map to (UI key events carry these).</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45,
        Period = 46, Slash = 47, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Home = 278, End = 279,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
    }
}

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex = 0, None = 1 }
    public enum Position { Relative = 0, Absolute = 1 }
    public enum FlexDirection { Column = 0, ColumnReverse = 1, Row = 2, RowReverse = 3 }
    public enum Wrap { NoWrap = 0, Wrap = 1, WrapReverse = 2 }
    public enum Align { Auto = 0, FlexStart = 1, Center = 2, FlexEnd = 3, Stretch = 4 }
    public enum Justify { FlexStart = 0, Center = 1, FlexEnd = 2, SpaceBetween = 3, SpaceAround = 4 }
    public enum Overflow { Visible = 0, Hidden = 1 }
    public enum WhiteSpace { Normal = 0, NoWrap = 1 }
    public enum TextOverflow { Clip = 0, Ellipsis = 1 }
    public enum LengthUnit { Pixel = 0, Percent = 1 }
    public enum PickingMode { Position = 0, Ignore = 1 }
    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }
    public enum ScrollViewMode { Vertical = 0, Horizontal = 1, VerticalAndHorizontal = 2 }

    /// <summary>Undefined: the value applies; Null: no inline value (reading an unset property gives it, writing it clears).</summary>
    internal enum StyleKeyword { Undefined = 0, Null = 1 }

    public struct Length
    {
        internal readonly float Valor;
        internal readonly LengthUnit Unidade;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { Valor = value; Unidade = unit; }
        public static implicit operator Length(float v) => new(v);
        internal float Pixels(float referencia) => Unidade == LengthUnit.Percent ? Valor * referencia / 100f : Valor;
        public override string ToString() => Unidade == LengthUnit.Percent ? $"{Valor.ToString(CultureInfo.InvariantCulture)}%" : $"{Valor.ToString(CultureInfo.InvariantCulture)}px";
    }

    public struct StyleLength
    {
        internal static readonly StyleLength Nulo = new(StyleKeyword.Null);
        internal readonly Length Valor;
        internal readonly StyleKeyword Chave;
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { Valor = v; Chave = StyleKeyword.Undefined; }
        private StyleLength(StyleKeyword k) { Valor = default; Chave = k; }
        public static implicit operator StyleLength(float v) => new(v);
        public static implicit operator StyleLength(Length v) => new(v);
    }

    public struct StyleFloat
    {
        internal static readonly StyleFloat Nulo = new(StyleKeyword.Null);
        internal readonly float Valor;
        internal readonly StyleKeyword Chave;
        public StyleFloat(float v) { Valor = v; Chave = StyleKeyword.Undefined; }
        private StyleFloat(StyleKeyword k) { Valor = 0; Chave = k; }
        public static implicit operator StyleFloat(float v) => new(v);
    }

    public struct StyleColor
    {
        internal static readonly StyleColor Nulo = new(StyleKeyword.Null);
        internal readonly Color Valor;
        internal readonly StyleKeyword Chave;
        public StyleColor(Color v) { Valor = v; Chave = StyleKeyword.Undefined; }
        private StyleColor(StyleKeyword k) { Valor = default; Chave = k; }
        public static implicit operator StyleColor(Color v) => new(v);
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        internal static readonly StyleEnum<T> Nulo = new(StyleKeyword.Null);
        internal readonly T Valor;
        internal readonly StyleKeyword Chave;
        public StyleEnum(T v) { Valor = v; Chave = StyleKeyword.Undefined; }
        private StyleEnum(StyleKeyword k) { Valor = default; Chave = k; }
        public static implicit operator StyleEnum<T>(T v) => new(v);
    }

    /// <summary>An image a style shows: a Texture2D or a RenderTexture.</summary>
    public struct Background
    {
        internal Texture? Textura;
        public static Background FromRenderTexture(RenderTexture t) => new() { Textura = t };
        internal static Background FromTexture2D(Texture2D t) => new() { Textura = t };
    }

    public struct StyleBackground
    {
        internal static readonly StyleBackground Nulo = new(StyleKeyword.Null);
        internal readonly Background Valor;
        internal readonly StyleKeyword Chave;
        public StyleBackground(Background v) { Valor = v; Chave = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        private StyleBackground(StyleKeyword k) { Valor = default; Chave = k; }
    }

    /// <summary>
    /// An element's style values (what IStyle gives in Unity). Each element has one written by
    /// code (style) and one with the stand-in controls' defaults, as Unity's default style sheet;
    /// a value set in the first wins.
    /// </summary>
    public sealed class InlineStyle
    {
        private readonly Dictionary<string, object> _v = new();
        internal InlineStyle() { }
        internal bool Tem(string p, out object? o) => _v.TryGetValue(p, out o);

        private T G<T>(T nulo, [CallerMemberName] string p = "") where T : struct => _v.TryGetValue(p, out var o) ? (T)o : nulo;
        private void S(object v, bool nulo, [CallerMemberName] string p = "")
        {
            if (nulo) { if (_v.Remove(p)) VisualElement.Mudou(); return; }
            if (_v.TryGetValue(p, out var o) && o.Equals(v)) return;
            _v[p] = v;
            VisualElement.Mudou();
        }

        public StyleEnum<DisplayStyle> display { get => G(StyleEnum<DisplayStyle>.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleEnum<Position> position { get => G(StyleEnum<Position>.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleEnum<FlexDirection> flexDirection { get => G(StyleEnum<FlexDirection>.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleEnum<Wrap> flexWrap { get => G(StyleEnum<Wrap>.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleEnum<Align> alignItems { get => G(StyleEnum<Align>.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleEnum<Justify> justifyContent { get => G(StyleEnum<Justify>.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleEnum<Overflow> overflow { get => G(StyleEnum<Overflow>.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleEnum<WhiteSpace> whiteSpace { get => G(StyleEnum<WhiteSpace>.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleEnum<TextOverflow> textOverflow { get => G(StyleEnum<TextOverflow>.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleEnum<TextAnchor> unityTextAlign { get => G(StyleEnum<TextAnchor>.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => G(StyleEnum<FontStyle>.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }

        public StyleLength width { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength height { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength minWidth { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength minHeight { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength left { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength top { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength right { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength bottom { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength marginLeft { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength marginTop { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength marginRight { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength marginBottom { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength paddingLeft { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength paddingTop { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength paddingRight { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength paddingBottom { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength fontSize { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength letterSpacing { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength borderTopLeftRadius { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength borderTopRightRadius { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength borderBottomLeftRadius { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleLength borderBottomRightRadius { get => G(StyleLength.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }

        public StyleFloat flexGrow { get => G(StyleFloat.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleFloat flexShrink { get => G(StyleFloat.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleFloat borderLeftWidth { get => G(StyleFloat.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleFloat borderTopWidth { get => G(StyleFloat.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleFloat borderRightWidth { get => G(StyleFloat.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleFloat borderBottomWidth { get => G(StyleFloat.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }

        public StyleColor color { get => G(StyleColor.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleColor backgroundColor { get => G(StyleColor.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleColor borderLeftColor { get => G(StyleColor.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleColor borderTopColor { get => G(StyleColor.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleColor borderRightColor { get => G(StyleColor.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
        public StyleColor borderBottomColor { get => G(StyleColor.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }

        public StyleBackground backgroundImage { get => G(StyleBackground.Nulo); set => S(value, value.Chave == StyleKeyword.Null); }
    }

    /// <summary>The values in force on an element.</summary>
    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
    }

    /// <summary>The panel a document's tree lives in while the document is enabled.</summary>
    public interface IPanel { }

    internal sealed class Painel : IPanel
    {
        internal readonly UIDocument Documento;
        internal readonly VisualElement Raiz;
        /// <summary>The element with keyboard focus, or null.</summary>
        internal VisualElement? Foco;
        internal Painel(UIDocument d, VisualElement r) { Documento = d; Raiz = r; }
        internal bool Vivo => Documento && Documento.isActiveAndEnabled && Documento.rootVisualElement == Raiz;
    }

    // ------------------------------------------------------------------ events

    public abstract class EventBase
    {
        internal bool Parou, ParouJa;
        /// <summary>Whether the ancestors hear it on the way down (TrickleDown) and back up.</summary>
        internal virtual bool Propaga => true;
        public void StopPropagation() => Parou = true;
        public void StopImmediatePropagation() { Parou = true; ParouJa = true; }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; internal set; }
    }
    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    /// <summary>Sent to each element the pointer comes over; the ancestors do not hear it.</summary>
    public sealed class PointerEnterEvent : EventBase<PointerEnterEvent> { internal override bool Propaga => false; }
    public sealed class PointerLeaveEvent : EventBase<PointerLeaveEvent> { internal override bool Propaga => false; }
    /// <summary>A press and release over an element (Button turns it into clicked).</summary>
    public sealed class ClickEvent : EventBase<ClickEvent> { }

    public sealed class EventCallback<TEventType> : Il2CppSystem.Delegate
    {
        public EventCallback(Delegate d) : base(d) { }
        public void Invoke(TEventType evt) => Alvo?.DynamicInvoke(evt);
        public static implicit operator EventCallback<TEventType>(Action<TEventType> a) => new(a);
    }

    // ------------------------------------------------------------------ elements

    public class VisualElement : Il2CppSystem.Object, IResolvedStyle
    {
        /// <summary>Bumped by every change that can move something; layouts older than it are redone.</summary>
        internal static int Versao;
        internal static void Mudou() => Versao++;

        internal readonly List<VisualElement> Filhos = new();
        internal VisualElement? PaiFisico, PaiLogico;
        /// <summary>Set on a document's root only.</summary>
        internal Painel? PainelDaRaiz;
        internal readonly InlineStyle Uss = new();
        internal Rect Mundo = new(float.NaN, float.NaN, float.NaN, float.NaN);
        internal int VersaoDoLeiaute = -1;
        internal (int, int) TelaDoLeiaute;
        private readonly InlineStyle _estilo = new();
        private readonly HashSet<string> _classes = new();
        private readonly List<(Type tipo, Action<EventBase> chamar, bool descendo)> _callbacks = new();
        private string _nome = "";

        public VisualElement() { }

        public string name { get => _nome; set => _nome = value ?? ""; }
        public string tooltip { get; set; } = "";
        public PickingMode pickingMode { get; set; }
        public bool focusable { get; set; }
        public InlineStyle style => _estilo;
        public IResolvedStyle resolvedStyle => this;
        DisplayStyle IResolvedStyle.display => Enum(nameof(InlineStyle.display), DisplayStyle.Flex);

        /// <summary>The box relative to the parent's box (NaN while out of a panel).</summary>
        public Rect layout
        {
            get
            {
                var m = worldBound;
                var p = PaiFisico;
                return p == null ? m : new Rect(m.x - p.Mundo.x, m.y - p.Mundo.y, m.width, m.height);
            }
        }

        /// <summary>The box in panel coordinates (top-left origin; NaN while out of a panel).</summary>
        public Rect worldBound
        {
            get
            {
                var raiz = Raiz();
                if (raiz.PainelDaRaiz == null || !raiz.PainelDaRaiz.Vivo) return new Rect(float.NaN, float.NaN, float.NaN, float.NaN);
                Leiaute.Garantir(raiz);
                return Mundo;
            }
        }

        public IPanel? panel { get { var p = Raiz().PainelDaRaiz; return p != null && p.Vivo ? p : null; } }
        internal Painel? PainelVivo => (Painel?)panel;

        /// <summary>The element whose Add put this one here (a ScrollView, not its inner container).</summary>
        public VisualElement? parent => PaiLogico;
        public Hierarchy hierarchy => new(this);

        /// <summary>Where Add puts children (a ScrollView's inner container; the element itself otherwise).</summary>
        internal virtual VisualElement Conteudo => this;

        internal VisualElement Raiz()
        {
            var e = this;
            while (e.PaiFisico != null) e = e.PaiFisico;
            return e;
        }

        public void Add(VisualElement child)
        {
            if (Conteudo == this) Colocar(child, Filhos.Count);
            else Conteudo.Add(child);
            child.PaiLogico = this;
        }

        public void Insert(int index, VisualElement child)
        {
            if (Conteudo == this) Colocar(child, index);
            else Conteudo.Insert(index, child);
            child.PaiLogico = this;
        }

        /// <summary>Puts a child in this element's own list (Unity's hierarchy.Insert).</summary>
        internal void Colocar(VisualElement child, int indice)
        {
            if (child == this) throw new ArgumentException("an element cannot be its own child");
            if (child.PaiFisico == this && Filhos.IndexOf(child) < indice) indice--;
            child.RemoveFromHierarchy();
            Filhos.Insert(Math.Clamp(indice, 0, Filhos.Count), child);
            child.PaiFisico = child.PaiLogico = this;
            Mudou();
        }

        public void Clear()
        {
            foreach (var f in Conteudo.Filhos.ToArray()) f.RemoveFromHierarchy();
        }

        public void RemoveFromHierarchy()
        {
            if (PaiFisico == null) return;
            PaiFisico.Filhos.Remove(this);
            PaiFisico = PaiLogico = null;
            Mudou();
        }

        /// <summary>Moves the element to the end of its parent's children, so it draws above its siblings.</summary>
        public void BringToFront()
        {
            var p = PaiFisico;
            if (p == null || p.Filhos[^1] == this) return;
            p.Filhos.Remove(this);
            p.Filhos.Add(this);
            Mudou();
        }

        internal void AdicionarClasse(string c) => _classes.Add(c);
        public bool ClassListContains(string cls) => _classes.Contains(cls);

        /// <summary>No renderer: there is nothing to repaint.</summary>
        public void MarkDirtyRepaint() { }

        /// <summary>Takes keyboard focus when the element is focusable and shown in a panel.</summary>
        public void Focus()
        {
            var p = PainelVivo;
            if (focusable && p != null && UIElementsStandIn.Visivel(this)) p.Foco = this;
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            _callbacks.Add((typeof(TEventType), e => callback.Invoke((TEventType)e), useTrickleDown == TrickleDown.TrickleDown));
        }

        /// <summary>Runs this element's callbacks for the event in one phase (both at the target).</summary>
        internal void Chamar(EventBase e, bool descendo, bool subindo)
        {
            foreach (var (tipo, chamar, desce) in _callbacks.ToArray())
            {
                if (tipo != e.GetType() || (desce ? !descendo : !subindo)) continue;
                try { chamar(e); }
                catch (Exception ex) { Debug.LogException(ex is TargetInvocationException t && t.InnerException != null ? t.InnerException : ex); }
                if (e.ParouJa) return;
            }
        }

        // Resolved values: code's style, else the control's default, else Unity's initial value.
        internal object? Estilo(string p) => _estilo.Tem(p, out var o) || Uss.Tem(p, out o) ? o : null;
        internal float? Comprimento(string p, float referencia) => Estilo(p) is StyleLength s ? s.Valor.Pixels(referencia) : null;
        internal float Numero(string p, float padrao) => Estilo(p) is StyleFloat f ? f.Valor : padrao;
        internal T Enum<T>(string p, T padrao) where T : struct, IConvertible => Estilo(p) is StyleEnum<T> e ? e.Valor : padrao;
        internal float TamanhoDaFonte()
        {
            for (var e = this; e != null; e = e.PaiFisico)
                if (e.Comprimento(nameof(InlineStyle.fontSize), 0f) is float f) return f;
            return 12f;
        }

        /// <summary>Size of what the element holds (its in-flow children), without padding or border.</summary>
        internal virtual Vector2 MedirConteudo(float? largura) => Leiaute.MedirFilhos(this, largura);

        /// <summary>One line for Dump, or null when the element shows nothing of its own.</summary>
        internal virtual string? Descrever() => null;

        internal static string Tipo(object o)
        {
            var n = o.GetType().Name;
            int i = n.IndexOf('`');
            return i < 0 ? n : n[..i];
        }

        public struct Hierarchy
        {
            private readonly VisualElement _e;
            internal Hierarchy(VisualElement e) { _e = e; }
            public VisualElement? parent => _e.PaiFisico;
            public int childCount => _e.Filhos.Count;
            public VisualElement ElementAt(int index) => _e.Filhos[index];
            public int IndexOf(VisualElement element) => _e.Filhos.IndexOf(element);
        }
    }

    public class TextElement : VisualElement
    {
        private string _texto = "";
        public TextElement() { AdicionarClasse("unity-text-element"); }
        public virtual string text
        {
            get => _texto;
            set { value ??= ""; if (_texto == value) return; _texto = value; Mudou(); }
        }

        internal override Vector2 MedirConteudo(float? largura)
        {
            float fs = TamanhoDaFonte();
            float cw = fs * 0.55f + (Comprimento(nameof(InlineStyle.letterSpacing), 0f) ?? 0f);
            bool quebra = Enum(nameof(InlineStyle.whiteSpace), WhiteSpace.NoWrap) == WhiteSpace.Normal && largura is > 0f;
            int linhas = 0;
            float maior = 0f;
            foreach (var l in _texto.Split('\n'))
            {
                float w = l.Length * cw;
                if (quebra && w > largura!.Value) { linhas += (int)Math.Ceiling(w / largura.Value); maior = largura.Value; }
                else { linhas++; maior = Math.Max(maior, w); }
            }
            return Vector2.Max(new Vector2(maior, linhas * fs * 1.3f), base.MedirConteudo(largura));
        }

        internal override string? Descrever() => _texto.Length > 0 || name.Length > 0 ? $"{Tipo(this)}{UIElementsStandIn.Nome(this)} '{UIElementsStandIn.Linha(_texto)}'" : null;
    }

    public class Label : TextElement
    {
        public Label() : this("") { }
        public Label(string text)
        {
            AdicionarClasse("unity-label");
            Uss.paddingLeft = Uss.paddingRight = 2f;
            Uss.paddingTop = Uss.paddingBottom = 1f;
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        public Button()
        {
            AdicionarClasse("unity-button");
            focusable = true;
            Uss.marginLeft = Uss.marginRight = 3f;
            Uss.marginTop = Uss.marginBottom = 1f;
            Uss.paddingLeft = Uss.paddingRight = 6f;
            Uss.paddingTop = Uss.paddingBottom = 1f;
            Uss.borderLeftWidth = Uss.borderRightWidth = Uss.borderTopWidth = Uss.borderBottomWidth = 1f;
            Uss.unityTextAlign = TextAnchor.MiddleCenter;
            RegisterCallback<ClickEvent>(new Action<ClickEvent>(_ => clicked?.Invoke()));
        }

        /// <summary>Runs when the button is clicked (a ClickEvent reaches it).</summary>
        public Il2CppSystem.Action? clicked { get; set; }
    }

    public interface ITextSelection
    {
        bool selectAllOnFocus { get; set; }
        bool selectAllOnMouseUp { get; set; }
    }

    /// <summary>A labelled control holding a value; the label sits before the input.</summary>
    public abstract class BaseField<TValueType> : VisualElement
    {
        private TValueType _valor = default!;
        private string? _rotulo;
        private readonly Label _rotuloElemento = new();
        /// <summary>The part that shows the value.</summary>
        internal readonly VisualElement Entrada;

        internal BaseField(string? label, VisualElement entrada)
        {
            AdicionarClasse("unity-base-field");
            focusable = true;
            Uss.flexDirection = FlexDirection.Row;
            Uss.marginLeft = Uss.marginRight = 3f;
            Uss.marginTop = Uss.marginBottom = 1f;
            _rotuloElemento.AdicionarClasse("unity-base-field__label");
            _rotuloElemento.Uss.minWidth = 120f;
            Entrada = entrada;
            Entrada.AdicionarClasse("unity-base-field__input");
            Entrada.Uss.flexGrow = 1f;
            Colocar(Entrada, 0);
            this.label = label;
        }

        /// <summary>The label text; an empty one takes the label out of the field.</summary>
        public string? label
        {
            get => _rotulo;
            set
            {
                _rotulo = value;
                _rotuloElemento.text = value ?? "";
                if (string.IsNullOrEmpty(value)) _rotuloElemento.RemoveFromHierarchy();
                else if (_rotuloElemento.PaiFisico != this) Colocar(_rotuloElemento, 0);
            }
        }

        public Label labelElement => _rotuloElemento;

        public virtual TValueType value
        {
            get => _valor;
            // Unlike Unity, where a changed value sends a ChangeEvent to the field while it is in
            // a panel, this setter sends no event. Only Mostrar and the layout version follow the
            // new value.
            set
            {
                value = Ajustar(value);
                if (EqualityComparer<TValueType>.Default.Equals(_valor, value)) return;
                _valor = value;
                Mostrar();
                Mudou();
            }
        }

        /// <summary>What a value becomes before it is kept (sliders clamp it).</summary>
        internal virtual TValueType Ajustar(TValueType v) => v;
        /// <summary>Brings what the input shows up to date with the value.</summary>
        internal virtual void Mostrar() { }
        internal string TextoDoValor => Convert.ToString(_valor, CultureInfo.InvariantCulture) ?? "";

        internal override string? Descrever()
        {
            var rotulo = string.IsNullOrEmpty(_rotulo) ? "" : $" '{UIElementsStandIn.Linha(_rotulo)}'";
            return $"{Tipo(this)}{UIElementsStandIn.Nome(this)}{rotulo} value={DescreverValor()}";
        }
        internal virtual string DescreverValor() => TextoDoValor;
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        private sealed class Selecao : ITextSelection
        {
            public bool selectAllOnFocus { get; set; } = true;
            public bool selectAllOnMouseUp { get; set; } = true;
            internal int Cursor, Ancora;
        }

        private readonly Selecao _selecao = new();
        /// <summary>The text the input shows.</summary>
        internal readonly TextElement Texto = new();

        internal TextInputBaseField(string? label) : base(label, new VisualElement())
        {
            Entrada.AdicionarClasse("unity-base-text-field__input");
            Entrada.focusable = true;
            Entrada.Uss.paddingLeft = Entrada.Uss.paddingRight = 2f;
            Entrada.Uss.paddingTop = Entrada.Uss.paddingBottom = 1f;
            Entrada.Uss.borderLeftWidth = Entrada.Uss.borderRightWidth = Entrada.Uss.borderTopWidth = Entrada.Uss.borderBottomWidth = 1f;
            Entrada.Colocar(Texto, 0);
        }

        /// <summary>Whether the user may type into it (the stand-in has no typing of its own; the value stays settable by code).</summary>
        public bool isReadOnly { get; set; }
        public ITextSelection textSelection => _selecao;

        /// <summary>Selects from selectionIndex to cursorIndex; equal indices place the caret there.</summary>
        public void SelectRange(int cursorIndex, int selectionIndex)
        {
            int n = TextoDoValor.Length;
            _selecao.Cursor = Math.Clamp(cursorIndex, 0, n);
            _selecao.Ancora = Math.Clamp(selectionIndex, 0, n);
        }

        internal override void Mostrar() => Texto.text = TextoDoValor;
        internal override string DescreverValor() => $"\"{UIElementsStandIn.Linha(TextoDoValor)}\"";
    }

    public class TextField : TextInputBaseField<string>
    {
        private bool _multilinha;
        public TextField() : this(null) { }
        public TextField(string? label) : base(label)
        {
            AdicionarClasse("unity-text-field");
            Entrada.AdicionarClasse("unity-text-field__input");
            value = "";
        }

        public bool multiline { get => _multilinha; set { if (_multilinha == value) return; _multilinha = value; Mudou(); } }
    }

    /// <summary>A value dragged between lowValue and highValue, with an optional box showing it.</summary>
    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        private TValueType _baixo, _alto;
        private VisualElement? _caixa;
        private readonly TextElement _caixaTexto = new();

        internal BaseSlider(TValueType baixo, TValueType alto) : base(null, new VisualElement())
        {
            _baixo = baixo; _alto = alto;
            AdicionarClasse("unity-base-slider");
            Entrada.AdicionarClasse("unity-base-slider__input");
            Entrada.Uss.height = 16f;
            Mostrar();
        }

        public TValueType lowValue { get => _baixo; set { _baixo = value; this.value = this.value; } }
        public TValueType highValue { get => _alto; set { _alto = value; this.value = this.value; } }

        public bool showInputField
        {
            get => _caixa != null;
            set
            {
                if (value == (_caixa != null)) return;
                if (!value) { _caixa!.RemoveFromHierarchy(); _caixa = null; return; }
                // In Unity this box is an editable text or number field. Here it is a plain
                // element holding a text that only shows the value, and typing into it does
                // nothing.
                _caixa = new VisualElement();
                _caixa.AdicionarClasse("unity-base-slider__text-field");
                _caixa.Uss.width = 40f;
                _caixa.Uss.marginLeft = 4f;
                var entrada = new VisualElement();
                entrada.AdicionarClasse("unity-base-text-field__input");
                entrada.Uss.borderLeftWidth = entrada.Uss.borderRightWidth = entrada.Uss.borderTopWidth = entrada.Uss.borderBottomWidth = 1f;
                entrada.Colocar(_caixaTexto, 0);
                _caixa.Colocar(entrada, 0);
                Colocar(_caixa, Filhos.Count);
            }
        }

        internal override TValueType Ajustar(TValueType v)
        {
            var (min, max) = _baixo.CompareTo(_alto) <= 0 ? (_baixo, _alto) : (_alto, _baixo);
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }

        internal override void Mostrar() => _caixaTexto.text = TextoDoValor;
        internal override string DescreverValor() =>
            $"{TextoDoValor} [{Convert.ToString(_baixo, CultureInfo.InvariantCulture)}..{Convert.ToString(_alto, CultureInfo.InvariantCulture)}]";
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : base(0f, 10f) { }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : base(0, 10) { }
    }

    /// <summary>A drop-down over a list of choices; index and value follow each other.</summary>
    public class PopupField<T> : BaseField<T>
    {
        private readonly Il2CppSystem.Collections.Generic.List<T> _opcoes;
        private readonly TextElement _texto = new();
        private int _indice = -1;

        /// <summary>
        /// No click handler is registered, so clicking the field opens no menu, unlike Unity, where
        /// a click shows the choices to pick from. The choice changes only when code sets index or
        /// value.
        /// </summary>
        public PopupField(Il2CppSystem.Collections.Generic.List<T> choices, int defaultIndex) : base(null, new VisualElement())
        {
            _opcoes = choices;
            AdicionarClasse("unity-popup-field");
            Entrada.Uss.borderLeftWidth = Entrada.Uss.borderRightWidth = Entrada.Uss.borderTopWidth = Entrada.Uss.borderBottomWidth = 1f;
            Entrada.Colocar(_texto, 0);
            index = defaultIndex;
        }

        public int index
        {
            get => _indice;
            set { value = value >= 0 && value < _opcoes.Count ? value : -1; _indice = value; this.value = value < 0 ? default! : _opcoes[value]; }
        }

        internal override void Mostrar()
        {
            _indice = -1;
            for (int i = 0; i < _opcoes.Count; i++)
                if (EqualityComparer<T>.Default.Equals(_opcoes[i], value)) { _indice = i; break; }
            _texto.text = TextoDoValor;
        }
        internal override string DescreverValor() => $"\"{UIElementsStandIn.Linha(TextoDoValor)}\" ({_indice + 1}/{_opcoes.Count})";
    }

    /// <summary>Children go into an inner container inside a viewport; the stand-in does not scroll.</summary>
    public class ScrollView : VisualElement
    {
        private readonly VisualElement _conteudo = new();
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AdicionarClasse("unity-scroll-view");
            var janela = new VisualElement();
            janela.AdicionarClasse("unity-scroll-view__content-viewport");
            janela.Uss.flexGrow = 1f;
            janela.Uss.overflow = Overflow.Hidden;
            _conteudo.AdicionarClasse("unity-scroll-view__content-container");
            if (scrollViewMode == ScrollViewMode.Horizontal) _conteudo.Uss.flexDirection = FlexDirection.Row;
            janela.Colocar(_conteudo, 0);
            Colocar(janela, 0);
        }
        internal override VisualElement Conteudo => _conteudo;
    }

    // ------------------------------------------------------------------ documents

    public sealed class PanelSettings : ScriptableObject
    {
        /// <summary>Panels with a higher order draw above (and take input before) lower ones.</summary>
        public float sortingOrder { get; set; }
    }

    /// <summary>A tree of elements on screen: its root exists, in its own panel, while the document is enabled.</summary>
    public sealed class UIDocument : MonoBehaviour
    {
        private VisualElement? _raiz;
        public UIDocument() { }
        public UIDocument(IntPtr p) : base(p) { }

        public PanelSettings? panelSettings { get; set; }
        /// <summary>Order among the documents of one panel settings.</summary>
        public float sortingOrder { get; set; }
        public VisualElement? rootVisualElement => _raiz;

        // Like Unity: enabling builds a new root; disabling drops it with all that was added to it.
        private void OnEnable()
        {
            _raiz = new VisualElement { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
            _raiz.PainelDaRaiz = new Painel(this, _raiz);
            VisualElement.Mudou();
        }

        private void OnDisable()
        {
            if (_raiz != null) _raiz.PainelDaRaiz = null;
            _raiz = null;
            VisualElement.Mudou();
        }
    }

    // ------------------------------------------------------------------ layout

    internal static class Leiaute
    {
        private static Dictionary<(VisualElement, float, float, float), Vector2> _medidas = new();

        /// <summary>Lays out a document's tree if anything changed since the last time.</summary>
        internal static void Garantir(VisualElement raiz)
        {
            var tela = (Screen.width, Screen.height);
            if (raiz.VersaoDoLeiaute == VisualElement.Versao && raiz.TelaDoLeiaute == tela) return;
            _medidas = new();
            Colocar(raiz, new Rect(0, 0, tela.width, tela.height));
            raiz.VersaoDoLeiaute = VisualElement.Versao;
            raiz.TelaDoLeiaute = tela;
        }

        private static bool Oculto(VisualElement e) => e.Enum(nameof(InlineStyle.display), DisplayStyle.Flex) == DisplayStyle.None;
        private static bool Absoluto(VisualElement e) => e.Enum(nameof(InlineStyle.position), Position.Relative) == Position.Absolute;
        private static bool EmLinha(VisualElement e) => e.Enum(nameof(InlineStyle.flexDirection), FlexDirection.Column) is FlexDirection.Row or FlexDirection.RowReverse;

        private static (float l, float t, float r, float b) Margens(VisualElement e, float refL) =>
            (e.Comprimento(nameof(InlineStyle.marginLeft), refL) ?? 0f, e.Comprimento(nameof(InlineStyle.marginTop), refL) ?? 0f,
             e.Comprimento(nameof(InlineStyle.marginRight), refL) ?? 0f, e.Comprimento(nameof(InlineStyle.marginBottom), refL) ?? 0f);

        /// <summary>Padding plus border on each side.</summary>
        private static (float l, float t, float r, float b) Bordas(VisualElement e, float refL) =>
            ((e.Comprimento(nameof(InlineStyle.paddingLeft), refL) ?? 0f) + e.Numero(nameof(InlineStyle.borderLeftWidth), 0f),
             (e.Comprimento(nameof(InlineStyle.paddingTop), refL) ?? 0f) + e.Numero(nameof(InlineStyle.borderTopWidth), 0f),
             (e.Comprimento(nameof(InlineStyle.paddingRight), refL) ?? 0f) + e.Numero(nameof(InlineStyle.borderRightWidth), 0f),
             (e.Comprimento(nameof(InlineStyle.paddingBottom), refL) ?? 0f) + e.Numero(nameof(InlineStyle.borderBottomWidth), 0f));

        /// <summary>Border-box size from the style, else from the content; largura is the width on offer.</summary>
        internal static Vector2 Medir(VisualElement e, float? largura, Vector2 refPai)
        {
            var chave = (e, largura ?? -1f, refPai.x, refPai.y);
            if (_medidas.TryGetValue(chave, out var m)) return m;
            float? w = e.Comprimento(nameof(InlineStyle.width), refPai.x), h = e.Comprimento(nameof(InlineStyle.height), refPai.y);
            var b = Bordas(e, refPai.x);
            if (w == null || h == null)
            {
                float? dentro = (w ?? largura) is float x ? Math.Max(0f, x - b.l - b.r) : null;
                var c = e.MedirConteudo(dentro);
                w ??= c.x + b.l + b.r;
                h ??= c.y + b.t + b.b;
            }
            m = new Vector2(Math.Max(w.Value, e.Comprimento(nameof(InlineStyle.minWidth), refPai.x) ?? 0f),
                            Math.Max(h.Value, e.Comprimento(nameof(InlineStyle.minHeight), refPai.y) ?? 0f));
            return _medidas[chave] = m;
        }

        /// <summary>Size of the in-flow children stacked in the element's direction.</summary>
        internal static Vector2 MedirFilhos(VisualElement e, float? largura)
        {
            bool linha = EmLinha(e);
            bool quebra = linha && largura != null && e.Enum(nameof(InlineStyle.flexWrap), Wrap.NoWrap) == Wrap.Wrap;
            var refe = new Vector2(largura ?? 0f, 0f);
            float w = 0f, h = 0f, linhaW = 0f, linhaH = 0f;
            foreach (var f in e.Filhos)
            {
                if (Oculto(f) || Absoluto(f)) continue;
                var m = Margens(f, refe.x);
                if (!linha)
                {
                    var s = Medir(f, largura is float l ? l - m.l - m.r : null, refe);
                    w = Math.Max(w, s.x + m.l + m.r);
                    h += s.y + m.t + m.b;
                    continue;
                }
                var t = Medir(f, null, refe);
                float fw = t.x + m.l + m.r, fh = t.y + m.t + m.b;
                if (quebra && linhaW > 0f && linhaW + fw > largura!.Value) { w = Math.Max(w, linhaW); h += linhaH; linhaW = linhaH = 0f; }
                linhaW += fw;
                linhaH = Math.Max(linhaH, fh);
            }
            if (linha) { w = Math.Max(w, linhaW); h += linhaH; }
            return new Vector2(w, h);
        }

        private static void Zerar(VisualElement e, Vector2 onde)
        {
            e.Mundo = new Rect(onde.x, onde.y, 0f, 0f);
            foreach (var f in e.Filhos) Zerar(f, onde);
        }

        /// <summary>Gives the element its box and lays out its children inside it.</summary>
        private static void Colocar(VisualElement e, Rect r)
        {
            e.Mundo = r;
            var b = Bordas(e, r.width);
            var caixa = new Rect(r.x + e.Numero(nameof(InlineStyle.borderLeftWidth), 0f), r.y + e.Numero(nameof(InlineStyle.borderTopWidth), 0f),
                r.width - e.Numero(nameof(InlineStyle.borderLeftWidth), 0f) - e.Numero(nameof(InlineStyle.borderRightWidth), 0f),
                r.height - e.Numero(nameof(InlineStyle.borderTopWidth), 0f) - e.Numero(nameof(InlineStyle.borderBottomWidth), 0f));
            var conteudo = new Rect(r.x + b.l, r.y + b.t, Math.Max(0f, r.width - b.l - b.r), Math.Max(0f, r.height - b.t - b.b));
            var fluxo = new List<VisualElement>();
            foreach (var f in e.Filhos)
            {
                if (Oculto(f)) Zerar(f, conteudo.position);
                else if (!Absoluto(f)) fluxo.Add(f);
            }
            ColocarFluxo(e, conteudo, fluxo);
            foreach (var f in e.Filhos)
                if (!Oculto(f) && Absoluto(f)) ColocarAbsoluto(f, caixa, conteudo);
        }

        private static void ColocarAbsoluto(VisualElement e, Rect caixa, Rect conteudo)
        {
            var m = Margens(e, caixa.width);
            float? l = e.Comprimento(nameof(InlineStyle.left), caixa.width), t = e.Comprimento(nameof(InlineStyle.top), caixa.height);
            float? r = e.Comprimento(nameof(InlineStyle.right), caixa.width), b = e.Comprimento(nameof(InlineStyle.bottom), caixa.height);
            float? w = e.Comprimento(nameof(InlineStyle.width), caixa.width), h = e.Comprimento(nameof(InlineStyle.height), caixa.height);
            if (w == null && l != null && r != null) w = caixa.width - l.Value - r.Value - m.l - m.r;
            if (h == null && t != null && b != null) h = caixa.height - t.Value - b.Value - m.t - m.b;
            if (w == null || h == null)
            {
                var s = Medir(e, w ?? caixa.width - (l ?? 0f) - (r ?? 0f) - m.l - m.r, caixa.size);
                w ??= s.x;
                h ??= s.y;
            }
            float x = l != null ? caixa.x + l.Value + m.l : r != null ? caixa.xMax - r.Value - w.Value - m.r : conteudo.x + m.l;
            float y = t != null ? caixa.y + t.Value + m.t : b != null ? caixa.yMax - b.Value - h.Value - m.b : conteudo.y + m.t;
            Colocar(e, new Rect(x, y, w.Value, h.Value));
        }

        private sealed class Item
        {
            internal VisualElement E = null!;
            internal (float l, float t, float r, float b) M;
            internal float Principal, Cruzado, Cresce;
            internal bool CruzadoDado;
        }

        private static void ColocarFluxo(VisualElement e, Rect c, List<VisualElement> filhos)
        {
            if (filhos.Count == 0) return;
            bool linha = EmLinha(e);
            bool quebra = linha && e.Enum(nameof(InlineStyle.flexWrap), Wrap.NoWrap) == Wrap.Wrap;
            var alinhar = e.Enum(nameof(InlineStyle.alignItems), Align.Stretch);
            var justificar = e.Enum(nameof(InlineStyle.justifyContent), Justify.FlexStart);
            float tamPrincipal = linha ? c.width : c.height;
            var itens = new List<Item>();
            foreach (var f in filhos)
            {
                var m = Margens(f, c.width);
                var s = Medir(f, linha ? null : c.width - m.l - m.r, c.size);
                itens.Add(new Item
                {
                    E = f, M = m,
                    Principal = linha ? s.x : s.y,
                    Cruzado = linha ? s.y : s.x,
                    Cresce = f.Numero(nameof(InlineStyle.flexGrow), 0f),
                    CruzadoDado = (linha ? f.Comprimento(nameof(InlineStyle.height), c.height) : f.Comprimento(nameof(InlineStyle.width), c.width)) != null,
                });
            }
            float MP(Item i) => linha ? i.M.l + i.M.r : i.M.t + i.M.b;   // margins along the main axis
            float MC(Item i) => linha ? i.M.t + i.M.b : i.M.l + i.M.r;   // margins across

            var linhas = new List<List<Item>> { new() };
            float usado = 0f;
            foreach (var i in itens)
            {
                if (quebra && linhas[^1].Count > 0 && usado + i.Principal + MP(i) > tamPrincipal) { linhas.Add(new()); usado = 0f; }
                linhas[^1].Add(i);
                usado += i.Principal + MP(i);
            }

            float cruzInicio = linha ? c.y : c.x;
            foreach (var ln in linhas)
            {
                float livre = tamPrincipal - ln.Sum(i => i.Principal + MP(i));
                float cresce = ln.Sum(i => i.Cresce);
                if (livre > 0f && cresce > 0f) { foreach (var i in ln) i.Principal += livre * i.Cresce / cresce; livre = 0f; }
                float inicio = 0f, espaco = 0f;
                if (livre > 0f)
                    switch (justificar)
                    {
                        case Justify.Center: inicio = livre / 2f; break;
                        case Justify.FlexEnd: inicio = livre; break;
                        case Justify.SpaceBetween: espaco = ln.Count > 1 ? livre / (ln.Count - 1) : 0f; break;
                        case Justify.SpaceAround: espaco = livre / ln.Count; inicio = espaco / 2f; break;
                    }
                float tamCruz = quebra ? ln.Max(i => i.Cruzado + MC(i)) : (linha ? c.height : c.width);
                float pos = (linha ? c.x : c.y) + inicio;
                foreach (var i in ln)
                {
                    float cruz = alinhar == Align.Stretch && !i.CruzadoDado ? Math.Max(0f, tamCruz - MC(i)) : i.Cruzado;
                    float desloc = alinhar switch
                    {
                        Align.Center => (tamCruz - cruz - MC(i)) / 2f,
                        Align.FlexEnd => tamCruz - cruz - MC(i),
                        _ => 0f,
                    };
                    var r = linha
                        ? new Rect(pos + i.M.l, cruzInicio + desloc + i.M.t, i.Principal, cruz)
                        : new Rect(cruzInicio + desloc + i.M.l, pos + i.M.t, cruz, i.Principal);
                    Colocar(i.E, r);
                    pos += i.Principal + MP(i) + espaco;
                }
                cruzInicio += tamCruz;
            }
        }
    }

    // ------------------------------------------------------------------ host and tests

    /// <summary>
    /// The player's side of the UI for the host and the tests: clicks, key events, pointer hover,
    /// finding an element by its text, and the visible tree as text.
    /// </summary>
    public static class UIElementsStandIn
    {
        /// <summary>Elements under the pointer, deepest first.</summary>
        private static readonly List<VisualElement> _sobre = new();

        /// <summary>Live enabled documents, the front-most (highest panel, then document order) first.</summary>
        internal static List<UIDocument> Documentos() =>
            UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.InstanceID)
                .Where(d => d.isActiveAndEnabled && d.rootVisualElement != null)
                .OrderByDescending(d => d.panelSettings != null ? d.panelSettings.sortingOrder : 0f)
                .ThenByDescending(d => d.sortingOrder)
                .ThenByDescending(d => d.GetInstanceID())
                .ToList();

        /// <summary>In a live panel and neither it nor an ancestor has display:none.</summary>
        internal static bool Visivel(VisualElement e)
        {
            for (var x = e; x != null; x = x.PaiFisico)
                if (x.Enum(nameof(InlineStyle.display), DisplayStyle.Flex) == DisplayStyle.None) return false;
            return e.panel != null;
        }

        internal static string Linha(string s) => s.Replace("\r", "").Replace("\n", "\\n");
        internal static string Nome(VisualElement e) => e.name.Length > 0 ? " #" + e.name : "";

        /// <summary>
        /// Clicks the element as the player would: the pointer moves onto its centre (hover
        /// events), the Input System's mouse gets a left press and release there for the next
        /// frame, focus goes to the nearest focusable element, and a ClickEvent goes to the element
        /// and bubbles up, so a Button on the way runs clicked.
        /// </summary>
        public static void Click(VisualElement element)
        {
            var r = element.worldBound;
            if (!float.IsNaN(r.x))
            {
                var c = r.center;
                Sobre(c);
                UnityEngine.InputSystem.InputStandIn.Clicar(new Vector2(c.x, Screen.height - c.y));
            }
            var p = element.PainelVivo;
            if (p != null)
            {
                var f = element;
                while (f != null && !f.focusable) f = f.PaiFisico;
                p.Foco = f;
            }
            Despachar(element, new ClickEvent());
        }

        /// <summary>
        /// The first visible element (front-most document first, then tree order) whose text, field
        /// label or field value is the text; failing that, the first that contains it, ignoring case.
        /// </summary>
        public static VisualElement? FindByText(string text)
        {
            var todos = new List<(VisualElement e, string[] textos)>();
            foreach (var d in Documentos()) Juntar(d.rootVisualElement!, todos);
            return todos.FirstOrDefault(x => x.textos.Any(t => t.Trim() == text.Trim())).e
                ?? todos.FirstOrDefault(x => x.textos.Any(t => t.Contains(text, StringComparison.OrdinalIgnoreCase))).e;
        }

        private static void Juntar(VisualElement e, List<(VisualElement, string[])> todos)
        {
            if (e.Enum(nameof(InlineStyle.display), DisplayStyle.Flex) == DisplayStyle.None) return;
            switch (e)
            {
                case TextElement t: if (t.text.Length > 0) todos.Add((e, new[] { t.text })); break;
                case TextField f: todos.Add((e, new[] { f.label ?? "", f.value ?? "" })); return;
                case BaseField<float> s: todos.Add((e, new[] { s.label ?? "" })); return;
                case BaseField<int> s: todos.Add((e, new[] { s.label ?? "" })); return;
                case BaseField<string> s: todos.Add((e, new[] { s.label ?? "", s.value ?? "" })); return;
            }
            foreach (var f in e.Filhos.ToArray()) Juntar(f, todos);
        }

        /// <summary>The visible elements of a type, front-most document first, in tree order (how empty text boxes are found).</summary>
        public static List<T> FindAll<T>() where T : VisualElement
        {
            var l = new List<T>();
            void Ver(VisualElement e)
            {
                if (e.Enum(nameof(InlineStyle.display), DisplayStyle.Flex) == DisplayStyle.None) return;
                if (e is T t) l.Add(t);
                foreach (var f in e.Filhos.ToArray()) Ver(f);
            }
            foreach (var d in Documentos()) Ver(d.rootVisualElement!);
            return l;
        }

        /// <summary>A key goes down: KeyDownEvent to the focused element (else the front-most document's root), trickling down and bubbling up.</summary>
        public static void KeyDown(KeyCode keyCode) => Despachar(AlvoDoTeclado(), new KeyDownEvent { keyCode = keyCode });
        public static void KeyUp(KeyCode keyCode) => Despachar(AlvoDoTeclado(), new KeyUpEvent { keyCode = keyCode });

        private static VisualElement? AlvoDoTeclado()
        {
            var docs = Documentos();
            foreach (var d in docs)
            {
                var p = d.rootVisualElement!.PainelDaRaiz;
                if (p?.Foco != null && p.Foco.panel == p && Visivel(p.Foco)) return p.Foco;
            }
            return docs.FirstOrDefault()?.rootVisualElement;
        }

        /// <summary>
        /// The pointer is at a panel position (top-left origin): elements it left get
        /// PointerLeaveEvent, those it came over PointerEnterEvent.
        /// </summary>
        internal static void Sobre(Vector2 pos)
        {
            var novo = new List<VisualElement>();
            for (var e = Escolher(pos); e != null; e = e.PaiFisico) novo.Add(e);
            foreach (var e in _sobre.ToArray())
                if (!novo.Contains(e) && e.panel != null) Despachar(e, new PointerLeaveEvent());
            var antes = _sobre.ToList();
            _sobre.Clear();
            _sobre.AddRange(novo);
            for (int i = novo.Count - 1; i >= 0; i--)
                if (!antes.Contains(novo[i])) Despachar(novo[i], new PointerEnterEvent());
        }

        /// <summary>The Input System's mouse moved (screen position, bottom-left origin).</summary>
        internal static void PonteiroMoveu(Vector2 tela) => Sobre(new Vector2(tela.x, Screen.height - tela.y));

        /// <summary>The top-most pickable element under a panel position, across the documents.</summary>
        internal static VisualElement? Escolher(Vector2 pos)
        {
            foreach (var d in Documentos())
            {
                var raiz = d.rootVisualElement!;
                Leiaute.Garantir(raiz);
                var e = Escolher(raiz, pos);
                if (e != null) return e;
            }
            return null;
        }

        private static VisualElement? Escolher(VisualElement e, Vector2 pos)
        {
            if (e.Enum(nameof(InlineStyle.display), DisplayStyle.Flex) == DisplayStyle.None) return null;
            for (int i = e.Filhos.Count - 1; i >= 0; i--)
                if (Escolher(e.Filhos[i], pos) is VisualElement f) return f;
            return e.pickingMode == PickingMode.Position && e.Mundo.Contains(pos) ? e : null;
        }

        /// <summary>Trickle-down through the ancestors, the target's own callbacks, then bubble-up (if the event propagates).</summary>
        internal static void Despachar(VisualElement? alvo, EventBase e)
        {
            if (alvo == null) return;
            var caminho = new List<VisualElement>();
            for (var x = alvo.PaiFisico; x != null; x = x.PaiFisico) caminho.Add(x);
            if (e.Propaga)
                for (int i = caminho.Count - 1; i >= 0 && !e.Parou; i--) caminho[i].Chamar(e, true, false);
            if (!e.Parou) alvo.Chamar(e, true, true);
            if (e.Propaga)
                for (int i = 0; i < caminho.Count && !e.Parou; i++) caminho[i].Chamar(e, false, true);
        }

        /// <summary>
        /// The visible part of the tree, one line per element that shows something: "Type #name
        /// 'text'" or "Type 'label' value=…", indented two spaces per shown ancestor. Fields are one
        /// line each (their inner parts are not listed).
        /// </summary>
        public static string Dump(VisualElement root)
        {
            var sb = new StringBuilder();
            Escrever(root, 0, sb, true);
            return sb.ToString();
        }

        private static void Escrever(VisualElement e, int nivel, StringBuilder sb, bool sempre)
        {
            if (e.Enum(nameof(InlineStyle.display), DisplayStyle.Flex) == DisplayStyle.None) return;
            var linha = e.Descrever();
            if (linha == null && e.Estilo(nameof(InlineStyle.backgroundImage)) is StyleBackground bg && bg.Valor.Textura != null)
                linha = $"{VisualElement.Tipo(e)}{Nome(e)} image='{bg.Valor.Textura.name}'";
            if (linha == null && (sempre || e.name.Length > 0)) linha = VisualElement.Tipo(e) + Nome(e);
            if (linha != null) { sb.Append(' ', nivel * 2).AppendLine(linha); nivel++; }
            if (e is BaseField<string> || e is BaseField<float> || e is BaseField<int>) return;
            foreach (var f in e.Conteudo.Filhos.ToArray()) Escrever(f, nivel, sb, false);
        }
    }
}
