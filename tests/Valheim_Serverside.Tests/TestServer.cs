/*
 * Starts the plugin as the stand-in loader does and a fresh stand-in world for each test. Harmony's
 * patches and the features' state live for the whole process, so every test is in one collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Valheim_Serverside;
using Xunit;

[CollectionDefinition("Server", DisableParallelization = true)]
public class ServerCollection { }

public static class TestServer
{
    public static string Folder { get; private set; }

    /// <summary>Writes the config file with these "Section.Key" settings, then loads the plugin anew.</summary>
    public static void LoadPlugin(params (string setting, object value)[] settings)
    {
        DedicatedServer.Stop(false);
        Folder = Path.Combine(Path.GetTempPath(), "vs-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        Directory.SetCurrentDirectory(Folder);
        var lines = settings.GroupBy(s => s.setting.Split('.')[0])
            .SelectMany(g => new[] { $"[{g.Key}]" }.Concat(g.Select(s => $"{s.setting.Split('.')[1]} = {Convert.ToString(s.value, System.Globalization.CultureInfo.InvariantCulture)}")));
        File.WriteAllLines(Path.Combine(Folder, "BepInEx", "config", ServersidePlugin.GUID + ".cfg"), lines);
        Reload();
    }

    /// <summary>Takes the plugin and its patches away and loads it again from its config file.</summary>
    public static void Reload()
    {
        new Harmony(ServersidePlugin.GUID).UnpatchAll(ServersidePlugin.GUID);
        Chainloader.Unload();
        Chainloader.Load(typeof(ServersidePlugin).Assembly);
    }

    /// <summary>Starts a fresh world (or loads the saved one of that name) in the test's folder.</summary>
    public static void StartWorld(string name = "TestWorld")
    {
        DedicatedServer.Stop(false);
        DedicatedServer.Start(name, Path.Combine(Folder, "saves"));
        PlayerLoop.Step(0.05f);
    }

    public static void Restart(string name = "TestWorld")
    {
        DedicatedServer.Stop(true);
        StartWorld(name);
    }

    public static SimulatedPlayer Join(string name, Vector3 position = default) =>
        SimulatedPlayer.Join(name, "host-" + name, position);

    public static List<SimulatedPlayer> JoinMany(int count) =>
        Enumerable.Range(1, count).Select(i => Join("player" + i)).ToList();
}
