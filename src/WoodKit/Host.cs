using System;
using FybCommon;
using MelonLoader;
using UnityEngine;

namespace WoodKit;

/// <summary>
/// Joins the mod to the game: its settings and log, the sibling mod, world loads and unloads, and
/// the hint for what the player faces.
/// </summary>
internal static class Host
{
    private const string Sibling = "Fortify Your Base";

    /// <summary>Set by the mod once it has started.</summary>
    public static bool Ok;
    internal static string Prefix = "", SiblingMessage, Hint;
    private static Action _onLoad, _onUnload;
    private static bool _inWorld;

    /// <summary>
    /// Creates the preferences category id (shown as name), keeps the mod's logger and what to do
    /// when a world loads and unloads. prefix starts the ids of the mod's items; siblingMessage is
    /// logged instead of listing them while the sibling mod is installed.
    /// </summary>
    public static void Init(MelonMod mod, string id, string name, string prefix, string siblingMessage, Action onLoad, Action onUnload)
    {
        MelonPreferences.CreateCategory(id, name);
        Core.Log.Logger = mod.LoggerInstance;
        Prefix = prefix;
        SiblingMessage = siblingMessage;
        _onLoad = onLoad;
        _onUnload = onUnload;
    }

    internal static bool SiblingInstalled => MelonBase.RegisteredMelons.Exists(m => m.Info?.Name == Sibling);

    /// <summary>
    /// Once a frame: runs onLoad when a world has loaded and onUnload when it has gone, then the
    /// kit's frame. True only when the mod is Ok and in the world.
    /// </summary>
    public static bool Update()
    {
        if (!Ok) return false;
        bool inWorld = FortifyApi.InGame;
        if (inWorld != _inWorld)
        {
            _inWorld = inWorld;
            if (inWorld) _onLoad?.Invoke();
            else { Placement.All.Clear(); Hint = null; _onUnload?.Invoke(); }
        }
        if (inWorld) Kit.Tick();
        return inWorld;
    }

    /// <summary>The hint for what the player faces, under the middle of the screen.</summary>
    public static void DrawHint()
    {
        if (string.IsNullOrEmpty(Hint)) return;
        Ui.Text(new Rect(0f, Screen.height * 0.6f, Screen.width, 36f), Hint, 18, Color.white, TextAnchor.MiddleCenter, true, false);
    }
}
