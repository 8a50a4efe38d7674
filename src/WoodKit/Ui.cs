using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace WoodKit;

/// <summary>
/// Immediate-mode helpers over GUI. Capture reads the current event once per OnGUI; the rest draw
/// with GUI.Label, and Button and Click answer the click it read.
/// </summary>
internal static class Ui
{
    private static Vector2 _mouse;
    private static bool _click;
    private static GUIStyle _solid;
    private static readonly Dictionary<int, GUIStyle> Styles = new();

    public static void Capture()
    {
        var e = Event.current;
        if (e == null) return;
        _mouse = e.mousePosition;
        _click = e.type == EventType.MouseDown && e.button == 0;
    }

    public static bool Hover(Rect r) => r.Contains(_mouse);

    /// <summary>True for the click inside r; one click answers one caller.</summary>
    public static bool Click(Rect r)
    {
        if (!_click || !r.Contains(_mouse)) return false;
        _click = false;
        Event.current?.Use();
        return true;
    }

    public static void Fill(Rect r, Color c)
    {
        if (_solid == null || _solid.normal.background == null)
        {
            var tx = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tx.SetPixels32(new Il2CppStructArray<Color32>(new[] { new Color32(255, 255, 255, 255) }));
            tx.Apply();
            tx.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _solid = new GUIStyle();
            _solid.normal.background = tx;
        }
        Color save = GUI.color;
        GUI.color = c;
        GUI.Label(r, "", _solid);
        GUI.color = save;
    }

    /// <summary>An outline of the given width inside r.</summary>
    public static void Frame(Rect r, Color c, float width)
    {
        Fill(new Rect(r.x, r.y, r.width, width), c);
        Fill(new Rect(r.x, r.yMax - width, r.width, width), c);
        Fill(new Rect(r.x, r.y + width, width, r.height - 2f * width), c);
        Fill(new Rect(r.xMax - width, r.y + width, width, r.height - 2f * width), c);
    }

    public static void Text(Rect r, string text, int size, Color c, TextAnchor anchor, bool bold, bool wrap)
    {
        int id = ((size * 16 + (int)anchor) * 2 + (bold ? 1 : 0)) * 2 + (wrap ? 1 : 0);
        if (!Styles.TryGetValue(id, out var style))
            Styles[id] = style = new GUIStyle(GUI.skin.label)
                { fontSize = size, alignment = anchor, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap };
        style.normal.textColor = c;
        GUI.Label(r, text, style);
    }

    /// <summary>A button; on marks it as the chosen one of a row. True when clicked while enabled.</summary>
    public static bool Button(Rect r, string label, bool enabled = true, int fontSize = 16, bool on = false)
    {
        Fill(r, on ? new Color(.32f, .22f, .50f, .95f) : enabled && Hover(r) ? new Color(1f, 1f, 1f, .16f) : new Color(1f, 1f, 1f, .07f));
        Frame(r, new Color(1f, .85f, .45f, enabled ? .6f : .2f), 1f);
        Text(r, label, fontSize, enabled ? Color.white : new Color(1f, 1f, 1f, .35f), TextAnchor.MiddleCenter, true, true);
        return enabled && Click(r);
    }
}
