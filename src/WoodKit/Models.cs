using UnityEngine;

namespace WoodKit;

/// <summary>
/// The items' models, built as a hierarchy of named parts; the game draws no mesh for them here,
/// what the code moves is the parts.
/// </summary>
internal static class Models
{
    private const float WhiteKey = 0.0235f;
    // Pitch classes of the black keys: C#, D#, F#, G#, A#.
    private const int BlackKeys = 1 << 1 | 1 << 3 | 1 << 6 | 1 << 8 | 1 << 10;

    /// <summary>
    /// A grand piano, 1.5 m wide and 2 m deep: its keyboard of 88 keys, Key_21 .. Key_108, runs along
    /// the front (-z) edge at 0.72 m, each key resting at height 0 on its key bed, and the bench
    /// stands in front of it, on the side PlayAlong.MoveToBench seats the player on.
    /// </summary>
    public static GameObject GrandPiano()
    {
        var root = new GameObject("GrandPiano");
        var body = root.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.5f, 0.4f);
        body.size = new Vector3(1.5f, 1f, 2f);
        Transform white = Part(root.transform, "WhiteKeys", new Vector3(0f, 0.72f, -0.5f));
        Transform black = Part(root.transform, "BlackKeys", new Vector3(0f, 0.735f, -0.45f));
        float left = -52 * WhiteKey / 2f;
        int whites = 0;
        for (int midi = 21; midi <= 108; midi++)
        {
            // A black key sits on the line between the white keys either side of it.
            if ((BlackKeys >> (midi % 12) & 1) != 0) Part(black, "Key_" + midi, new Vector3(left + whites * WhiteKey, 0f, 0f));
            else Part(white, "Key_" + midi, new Vector3(left + (whites++ + 0.5f) * WhiteKey, 0f, 0f));
        }
        Part(root.transform, "Bench", new Vector3(0f, 0.48f, -1.1f));
        return root;
    }

    private static Transform Part(Transform parent, string name, Vector3 at)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = at;
        return t;
    }
}
