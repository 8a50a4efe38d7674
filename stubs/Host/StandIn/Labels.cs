// What the screen shows: every label GUI.Label drew in the current frame's repaint, in the order drawn.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class Labels
    {
        public sealed record Label(Rect Rect, string Text, Color Color);

        public static readonly List<Label> Drawn = new();

        /// <summary>The texts drawn this frame, top to bottom, then left to right; fills are left out.</summary>
        public static List<string> Texts()
        {
            var shown = Drawn.FindAll(l => !string.IsNullOrEmpty(l.Text));
            shown.Sort((a, b) => a.Rect.y != b.Rect.y ? a.Rect.y.CompareTo(b.Rect.y) : a.Rect.x.CompareTo(b.Rect.x));
            return shown.ConvertAll(l => l.Text.Replace("\n", " / "));
        }
    }
}
