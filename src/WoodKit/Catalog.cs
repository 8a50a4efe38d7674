using System;
using System.Collections.Generic;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace WoodKit;

internal enum PlaceKind { Ground }

/// <summary>An item the mod sells and the player can place.</summary>
internal sealed class ItemSpec
{
    public string Id, Name, Description;
    public PlaceKind Kind;
    public float Price, RotateStep;
    public int StackLimit;
    public Color IconColor;
    /// <summary>Builds a new model of the item, at the origin.</summary>
    public Func<GameObject> BuildModel;
}

internal static class Catalog
{
    internal static readonly List<ItemSpec> Specs = new();

    /// <summary>
    /// Registers the item and lists it in both hardware shops at its price times
    /// Kit.PriceMultiplier(). While the sibling mod is installed it sells the item itself, so only
    /// the message Host.Init was given is logged.
    /// </summary>
    public static void Add(ItemSpec spec)
    {
        Specs.Add(spec);
        if (Host.SiblingInstalled) { Core.Log.Msg(Host.SiblingMessage); return; }
        foreach (var shop in ShopInterface.AllShops)
            if (shop.ShopName.EndsWith("Hardware"))
                shop.Listings.Add(new ShopListing { ItemId = spec.Id, Name = spec.Name, Description = spec.Description, Price = spec.Price * Kit.PriceMultiplier() });
    }
}
