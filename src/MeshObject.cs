using System;
using System.Collections.Generic;
using UnityEngine;

namespace SlingMod;

/// <summary>The objects this mod owns by name, and the one place they are
/// counted and destroyed.</summary>
internal static class MeshObject
{
    /// <summary>
    /// Entries Unity has destroyed compare equal to null and stay in the list until Prune removes
    /// them.
    /// </summary>
    private static readonly List<GameObject> made = new();

    /// <summary>Running total of GameObjects made, since assembly load.</summary>
    public static int CreatedTotal;

    /// <summary>Makes a GameObject, sets its material, and turns off the things
    /// that only cost. Every object this mod owns goes through here.</summary>
    public static GameObject Create(string name, Mesh mesh,
        Material material, out MeshRenderer renderer)
    {
        GameObject go = new(name);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        renderer = go.AddComponent<MeshRenderer>();
        if (material != null)
        {
            renderer.sharedMaterial = material;
        }
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        made.Add(go);
        CreatedTotal++;
        // Dead handles are swept only once the list passes 400, rather than scanning it on every
        // Create.
        if (made.Count > 400)
        {
            Prune();
        }
        return go;
    }

    /// <summary>Destroys nothing. Drops the handles of objects unity has already
    /// destroyed out from under us, because the list would otherwise hold those
    /// references and Alive could never reach zero.</summary>
    private static int Prune()
    {
        // Unity's == reports a destroyed object as null even while the C# reference still exists.
        made.RemoveAll(g => g == null);
        return made.Count;
    }

    /// <summary>Every GameObject this mod made and has not yet destroyed.</summary>
    public static int Alive() => Prune();

    /// <summary>Every GameObject this mod made and has not yet destroyed,
    /// leaving out the body mounts.</summary>
    public static int AliveExceptMounts()
    {
        Prune();
        int n = 0;
        foreach (GameObject g in made) if (!IsMount(g)) n++;
        return n;
    }

    /// <summary>Destroys every object this mod made except the body mounts,
    /// with their meshes and materials, and drops those handles from the list.</summary>
    public static int Sweep()
    {
        int destroyed = 0;
        // Walks backwards so RemoveAt does not shift entries that are still to be visited.
        for (int i = made.Count - 1; i >= 0; i--)
        {
            GameObject g = made[i];
            if (g == null) { made.RemoveAt(i); continue; }
            if (IsMount(g)) continue;
            MeshFilter mf = g.GetComponent<MeshFilter>();
            MeshRenderer mr = g.GetComponent<MeshRenderer>();
            // The mesh and material are read off before the object is queued for destruction, and
            // are then destroyed with it.
            Mesh m = mf != null ? mf.sharedMesh : null;
            Material mat = mr != null ? mr.sharedMaterial : null;
            UnityEngine.Object.Destroy(g);
            if (m != null) UnityEngine.Object.Destroy(m);
            if (mat != null) UnityEngine.Object.Destroy(mat);
            made.RemoveAt(i);
            destroyed++;
        }
        return destroyed;
    }

    /// <summary>
    /// Mounts are told apart by this name prefix alone. Mounts names its views "SlingMount" + index
    /// and "SlingMountHip" + index, so a mount under any other name would be swept.
    /// </summary>
    private static bool IsMount(GameObject g) => g.name.StartsWith("SlingMount");

    /// <summary>A one-line census by name: how many of each kind of GameObject
    /// this mod has out there, and how many it has ever made.</summary>
    public static string Describe()
    {
        int alive = Prune();
        Dictionary<string, int> byName = new();
        foreach (GameObject g in made)
        {
            // TryGetValue leaves n at 0 for a name not seen yet, so the first sighting counts as
            // 1.
            byName.TryGetValue(g.name, out int n);
            byName[g.name] = n + 1;
        }
        System.Text.StringBuilder sb = new();
        sb.Append(alive).Append(" alive of ").Append(CreatedTotal).Append(" made");
        foreach (KeyValuePair<string, int> kv in byName)
        {
            sb.Append(", ").Append(kv.Key).Append(" x").Append(kv.Value);
        }
        return sb.ToString();
    }
}
