/*
 * Stand-in for BepInEx's loader: finds the [BepInPlugin] classes in a plugin's assembly, makes a
 * GameObject for each and adds the plugin as its component (so Unity calls its Awake, and its
 * Update every frame). The stand-in server and the tests share it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new();

        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            var loaded = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                Console.WriteLine($"[Message:   BepInEx] Loading [{info.Name} {info.Version}]");
                loaded.Add((BaseUnityPlugin)new GameObject(info.Name).AddComponent(type));
            }
            Plugins.AddRange(loaded);
            return loaded;
        }

        /// <summary>Takes the loaded plugins' objects away, so a test can load them anew.</summary>
        public static void Unload()
        {
            foreach (var plugin in Plugins) UnityEngine.Object.Destroy(plugin.gameObject);
            Plugins.Clear();
        }
    }
}
