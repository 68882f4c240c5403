/*
 * Stand-in for the match playback's substitutes: the bench people (Player_*(Clone)) sit in the
 * dugouts, and every frame the game puts each one back on his seat, as it places every person of
 * the match each frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jogo
{
    public sealed class Reservas : MonoBehaviour
    {
        public Reservas() { }
        public Reservas(IntPtr p) : base(p) { }
        /// <summary>Each substitute and his seat (local to the stadium builder).</summary>
        internal readonly List<(Transform T, Vector3 Lugar)> Lugares = new();

        private void Update()
        {
            foreach (var (t, lugar) in Lugares) if (t != null) t.localPosition = lugar;
        }
    }
}
