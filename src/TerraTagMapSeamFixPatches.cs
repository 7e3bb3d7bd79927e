/*
 * Replaces the vanilla draw of each non-HUD map chunk at zoom 6 or below. The chunk's world origin
 * is converted to view coordinates, and the texture is drawn with its screen rectangle snapped
 * outward to whole pixels. Above zoom 6, for HUD maps, or when the component or map is null,
 * vanilla Render runs; a missing or disposed texture draws nothing.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace TerraTag
{
    [HarmonyPatch]
    public static class TerraTagMapSeamFixPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MultiChunkMapComponent), "Render")]
        public static bool MultiChunkMapComponent_Render_Prefix(MultiChunkMapComponent __instance, GuiElementMap map, float dt)
        {
            if (__instance == null || map == null) return true; // run vanilla
            if (TerraTagHarmony.IsHudMapElem(map)) return true;
            if (map.ZoomLevel > 6f) return true; // run vanilla

            if (__instance.Texture == null || __instance.Texture.Disposed) return false;

            Vec3d worldStart = new Vec3d(__instance.chunkCoord.X * 32.0, 0, __instance.chunkCoord.Y * 32.0);
            Vec2f chPos = new Vec2f();
            map.TranslateWorldPosToViewPos(worldStart, ref chPos);

            // Normal chunk bounds. No over-extension.
            double x = map.Bounds.renderX + chPos.X;
            double y = map.Bounds.renderY + chPos.Y;

            double x2 = x + __instance.Texture.Width * map.ZoomLevel;
            double y2 = y + __instance.Texture.Height * map.ZoomLevel;

            // Snap outward to whole pixels so neighbouring chunks leave no seams.
            int left = (int)Math.Floor(x);
            int top = (int)Math.Floor(y);
            int right = (int)Math.Ceiling(x2);
            int bottom = (int)Math.Ceiling(y2);

            // Example: x 10.3 and a width of 32 × 0.7 give x2 32.7, so left is 10, right is 33 and
            // renderW is 23. The next chunk starts at floor(32.7) = 32, overlapping this one by a
            // pixel. Max keeps each size at least one pixel.
            int renderW = Math.Max(1, right - left);
            int renderH = Math.Max(1, bottom - top);

            map.Api.Render.Render2DTexture(
                __instance.Texture.TextureId,
                left,
                top,
                renderW,
                renderH,
                __instance.renderZ
            );

            // Skip vanilla
            return false;
        }
    }
}
