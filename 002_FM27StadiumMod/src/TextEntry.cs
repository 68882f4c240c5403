/*
 * The studio's own typing. Its text boxes are read-only and never take the engine's focus, so the
 * game's shortcuts cannot fire while the user types; StadiumWindow.TickFieldFocus hands the box
 * that was clicked to Begin instead. Tick then reads the Input System keyboard each frame: the
 * keys pressed this frame are turned into characters from a US-layout table (Shift gives the
 * upper row), inserted at a caret kept here, and Backspace, Delete, the arrows, Home and End edit
 * or move that caret. Esc finishes the edit, as does Enter in a one-line box (in a multiline box
 * it starts a new line) and a click elsewhere (End). The box being edited gets a pink underline
 * while it owns the keyboard.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace FM27StadiumMod
{
    /// <summary>Keyboard entry into the studio's read-only text boxes.</summary>
    internal static class TextEntry
    {
        /// <summary>The box being edited, or null.</summary>
        public static TextField Active { get; private set; }

        private static int _caret;
        private static StyleColor _oldColor;
        private static StyleFloat _oldWidth;

        /// <summary>Character keys with their plain and shifted character (US layout).</summary>
        private static readonly List<(Key key, char plain, char shifted)> Chars = BuildChars();

        private static List<(Key, char, char)> BuildChars()
        {
            var l = new List<(Key, char, char)>();
            for (char c = 'A'; c <= 'Z'; c++) l.Add((Enum.Parse<Key>(c.ToString()), char.ToLowerInvariant(c), c));
            for (int d = 0; d <= 9; d++)
            {
                l.Add((Enum.Parse<Key>("Digit" + d), (char)('0' + d), ")!@#$%^&*("[d]));
                l.Add((Enum.Parse<Key>("Numpad" + d), (char)('0' + d), (char)('0' + d)));
            }
            l.Add((Key.Space, ' ', ' '));
            l.Add((Key.Minus, '-', '_'));
            l.Add((Key.Period, '.', '>'));
            l.Add((Key.Comma, ',', '<'));
            l.Add((Key.Slash, '/', '?'));
            l.Add((Key.Semicolon, ';', ':'));
            l.Add((Key.Quote, '\'', '"'));
            return l;
        }

        /// <summary>Starts editing f with the caret at the end; a click on the active box keeps the caret.</summary>
        public static void Begin(TextField f)
        {
            if (f == null || f == Active) return;
            End();
            Active = f;
            _caret = f.value?.Length ?? 0;
            _oldColor = f.style.borderBottomColor;
            _oldWidth = f.style.borderBottomWidth;
            f.style.borderBottomColor = new StyleColor(new Color(0.90f, 0.00f, 0.49f));
            f.style.borderBottomWidth = new StyleFloat(2f);
            ShowCaret(f);
        }

        /// <summary>Finishes editing; the box keeps the text typed so far.</summary>
        public static void End()
        {
            var f = Active;
            if (f == null) return;
            Active = null;
            f.style.borderBottomColor = _oldColor;
            f.style.borderBottomWidth = _oldWidth;
        }

        public static void Tick()
        {
            var f = Active;
            if (f == null) return;
            // The box left the panel (window rebuilt or closed).
            if (f.panel == null) { End(); return; }
            var kb = Keyboard.current;
            if (kb == null) return;
            bool enter = kb[Key.Enter].wasPressedThisFrame || kb[Key.NumpadEnter].wasPressedThisFrame;
            if (kb[Key.Escape].wasPressedThisFrame || (enter && !f.multiline))
            {
                End();
                return;
            }
            var s = f.value ?? "";
            // Another control may have replaced the value since the last frame.
            _caret = Mathf.Clamp(_caret, 0, s.Length);
            bool shift = kb[Key.LeftShift].isPressed || kb[Key.RightShift].isPressed;
            bool ctrl = kb[Key.LeftCtrl].isPressed || kb[Key.RightCtrl].isPressed;
            var typed = new StringBuilder();
            if (!ctrl)
                foreach (var (key, plain, shifted) in Chars)
                    if (kb[key].wasPressedThisFrame) typed.Append(shift ? shifted : plain);
            if (enter) typed.Append('\n');
            if (typed.Length > 0) { s = s.Insert(_caret, typed.ToString()); _caret += typed.Length; }
            if (kb[Key.Backspace].wasPressedThisFrame && _caret > 0) { s = s.Remove(_caret - 1, 1); _caret--; }
            if (kb[Key.Delete].wasPressedThisFrame && _caret < s.Length) s = s.Remove(_caret, 1);
            if (kb[Key.LeftArrow].wasPressedThisFrame) _caret = Math.Max(0, _caret - 1);
            if (kb[Key.RightArrow].wasPressedThisFrame) _caret = Math.Min(s.Length, _caret + 1);
            if (kb[Key.Home].wasPressedThisFrame) _caret = 0;
            if (kb[Key.End].wasPressedThisFrame) _caret = s.Length;
            if (s != (f.value ?? "")) f.value = s;
            ShowCaret(f);
        }

        /// <summary>An empty selection at the caret, where the engine draws one.</summary>
        private static void ShowCaret(TextField f)
        {
            try { f.SelectRange(_caret, _caret); } catch { }
        }
    }
}
