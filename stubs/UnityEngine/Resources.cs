/*
 * Stand-in for Unity's assets: Resources.Load of an asset by its path, TextAsset (a text file) and
 * Sprite (an image; here only a name). The game's stand-ins make their assets in the class
 * constructor of the asset's type, which Load runs before it looks.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>The assets by path, as put there by the class constructors of their types.</summary>
        public static readonly Dictionary<string, Object> s_assets = new();

        public static T Load<T>(string path) where T : Object
        {
            RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
            return s_assets.TryGetValue(path, out var asset) ? asset as T : null;
        }
    }

    public class TextAsset(string text) : Object
    {
        public string text { get; } = text;
    }

    public class Sprite : Object
    {
    }
}
