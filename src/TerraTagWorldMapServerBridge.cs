/*
 * Patches the server's world map message handler with a Harmony prefix so that map layer payloads
 * addressed to "terratag" are passed on to the registered TerraTag map layer. Init and Dispose use
 * a flag so that patching and unpatching each happen at most once per cycle. The prefix returns
 * void, so the original handler still runs after it for every message.
 */
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace TerraTag
{
    /// <summary>
    /// Server: intercepts incoming map layer requests so clients can reach the TerraTag map layer
    /// through the same messaging channel as the world map.
    /// </summary>
    internal static class TerraTagWorldMapServerBridge
    {
        private static Harmony harmony;
        private static bool patched;

        public static void Init(ICoreServerAPI sapi)
        {
            if (patched) return;

            // The same id is passed to UnpatchAll, so Dispose removes only patches registered
            // under this id.
            harmony = new Harmony("terratag.worldmap.serverbridge");
            harmony.Patch(
                AccessTools.Method(typeof(WorldMapManager), "OnMapLayerDataReceivedServer"),
                prefix: new HarmonyMethod(typeof(TerraTagWorldMapServerBridge), nameof(OnMapLayerDataReceivedServer_Prefix))
            );

            // Set after patching succeeds; further Init calls do nothing until Dispose clears it.
            patched = true;
        }

        public static void Dispose()
        {
            if (!patched) return;

            try
            {
                harmony?.UnpatchAll("terratag.worldmap.serverbridge");
            }
            catch
            {
            }

            // Clearing both lets a later Init patch again.
            harmony = null;
            patched = false;
        }

        /// <summary>
        /// Harmony injects arguments by parameter name, so these names must match the original
        /// method's parameters; __instance is the manager receiving the message.
        /// </summary>
        private static void OnMapLayerDataReceivedServer_Prefix(
            WorldMapManager __instance,
            IServerPlayer fromPlayer,
            MapLayerUpdate msg)
        {
            try
            {
                if (__instance == null || fromPlayer == null || msg == null) return;
                if (msg.Maplayers == null || msg.Maplayers.Length == 0) return;

                // Only the first TerraTagMapLayer is used; without one, nothing is forwarded.
                var layer = __instance.MapLayers?.FirstOrDefault(x => x is TerraTagMapLayer) as TerraTagMapLayer;
                if (layer == null) return;

                for (int i = 0; i < msg.Maplayers.Length; i++)
                {
                    var m = msg.Maplayers[i];
                    if (m == null) continue;
                    // Exact match on "terratag"; each matching entry with data is forwarded
                    // separately, so one message can cause several calls.
                    if (m.ForMapLayer != "terratag") continue;

                    var data = m.Data;
                    if (data == null || data.Length == 0) continue;

                    layer.OnDataFromClientServer(fromPlayer, data);
                }
            }
            catch
            {
                // Never let map plumbing exceptions bubble into the server message pump.
            }
        }
    }
}
