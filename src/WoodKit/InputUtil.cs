using UnityEngine;

namespace WoodKit;

internal static class InputUtil
{
    /// <summary>The key went down this frame.</summary>
    public static bool Down(KeyCode key) => Input.GetKeyDown(key);

    /// <summary>The key is held.</summary>
    public static bool Held(KeyCode key) => Input.GetKey(key);
}
