/*
 * Reworks the world map element's mouse input, zoom and chunk loading. Clicks go first to the
 * TerraTag layer's context menu. While lasso mode is active, left-button drags become lasso drags
 * instead of vanilla handling, and the wheel is blocked while lasso points exist. The ZoomAdd
 * prefix replaces vanilla zoom with clamped limits, resizes the block view and calls
 * EnsureMapFullyLoaded. That method's prefix caps the chunk span and, when the cap applies, builds
 * the load and unload lists itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace TerraTag
{
    [HarmonyPatch]
    public static class TerraTagMapPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GuiElementMap), "OnMouseDownOnElement")]
        public static bool GuiElementMap_OnMouseDownOnElement_Prefix(GuiElementMap __instance, ICoreClientAPI api,
            MouseEvent args)
        {
            // Context-menu handling comes first for left and right buttons, so a click the menu
            // consumes never reaches lasso or vanilla handling.
            var layer = TerraTagMapLayer.ClientInstance;
            if (layer == null) return true; // not ready yet, run vanilla

            if (args.Button == EnumMouseButton.Right || args.Button == EnumMouseButton.Left)
            {
                if (layer.TryHandleContextMenuMouseDown(__instance, args.X, args.Y, args.Button))
                {
                    __instance.IsDragingMap = false;
                    args.Handled = true;
                    return false;
                }
            }

            if (!TerraTagLassoState.Active) return true;                  // run vanilla
            if (args.Button != EnumMouseButton.Left) return true;         // run vanilla

            // IsDragingMap is cleared and vanilla is skipped, so the left press goes only to the
            // layer's BeginDrag.
            __instance.IsDragingMap = false;
            layer.BeginDrag(__instance, args.X, args.Y);
            args.Handled = true;
            return false; // skip vanilla
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GuiElementMap), "OnMouseMove")]
        public static void GuiElementMap_OnMouseMove_Postfix(GuiElementMap __instance, ICoreClientAPI api,
            MouseEvent args)
        {
            // Vanilla OnMouseMove has already run, so IsDragingMap is cleared again after it.
            // Nothing happens unless the layer reports IsDragging.
            if (!TerraTagLassoState.Active) return;
            var layer = TerraTagMapLayer.ClientInstance;
            if (layer == null || !layer.IsDragging) return;

            __instance.IsDragingMap = false;
            layer.UpdateDrag(__instance, args.X, args.Y);
            args.Handled = true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GuiElementMap), "OnMouseUp")]
        public static void GuiElementMap_OnMouseUp_Postfix(GuiElementMap __instance, ICoreClientAPI api,
            MouseEvent args)
        {
            // Harmony runs this even when the OnMouseUp prefix below skipped vanilla.
            if (!TerraTagLassoState.Active) return;
            var layer = TerraTagMapLayer.ClientInstance;
            if (layer == null || !layer.IsDragging) return;

            layer.EndDrag(__instance, args.X, args.Y);
            args.Handled = true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GuiElementMap), "OnMouseUp")]
        public static bool GuiElementMap_OnMouseUp_Prefix(GuiElementMap __instance, ICoreClientAPI api,
            MouseEvent args)
        {
            var layer = TerraTagMapLayer.ClientInstance;
            if (layer == null) return true;

            // While the lasso is active and the menu is open, right-button and no-button releases
            // are swallowed; left releases still reach vanilla.
            if (TerraTagLassoState.Active && layer.IsContextMenuOpen &&
                (args.Button == EnumMouseButton.Right || args.Button == EnumMouseButton.None))
            {
                args.Handled = true;
                return false;
            }

            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GuiElementMap), "OnMouseWheel")]
        public static bool GuiElementMap_OnMouseWheel_Prefix(GuiElementMap __instance, ICoreClientAPI api,
            MouseWheelEventArgs args)
        {
            // Block zooming while lasso points exist.
            var layer = TerraTagMapLayer.ClientInstance;
            // A null or empty ViewPoints allows vanilla zoom, and a single point is enough to
            // block it.
            if (layer != null && layer.ViewPoints != null && layer.ViewPoints.Count > 0)
            {
                args.SetHandled(true);
                return false; // skip vanilla
            }

            return true; // run vanilla
        }

        // Cap the requested chunk span so an extreme zoom value can never ask
        // for more chunks than the game can stream.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GuiElementMap), "EnsureMapFullyLoaded")]
        public static bool GuiElementMap_EnsureMapFullyLoaded_Prefix(GuiElementMap __instance)
        {
            if (__instance == null) return true;
            if (TerraTagHarmony.IsHudMapElem(__instance)) return true;

            // The cap is the number of 32-block chunks that fill the element at zoom 0.25 (4
            // blocks per pixel), plus two. Example: an 800 px wide element gives ceil(800 / 0.25 /
            // 32) + 2 = 102.
            int maxChunksX = (int)Math.Ceiling(__instance.Bounds.InnerWidth / 0.25 / 32.0) + 2;
            int maxChunksZ = (int)Math.Ceiling(__instance.Bounds.InnerHeight / 0.25 / 32.0) + 2;
            if (maxChunksX < 1) maxChunksX = 1;
            if (maxChunksZ < 1) maxChunksZ = 1;

            // Dividing by 32 turns the block bounds into inclusive chunk coordinates, so chunks 10
            // to 120 need 111.
            Cuboidi cb = __instance.CurrentBlockViewBounds.ToCuboidi();
            cb.Div(32);

            int needX = cb.X2 - cb.X1 + 1;
            int needZ = cb.Z2 - cb.Z1 + 1;

            if (needX <= maxChunksX && needZ <= maxChunksZ)
            {
                return true; // within the safe cap, let vanilla run
            }

            if (needX > maxChunksX)
            {
                // The capped range is centred on the midpoint of the requested one, and integer
                // division rounds that midpoint toward zero.
                int cx = (cb.X1 + cb.X2) / 2;
                SetCappedAxis(cx, maxChunksX, out cb.X1, out cb.X2);
            }

            if (needZ > maxChunksZ)
            {
                int cz = (cb.Z1 + cb.Z2) / 2;
                SetCappedAxis(cz, maxChunksZ, out cb.Z1, out cb.Z2);
            }

            // Vanilla EnsureMapFullyLoaded body, but with the chunk view bounds
            // capped so we never request more than the safe count.
            EnsureCappedMapLoaded(__instance, cb);

            return false; // skip vanilla
        }

        static void SetCappedAxis(int center, int maxCount, out int min, out int max)
        {
            // Puts the extra chunk on the positive side. Example: center 65 and maxCount 102 give
            // half 50 and rem 51, so min 15 and max 116, an inclusive span of 102.
            int half = (maxCount - 1) / 2;
            int rem = maxCount - 1 - half;
            min = center - half;
            max = center + rem;
        }

        static void EnsureCappedMapLoaded(GuiElementMap mapElem, Cuboidi chunkViewBounds)
        {
            // Unchanged bounds fire neither callback.
            if (mapElem.chunkViewBoundsBefore.Equals(chunkViewBounds)) return;

            if (mapElem.viewChangedSync != null)
            {
                mapElem.viewChangedSync(chunkViewBounds.X1, chunkViewBounds.Z1, chunkViewBounds.X2, chunkViewBounds.Z2);
            }

            List<FastVec2i> toLoad = new List<FastVec2i>();
            List<FastVec2i> toUnload = new List<FastVec2i>();

            Cuboidi prev = mapElem.chunkViewBoundsBefore;
            // A zero-size previous box marks the first load: every chunk is queued and nothing is
            // unloaded.
            bool first = prev.SizeX == 0 && prev.SizeZ == 0;

            // Directions are signed and aligned with the actual view change.
            // Positive direction walks from the negative edge; negative direction
            // walks from the positive edge.
            int dirX = chunkViewBounds.X2 > prev.X2 ? 1 : -1;
            int dirZ = chunkViewBounds.Z2 > prev.Z2 ? 1 : -1;

            // The walk direction only sets the order of toLoad. A chunk is queued when the old
            // bounds neither contain nor touch it.
            FastVec3i p = new FastVec3i(dirX > 0 ? chunkViewBounds.X1 : chunkViewBounds.X2, 0, chunkViewBounds.Z1);

            while ((dirX > 0 && p.X <= chunkViewBounds.X2) ||
                   (dirX < 0 && p.X >= chunkViewBounds.X1))
            {
                p.Z = dirZ > 0 ? chunkViewBounds.Z1 : chunkViewBounds.Z2;

                while ((dirZ > 0 && p.Z <= chunkViewBounds.Z2) ||
                       (dirZ < 0 && p.Z >= chunkViewBounds.Z1))
                {
                    if (first || !prev.ContainsOrTouches(p))
                    {
                        toLoad.Add(new FastVec2i(p.X, p.Z));
                    }

                    p.Z += dirZ;
                }

                p.X += dirX;
            }

            // Old chunks that the new bounds neither contain nor touch are queued for unloading,
            // walked in ascending order.
            if (!first)
            {
                p.Set(prev.X1, 0, prev.Z1);
                while (p.X <= prev.X2)
                {
                    p.Z = prev.Z1;
                    while (p.Z <= prev.Z2)
                    {
                        if (!chunkViewBounds.ContainsOrTouches(p))
                        {
                            toUnload.Add(new FastVec2i(p.X, p.Z));
                        }
                        p.Z++;
                    }
                    p.X++;
                }
            }

            // A clone is stored, so later changes to the passed bounds leave the saved view
            // intact.
            mapElem.chunkViewBoundsBefore = chunkViewBounds.Clone();

            if (toUnload.Count > 0 || toLoad.Count > 0)
            {
                mapElem.viewChanged?.Invoke(toLoad, toUnload);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GuiElementMap), "ZoomAdd")]
        public static bool GuiElementMap_ZoomAdd_Prefix(GuiElementMap __instance, float zoomDiff, float px, float pz)
        {
            if (__instance == null) return true;
            if (TerraTagHarmony.IsHudMapElem(__instance)) return true;

            float oldzl = __instance.ZoomLevel;

            // Zoom in is capped at 6; zooming out below 0.3 goes in small steps
            // and never below 0.05.
            if (zoomDiff > 0 && oldzl + zoomDiff > 6f) return false;
            // Example: at zoom 0.2 a step of -0.1 is cut to -0.025, giving 0.175. From 0.06, a
            // step of -0.025 would reach 0.035, so it becomes -0.01 and stops at 0.05. A step past
            // 6 is rejected, not clamped.
            if (zoomDiff < 0 && oldzl <= 0.3f)
            {
                float minZoomIncrement = -0.025f;
                if (zoomDiff < minZoomIncrement) zoomDiff = minZoomIncrement;
            }

            if (zoomDiff < 0 && oldzl + zoomDiff < 0.05f)
            {
                if (oldzl <= 0.05f) return false;
                zoomDiff = 0.05f - oldzl;
            }

            __instance.ZoomLevel += zoomDiff;
            // The view is resized to the element's size in blocks at the new zoom, then shifted so
            // the point at fraction px, pz stays put. Example: an 800 px width going from zoom 1
            // to 2 gives wanted -400. X2 shrinks by 400, and a px of 0.5 moves the box 200 right,
            // so the centre stays put.
            double mapblocksPerPixel = 1 / __instance.ZoomLevel;

            double wanted
            = __instance.Bounds.InnerWidth * mapblocksPerPixel
            - __instance.CurrentBlockViewBounds.Width;

            double wantedZ
            = __instance.Bounds.InnerHeight * mapblocksPerPixel
            - __instance.CurrentBlockViewBounds.Length;

            __instance.CurrentBlockViewBounds.X2 += wanted;
            __instance.CurrentBlockViewBounds.Z2 += wantedZ;
            __instance.CurrentBlockViewBounds.Translate(-wanted * px, 0, -wantedZ * pz);

            // This call goes through the capping prefix above. Returning false here and in the
            // early exits skips vanilla ZoomAdd.
            __instance.EnsureMapFullyLoaded();
            return false;
        }
    }
}
