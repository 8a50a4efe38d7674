/*
 * Registers the self-playing piano with the mod host. At initialization it sets up the host
 * callbacks, a price preference, a save hook and the shop catalog item, then wires up the piano's
 * use, removal and busy handlers. Each frame, the piano and play-along logic run only when
 * Host.Update returns true. While in game, OnGUI draws either the play-along menu or the host
 * hint.
 */
using System;
using MelonLoader;
using UnityEngine;
using WoodKit;
using FybCommon;

[assembly: MelonInfo(typeof(PlayerPianoMod.PianoCore), "Player Piano", "1.0.0", "Player Piano")]

namespace PlayerPianoMod;

/// <summary>
/// Player Piano: a shop grand-piano decoration with a player that plays itself.
///
/// It plays the bundled classical pieces and any MIDI songs put in UserData/PlayerPiano, with the
/// keys moving as it plays; its menu offers autoplay or a falling-notes game.
/// PriceMultiplier is the config knob.
/// </summary>
public sealed class PianoCore : MelonMod
{
    internal const string PianoId = "pp_piano";
    private static MelonPreferences_Entry<float> _price;

    public override void OnInitializeMelon()
    {
        try
        {
            // The first callback restores the play-along state and reloads the pianos. The second
            // closes and resets them, and the close has its own try so both resets still run if it
            // throws.
            Host.Init(this, "PlayerPiano", "Player Piano", "pp_",
                "Fortify Your Base is installed and sells its own player piano, so Player Piano doesn't add a second one to the shops. Pianos you placed with Player Piano still play.",
                () => { PlayAlong.Restore(); PlayerPiano.Reload(); },
                () => { try { PlayAlong.Close(); } catch { } PlayerPiano.Reset(); PlayAlong.Reset(); });
            _price = MelonPreferences.GetCategory("PlayerPiano").CreateEntry("PriceMultiplier", 1f,
                "Price multiplier", "Multiplies the piano's shop price (1 = normal, 0 = free). Applies after a game restart.");
            // This is a delegate, so it reads the preference each time it is called and falls back
            // to 1 while the entry is null.
            Kit.PriceMultiplier = () => _price?.Value ?? 1f;
            FortifyApi.SetNotifyIcon("grandfatherclock");
            FortifyApi.BeforeSave += PlayAlong.Save;

            Catalog.Add(new ItemSpec
            {
                Id = PianoId, Name = "Player Piano", Kind = PlaceKind.Ground, Price = 2500f, RotateStep = 90f, StackLimit = 2,
                IconColor = new Color(0.05f, 0.05f, 0.06f),
                BuildModel = Models.GrandPiano,
                Description = "A black grand piano with a bench that plays itself: over a hundred classical pieces, keys moving as it plays, plus any MIDI songs you put in UserData/PlayerPiano. Press E for the menu: autoplay, or play it yourself in a falling-notes game."
            });

            Kit.Use[PianoId] = (Placement.Placed p, RaycastHit hit, out string hint) => PlayerPiano.TryUse(p, out hint);
            // Removal events fire for every placed item, so only pianos are passed on to the piano
            // logic.
            Kit.Removed += p =>
            {
                if (p?.Spec?.Id == PianoId) PlayerPiano.OnPickedUp(p);
            };
            // While the play-along menu is open, the player counts as busy.
            Kit.Busy = () => PlayAlong.IsOpen;
            Kit.DevGiveKey = KeyCode.P;
            // This is set only after every step above succeeds, so if any of them throws, OnGUI
            // stays off.
            Host.Ok = true;
            LoggerInstance.Msg("Player Piano loaded. The piano is at Dan's Hardware and Handy Hank's Hardware. Your own MIDI songs go in UserData/PlayerPiano.");
        }
        catch (Exception e)
        {
            LoggerInstance.Error("Player Piano couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
        }
    }

    public override void OnUpdate()
    {
        if (!Host.Update()) return;
        // Errors are logged only when the frame count is a multiple of 600, so an error that
        // repeats every frame doesn't flood the log.
        try { PlayerPiano.Update(); PlayAlong.Update(); }
        catch (Exception e) { if (Time.frameCount % 600 == 0) LoggerInstance.Warning("Piano: " + e.Message); }
    }

    public override void OnGUI()
    {
        if (!Host.Ok || !FortifyApi.InGame) return;
        try { Ui.Capture(); } catch { }
        // GUI errors are swallowed, and the hint is drawn only while the play-along menu is
        // closed.
        if (PlayAlong.IsOpen) { try { PlayAlong.DrawGui(); } catch { } }
        else Host.DrawHint();
    }
}
