/*
 * Stand-in for the Input System package (UnityEngine.InputSystem) as the stadium studio reads it:
 * Keyboard.current (keys by Key, f9Key, escapeKey) and Mouse.current (position, delta, scroll,
 * leftButton), whose button controls tell isPressed and wasPressedThisFrame. InputStandIn is the
 * host's and tests' side: press and release keys, type text (one character a frame, with Shift
 * for the upper row, US layout), move, press and release the mouse, scroll. As in the real
 * system, what the host does between frames reaches the devices at the start of the next frame
 * (UnityEngine.Motor.InicioDoQuadro), before the scripts' Update, and holds for that one frame;
 * the UI stand-in gets the matching key events and pointer hover at the same moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

namespace UnityEngine.InputSystem
{
    /// <summary>Keyboard keys (the Input System's numbering).</summary>
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, Quote = 5, Semicolon = 6, Comma = 7, Period = 8, Slash = 9, Minus = 13,
        A = 15, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1 = 41, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0 = 50,
        LeftShift = 51, RightShift = 52, LeftCtrl = 55, RightCtrl = 56, Escape = 60,
        LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64, Backspace = 65, Home = 68, End = 69, Delete = 71,
        NumpadEnter = 77, Numpad0 = 84, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public sealed class Keyboard
    {
        internal readonly Dictionary<Key, KeyControl> Teclas = System.Enum.GetValues<Key>().Where(k => k != Key.None).ToDictionary(k => k, k => new KeyControl());
        internal Keyboard() { }
        public static Keyboard current => InputStandIn.Teclado;
        public KeyControl this[Key key] => Teclas[key];
        public KeyControl f9Key => Teclas[Key.F9];
        public KeyControl escapeKey => Teclas[Key.Escape];
    }

    public sealed class Mouse
    {
        internal Mouse() { }
        public static Mouse current => InputStandIn.Rato;
        /// <summary>Screen position in pixels, bottom-left origin.</summary>
        public Vector2Control position { get; } = new();
        /// <summary>Movement since the previous frame.</summary>
        public Vector2Control delta { get; } = new();
        /// <summary>Wheel movement this frame (y: up is positive).</summary>
        public Vector2Control scroll { get; } = new();
        public ButtonControl leftButton { get; } = new();
    }

    /// <summary>
    /// What the player does, for the host and the tests. Everything takes effect at the start of
    /// the next frame.
    /// </summary>
    public static class InputStandIn
    {
        internal static readonly Keyboard Teclado = new();
        internal static readonly Mouse Rato = new();
        private static readonly Queue<(Key tecla, bool shift)> _fila = new();
        private static (Key tecla, bool shift)? _digitada;
        private static Vector2 _ratoPos;
        private static float _rolagem;

        static InputStandIn() { Motor.InicioDoQuadro += Quadro; }

        public static void Press(Key key) => Teclado[key].Apertar();
        public static void Release(Key key) => Teclado[key].Soltar();

        /// <summary>
        /// Types the text one character a frame (key down that frame, up the next), with Shift for
        /// capitals and the upper row; "\n" is Enter. Characters a US keyboard has no key for are
        /// skipped. Typing is true until the last key is up.
        /// </summary>
        public static void Type(string text)
        {
            foreach (var c in text)
                if (TeclaDe(c) is { } t) _fila.Enqueue(t);
        }
        public static bool Typing => _fila.Count > 0 || _digitada != null;

        /// <summary>Moves the mouse to a screen position (pixels, bottom-left origin).</summary>
        public static void MoveMouse(float x, float y) => _ratoPos = new Vector2(x, y);
        public static void PressMouse() => Rato.leftButton.Apertar();
        public static void ReleaseMouse() => Rato.leftButton.Soltar();
        /// <summary>Turns the wheel (positive: away from the player, zooming in).</summary>
        public static void Scroll(float y) => _rolagem += y;

        /// <summary>A left click at a screen position (what UIElementsStandIn.Click gives the Input System).</summary>
        internal static void Clicar(Vector2 tela)
        {
            MoveMouse(tela.x, tela.y);
            PressMouse();
            ReleaseMouse();
        }

        private static (Key, bool)? TeclaDe(char c)
        {
            if (c >= 'a' && c <= 'z') return (Key.A + (c - 'a'), false);
            if (c >= 'A' && c <= 'Z') return (Key.A + (c - 'A'), true);
            if (c >= '0' && c <= '9') return (System.Enum.Parse<Key>("Digit" + c), false);
            int d = ")!@#$%^&*(".IndexOf(c);
            if (d >= 0) return (System.Enum.Parse<Key>("Digit" + d), true);
            return c switch
            {
                ' ' => (Key.Space, false), '\n' => (Key.Enter, false),
                '-' => (Key.Minus, false), '_' => (Key.Minus, true),
                '.' => (Key.Period, false), '>' => (Key.Period, true),
                ',' => (Key.Comma, false), '<' => (Key.Comma, true),
                '/' => (Key.Slash, false), '?' => (Key.Slash, true),
                ';' => (Key.Semicolon, false), ':' => (Key.Semicolon, true),
                '\'' => (Key.Quote, false), '"' => (Key.Quote, true),
                _ => null,
            };
        }

        private static KeyCode CodigoDe(Key k) => k switch
        {
            >= Key.A and <= Key.Z => KeyCode.A + (k - Key.A),
            >= Key.Digit1 and <= Key.Digit9 => KeyCode.Alpha1 + (k - Key.Digit1),
            Key.Digit0 => KeyCode.Alpha0,
            >= Key.Numpad0 and <= Key.Numpad9 => KeyCode.Keypad0 + (k - Key.Numpad0),
            >= Key.F1 and <= Key.F12 => KeyCode.F1 + (k - Key.F1),
            Key.Space => KeyCode.Space, Key.Enter => KeyCode.Return, Key.Tab => KeyCode.Tab, Key.Quote => KeyCode.Quote,
            Key.Semicolon => KeyCode.Semicolon, Key.Comma => KeyCode.Comma, Key.Period => KeyCode.Period, Key.Slash => KeyCode.Slash,
            Key.Minus => KeyCode.Minus, Key.LeftShift => KeyCode.LeftShift, Key.RightShift => KeyCode.RightShift,
            Key.LeftCtrl => KeyCode.LeftControl, Key.RightCtrl => KeyCode.RightControl, Key.Escape => KeyCode.Escape,
            Key.LeftArrow => KeyCode.LeftArrow, Key.RightArrow => KeyCode.RightArrow, Key.UpArrow => KeyCode.UpArrow,
            Key.DownArrow => KeyCode.DownArrow, Key.Backspace => KeyCode.Backspace, Key.Home => KeyCode.Home, Key.End => KeyCode.End,
            Key.Delete => KeyCode.Delete, Key.NumpadEnter => KeyCode.KeypadEnter,
            _ => KeyCode.None,
        };

        /// <summary>Start of a frame: the devices take what happened since the last one.</summary>
        private static void Quadro()
        {
            var shift = Teclado[Key.LeftShift];
            if (_digitada is (Key tecla, bool comShift))
            {
                Teclado[tecla].Soltar();
                if (comShift) shift.Soltar();
                _digitada = null;
            }
            if (_fila.Count > 0)
            {
                var (t, s) = _fila.Dequeue();
                // Shift only when it is not already held, so only a Shift pressed here is let go.
                bool nossoShift = s && !shift.Fisico;
                if (nossoShift) shift.Apertar();
                Teclado[t].Apertar();
                _digitada = (t, nossoShift);
            }
            var desceram = new List<Key>();
            var subiram = new List<Key>();
            foreach (var (k, c) in Teclado.Teclas)
            {
                var (desceu, subiu) = c.Quadro();
                if (desceu) desceram.Add(k);
                if (subiu) subiram.Add(k);
            }
            Rato.leftButton.Quadro();
            var antes = Rato.position.Valor;
            Rato.delta.Valor = _ratoPos - antes;
            Rato.position.Valor = _ratoPos;
            Rato.scroll.Valor = new Vector2(0f, _rolagem);
            _rolagem = 0f;

            foreach (var k in desceram) UIElementsStandIn.KeyDown(CodigoDe(k));
            foreach (var k in subiram) UIElementsStandIn.KeyUp(CodigoDe(k));
            if (_ratoPos != antes) UIElementsStandIn.PonteiroMoveu(_ratoPos);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button or key: the state the frame started with, and whether it went down in that frame.</summary>
    public class ButtonControl
    {
        /// <summary>The state the host set (reaches isPressed at the next frame).</summary>
        internal bool Fisico;
        private int _descidas, _subidas;
        private bool _apertado, _apertou;

        public bool isPressed => _apertado;
        public bool wasPressedThisFrame => _apertou;

        internal void Apertar() { if (Fisico) return; Fisico = true; _descidas++; }
        internal void Soltar() { if (!Fisico) return; Fisico = false; _subidas++; }

        /// <summary>New frame: a press (or press and release) since the last one counts for this frame only.</summary>
        internal (bool desceu, bool subiu) Quadro()
        {
            _apertou = _descidas > 0;
            bool subiu = _subidas > 0;
            _apertado = Fisico;
            _descidas = _subidas = 0;
            return (_apertou, subiu);
        }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        internal Vector2 Valor;
        public Vector2 ReadValue() => Valor;
    }
}
