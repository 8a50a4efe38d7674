using System.Collections.Generic;
using UnityEngine;

namespace WoodKit;

internal static class Placement
{
    /// <summary>An item set down in the world.</summary>
    internal sealed class Placed
    {
        public ItemSpec Spec;
        public GameObject Go;
    }

    /// <summary>Everything placed in the loaded world.</summary>
    internal static readonly List<Placed> All = new();

    public static Placed Place(ItemSpec spec, Vector3 at, Quaternion rotation)
    {
        var go = spec.BuildModel();
        go.name = spec.Id;
        go.transform.position = at;
        go.transform.rotation = rotation;
        var p = new Placed { Spec = spec, Go = go };
        All.Add(p);
        return p;
    }

    /// <summary>The placed item that t is part of, or null.</summary>
    public static Placed Of(Transform t)
    {
        for (; t != null; t = t.parent)
            foreach (var p in All)
                if (p.Go != null && p.Go.transform == t) return p;
        return null;
    }
}
