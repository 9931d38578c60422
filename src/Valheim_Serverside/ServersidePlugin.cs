/*
 * The plugin's start: BepInEx finds this class, and Unity calls Awake once and Update every frame.
 * Awake binds the settings, patches the game with the nested patch classes of every enabled
 * feature whose requirements hold, and registers the features' console commands; Update drives
 * the player messages and each enabled feature's Tick.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using FeaturesLib;
using HarmonyLib;
using PatchingLib;
using Requirements;
using Valheim_Serverside.Features;

namespace Valheim_Serverside
{
    [BepInPlugin(GUID, "Valheim_Serverside", "1.0.0")]
    public class ServersidePlugin : BaseUnityPlugin
    {
        public const string GUID = "Valheim_Serverside";

        public static ManualLogSource logger;

        static AvailableFeatures s_features;
        static Harmony s_harmony;

        void Awake()
        {
            logger = Logger;
            PluginConfiguration.Configuration.Bind(Config);

            s_features = new AvailableFeatures()
                .AddFeature(new PlayerLimit())
                .AddFeature(new PublicWithoutPassword())
                .AddFeature(new DeathLog())
                .AddFeature(new StatCredit())
                .AddFeature(new WorldIndex())
                .AddFeature(new DvergrTrade())
                .AddFeature(new ActivityLog())
                .AddFeature(new RpcCensus())
                .AddFeature(new PortalLock())
                .AddFeature(new WardGuard())
                .AddFeature(new WebMap())
                .AddFeature(new Decay())
                .AddFeature(new AntiCheat());
            var requirements = new PatchRequirements().AddRequirement(new PatchRequirement.DebugBuild());

            s_harmony = new Harmony(GUID);
            foreach (var type in s_features.GetAllNestedTypes())
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                var unmet = type.GetCustomAttributes<PatchRequiresAttribute>().FirstOrDefault(r => !requirements.IsAllowed(r.requirement_name));
                if (unmet != null)
                {
                    logger.LogInfo($"{type.Name} is not applied: it requires {unmet.requirement_name}");
                    continue;
                }
                s_harmony.CreateClassProcessor(type).Patch();
            }

            // A command answers even while its feature is off, so it can say so.
            foreach (var feature in s_features._features)
            {
                var console = feature.GetType().GetMethod("Console", BindingFlags.Public | BindingFlags.Static, [typeof(string[])]);
                if (console == null) continue;
                var command = feature.GetType().Name.ToLowerInvariant();
                new Terminal.ConsoleCommand(command, $"{command} (see its answer)", args =>
                    args.Context.AddString((string)console.Invoke(null, [args.Args])));
            }
            logger.LogInfo($"Started with {string.Join(", ", s_features.EnabledFeatures().Select(f => f.GetType().Name))}");
        }

        void Update()
        {
            PlayerMessages.Tick();
            foreach (var feature in s_features.EnabledFeatures())
                feature.GetType().GetMethod("Tick", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes)?.Invoke(null, null);
        }
    }
}
