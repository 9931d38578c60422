/*
 * Stand-in for the game's small helpers.
 */
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static class Utils
{
    /// <summary>The prefab's name of a scene instance: its name without the "(Clone)" that copies carry.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        var clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name[..clone] : name;
    }

    public static byte[] Compress(byte[] data)
    {
        var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(data, 0, data.Length);
        return output.ToArray();
    }

    public static byte[] Decompress(byte[] data)
    {
        var output = new MemoryStream();
        using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress)) gzip.CopyTo(output);
        return output.ToArray();
    }
}
