using MelonLoader;
using UnityEngine;

namespace WoodKit;

/// <summary>
/// What every part of the kit shares: the game's interact key and the mod's log.
/// </summary>
internal static class Core
{
    /// <summary>The game's interact key.</summary>
    public const KeyCode ViewKey = KeyCode.E;

    /// <summary>
    /// The mod's log. Host.Init hands it the mod's logger; before that it writes through
    /// MelonLoader's own.
    /// </summary>
    public static class Log
    {
        internal static MelonLogger.Instance Logger;

        public static void Msg(string text)
        {
            if (Logger != null) Logger.Msg(text);
            else MelonLogger.Msg(text);
        }

        public static void Warning(string text)
        {
            if (Logger != null) Logger.Warning(text);
            else MelonLogger.Warning(text);
        }
    }
}
