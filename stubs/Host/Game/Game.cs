// Stand-in for the game's own assemblies: the player (movement and camera singletons), the two
// hardware shops with their listings, and the save system (the loaded save's folder, and events
// when a save loads and when the game saves). StandIn.World drives them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public class PlayerSingleton<T> : Component where T : PlayerSingleton<T>
    {
        public static T Instance { get; private set; }
        public PlayerSingleton() => Instance = (T)this;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public sealed class PlayerMovement : DevUtilities.PlayerSingleton<PlayerMovement>
    {
        public bool CanMove { get; set; } = true;

        public void Teleport(Vector3 position, Quaternion rotation, bool resetVelocity)
        {
            transform.position = position;
            transform.rotation = rotation;
        }
    }

    /// <summary>On the player's head: its transform is where the player looks from.</summary>
    public sealed class PlayerCamera : DevUtilities.PlayerSingleton<PlayerCamera>
    {
        public readonly List<string> ActiveUIElements = new();
        public bool CanLook { get; private set; } = true;

        public void AddActiveUIElement(string name)
        {
            if (!ActiveUIElements.Contains(name)) ActiveUIElements.Add(name);
        }

        public void RemoveActiveUIElement(string name) => ActiveUIElements.Remove(name);
        public void SetCanLook(bool canLook) => CanLook = canLook;
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public sealed class ShopInterface
    {
        public static readonly List<ShopInterface> AllShops = new() { new("Dan's Hardware"), new("Handy Hank's Hardware") };

        public string ShopName { get; }
        public readonly List<ShopListing> Listings = new();

        private ShopInterface(string name) => ShopName = name;
    }

    public sealed class ShopListing
    {
        public string ItemId, Name, Description;
        public float Price;
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public static class SaveManager
    {
        /// <summary>The loaded save's folder; null out of the world.</summary>
        public static string LoadedSaveFolder { get; internal set; }
        public static event Action onLoadComplete, onSaveStart;

        internal static void Loaded() => onLoadComplete?.Invoke();
        internal static void Saving() => onSaveStart?.Invoke();
    }
}
