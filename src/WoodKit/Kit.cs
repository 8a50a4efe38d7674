using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace WoodKit;

/// <summary>
/// The mod's hooks into the placed items: what using one does, what happens when one is picked
/// up, when the player is busy, and the key that gives a new one.
/// </summary>
internal static class Kit
{
    /// <summary>Called every frame the player faces the item; true when it handled the use, with the hint to show.</summary>
    internal delegate bool UseHandler(Placement.Placed p, RaycastHit hit, out string hint);

    private const float Reach = 3f, PickUpHold = 1f, GiveDistance = 2.2f;

    public static Func<float> PriceMultiplier = () => 1f;
    /// <summary>By item id.</summary>
    public static readonly Dictionary<string, UseHandler> Use = new();
    public static event Action<Placement.Placed> Removed;
    /// <summary>While true, nothing is faced, used or picked up.</summary>
    public static Func<bool> Busy = () => false;
    /// <summary>Sets a new item down in front of the player; the game has no inventory to give it into.</summary>
    public static KeyCode DevGiveKey = KeyCode.None;

    private static Placement.Placed _holding;
    private static float _held;

    /// <summary>One frame in the world: giving, facing, using and picking up.</summary>
    internal static void Tick()
    {
        Host.Hint = null;
        if (Busy()) { _holding = null; return; }
        if (DevGiveKey != KeyCode.None && InputUtil.Down(DevGiveKey)) Give();

        var eye = PlayerSingleton<PlayerCamera>.Instance.transform;
        Placement.Placed p = null;
        if (Physics.Raycast(eye.position, eye.forward, out var hit, Reach)) p = Placement.Of(hit.transform);
        if (p != null && Use.TryGetValue(p.Spec.Id, out var use) && use(p, hit, out var hint)) Host.Hint = hint;

        // Holding the right mouse button on the same item for a second picks it up.
        _held = p != null && p == _holding && Input.GetMouseButton(1) ? _held + Time.unscaledDeltaTime : 0f;
        _holding = p;
        if (_held < PickUpHold) return;
        _holding = null;
        _held = 0f;
        Placement.All.Remove(p);
        UnityEngine.Object.Destroy(p.Go);
        Removed?.Invoke(p);
    }

    /// <summary>The mod's item, set down ahead of the player and turned to face the way they look, in RotateStep steps.</summary>
    private static void Give()
    {
        var spec = Catalog.Specs.Find(s => s.Id.StartsWith(Host.Prefix));
        if (spec == null) return;
        Transform player = PlayerSingleton<PlayerMovement>.Instance.transform;
        Vector3 ahead = new Vector3(player.forward.x, 0f, player.forward.z).normalized;
        float yaw = MathF.Atan2(ahead.x, ahead.z) * 180f / MathF.PI;
        if (spec.RotateStep > 0f) yaw = MathF.Round(yaw / spec.RotateStep) * spec.RotateStep;
        Placement.Place(spec, player.position + ahead * GiveDistance, Quaternion.Euler(0f, yaw, 0f));
    }
}
