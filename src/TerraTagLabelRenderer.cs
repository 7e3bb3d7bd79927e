/*
 * Draws tags on the full map and the minimap in two steps each frame. EnsureResources first tracks
 * which labels exist, frees the textures of labels that were dropped and asks each remaining label
 * to prepare its own textures. Render then keeps labels within 64 blocks of the view and hashes
 * everything that affects their drawing into a key. It redraws the cached Cairo overlay for that
 * kind of map only when the key changes or the texture is gone. The overlay is drawn at z 50 and
 * each label's name texture at z 51, centred on its name anchor. One scratch vector is shared by
 * every world-to-view conversion.
 */
using System;
using System.Collections.Generic;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace TerraTag
{
    /// <summary>
    /// Client: draws the tags on the world map. Outlines, fills, anchor glyphs, the lasso and the
    /// creation preview are drawn with Cairo into one overlay texture per map (full map / minimap),
    /// redrawn only when the labels, the view or the lasso change; name plates are drawn on top.
    /// </summary>
    public sealed class TerraTagLabelRenderer : IDisposable
    {
        /// <summary>
        /// Diameter in pixels of the round anchor pin drawn at each label's anchor.
        /// </summary>
        private const double AnchorSize = 16.0;   // matches the layer's AnchorPickRadius
        /// <summary>
        /// Labels lying outside the view by up to this many blocks are still drawn, so shapes and
        /// names that cross the edge do not drop out.
        /// </summary>
        private const double ViewPaddingBlocks = 64.0;
        /// <summary>
        /// Fill opacity for closed shapes with fill enabled; the outline is always drawn at full
        /// opacity.
        /// </summary>
        private const double FillAlpha = 0.25;

        /// <summary>
        /// One cached overlay texture, plus the hash key of the state it was drawn from.
        /// </summary>
        private sealed class Overlay
        {
            public LoadedTexture Texture;
            public int Key;
        }

        // Keyed by "is the minimap": at most one full map and one minimap are shown at once.
        private readonly Dictionary<bool, Overlay> overlays = new Dictionary<bool, Overlay>();
        /// <summary>
        /// Labels whose textures were last requested; EnsureResources compares against this to find
        /// labels that have left the list.
        /// </summary>
        private readonly HashSet<TerraTagLabel> knownLabels = new HashSet<TerraTagLabel>();
        /// <summary>
        /// Scratch output for TranslateWorldPosToViewPos. Every call overwrites it, so its values
        /// must be copied before the next conversion, as DrawOverlay does.
        /// </summary>
        private Vec2f tmpView = new Vec2f();

        /// <summary>
        /// Pass the complete current label list each time; any label missing from it has its client
        /// textures disposed here. Duplicate entries collapse in the set.
        /// </summary>
        public void EnsureResources(ICoreClientAPI capi, List<TerraTagLabel> labels)
        {
            var current = new HashSet<TerraTagLabel>(labels);
            foreach (var gone in knownLabels)
            {
                if (!current.Contains(gone)) gone.DisposeClientTextures();
            }
            knownLabels.Clear();
            knownLabels.UnionWith(current);

            for (int i = 0; i < labels.Count; i++)
            {
                // A label whose textures fail to load is skipped without stopping the others.
                try { labels[i].EnsureClientTextures(capi); } catch { }
            }
        }

        public void Render(GuiElementMap mapElem, ICoreClientAPI capi, List<TerraTagLabel> labels, IReadOnlyList<Vec2f> viewPoints,
            bool isDragging, bool selectionIsPath, bool drawCreationPreview, bool previewDotted, bool previewInvisible, bool previewFill,
            int previewLineColor, TerraTagLabel.OutlineThicknessMode previewOutlineThickness)
        {
            // Selects the overlay slot, so the full map and the minimap keep separate caches and
            // do not overwrite each other's texture every frame.
            bool isMinimap = TerraTagHarmony.IsHudMapElem(mapElem);
            int width = (int)Math.Ceiling(mapElem.Bounds.InnerWidth);
            int height = (int)Math.Ceiling(mapElem.Bounds.InnerHeight);
            // A map with no size draws nothing and leaves its cached overlay as it was.
            if (width <= 0 || height <= 0) return;

            var inView = new List<TerraTagLabel>();
            for (int i = 0; i < labels.Count; i++)
            {
                if (labels[i].IntersectsWorldView(mapElem.CurrentBlockViewBounds, ViewPaddingBlocks)) inView.Add(labels[i]);
            }

            var view = mapElem.CurrentBlockViewBounds;
            // Only what is added to this key causes a redraw. For example, a polygon point that
            // moves without changing the point count or the anchor reuses the old overlay, so any
            // new field that changes drawing must also be added here.
            var key = new HashCode();
            key.Add(width); key.Add(height); key.Add(view.X1); key.Add(view.Z1); key.Add(mapElem.ZoomLevel);
            foreach (var lbl in inView)
            {
                key.Add(lbl.Id); key.Add(lbl.LineColor); key.Add(lbl.LineDotted); key.Add(lbl.LineInvisible); key.Add(lbl.FillEnabled);
                key.Add(lbl.IsPath); key.Add(lbl.OutlineThickness); key.Add(lbl.PolygonWorldPoints.Count); key.Add(lbl.AnchorWorldPos.X); key.Add(lbl.AnchorWorldPos.Z);
            }
            bool drawLasso = isDragging || drawCreationPreview;
            key.Add(drawLasso); key.Add(viewPoints.Count);
            // For the lasso, only the point count and the last point go into the key, because
            // points being drawn are appended at the end.
            if (viewPoints.Count > 0) { key.Add(viewPoints[viewPoints.Count - 1].X); key.Add(viewPoints[viewPoints.Count - 1].Y); }
            key.Add(selectionIsPath); key.Add(drawCreationPreview); key.Add(previewDotted); key.Add(previewInvisible); key.Add(previewFill);
            key.Add(previewLineColor); key.Add(previewOutlineThickness);
            int overlayKey = key.ToHashCode();

            if (!overlays.TryGetValue(isMinimap, out var overlay)) overlays[isMinimap] = overlay = new Overlay();
            // A texture disposed elsewhere (TextureId 0) is redrawn even when the key matches.
            if (overlay.Texture == null || overlay.Texture.Disposed || overlay.Key != overlayKey)
            {
                overlay.Texture?.Dispose();
                overlay.Texture = DrawOverlay(mapElem, capi, inView, viewPoints, width, height, isDragging, selectionIsPath, drawCreationPreview,
                    previewDotted, previewInvisible, previewFill, previewLineColor, previewOutlineThickness);
                overlay.Key = overlayKey;
            }

            double x0 = mapElem.Bounds.renderX;
            double y0 = mapElem.Bounds.renderY;
            // The overlay covers the whole map element at its render position; names are drawn
            // afterwards at z 51 so they sit above it.
            capi.Render.Render2DTexture(overlay.Texture.TextureId, (float)x0, (float)y0, width, height, 50);

            foreach (var lbl in inView)
            {
                var tex = lbl.NameTexture;
                // A name is skipped if its texture is missing or freed, or if the label chooses
                // not to show it on this kind of map.
                if (tex == null || tex.Disposed || !lbl.ShouldDrawName(isMinimap)) continue;
                mapElem.TranslateWorldPosToViewPos(lbl.GetNameAnchorWorldPos(), ref tmpView);
                // Centres the name texture on the anchor: half the texture's width and height is
                // subtracted from the anchor's view position.
                capi.Render.Render2DTexture(tex.TextureId, (float)(x0 + tmpView.X - tex.Width / 2.0), (float)(y0 + tmpView.Y - tex.Height / 2.0), tex.Width, tex.Height, 51);
            }
        }

        private LoadedTexture DrawOverlay(GuiElementMap mapElem, ICoreClientAPI capi, List<TerraTagLabel> inView, IReadOnlyList<Vec2f> viewPoints,
            int width, int height, bool isDragging, bool selectionIsPath, bool drawCreationPreview, bool previewDotted, bool previewInvisible,
            bool previewFill, int previewLineColor, TerraTagLabel.OutlineThicknessMode previewOutlineThickness)
        {
            // The surface is the map's inner size in pixels; only what is drawn below becomes
            // non-transparent.
            using var surface = new ImageSurface(Format.Argb32, width, height);
            using (var ctx = new Context(surface))
            {
                ctx.LineJoin = LineJoin.Round;

                foreach (var lbl in inView)
                {
                    var pts = new List<Vec2f>(lbl.PolygonWorldPoints.Count);
                    foreach (var wp in lbl.PolygonWorldPoints)
                    {
                        mapElem.TranslateWorldPosToViewPos(wp, ref tmpView);
                        // A new Vec2f is made from tmpView because the next conversion overwrites
                        // it.
                        pts.Add(new Vec2f(tmpView.X, tmpView.Y));
                    }
                    // Paths stay open and are never filled; areas are closed and filled only if
                    // FillEnabled is set.
                    DrawShape(ctx, pts, !lbl.IsPath, lbl.LineColor, lbl.LineDotted, lbl.LineInvisible, lbl.FillEnabled && !lbl.IsPath, lbl.OutlineThickness);

                    mapElem.TranslateWorldPosToViewPos(lbl.AnchorWorldPos, ref tmpView);
                    // Each anchor pin is drawn straight after its own shape, so a later label's
                    // shape can cover an earlier label's pin.
                    DrawAnchorGlyph(ctx, tmpView.X, tmpView.Y, lbl.LineColor);
                }

                // An active drag takes precedence over the creation preview; both need at least
                // two points.
                if (isDragging && viewPoints.Count >= 2)
                {
                    // The lasso being drawn: white, dashed.
                    DrawShape(ctx, viewPoints, false, -1, true, false, false, TerraTagLabel.OutlineThicknessMode.Medium);
                }
                else if (drawCreationPreview && viewPoints.Count >= 2)
                {
                    DrawShape(ctx, viewPoints, !selectionIsPath, previewLineColor, previewDotted, previewInvisible, previewFill && !selectionIsPath, previewOutlineThickness);
                }
            }

            int texId = capi.Gui.LoadCairoTexture(surface, linearMag: true);
            return new LoadedTexture(capi, texId, width, height);
        }

        /// <summary>
        /// Draws nothing when there are fewer than two points. The colour is read from its low 24
        /// bits as 0xRRGGBB and the top byte is ignored; for example, 0x3366CC gives r 0.2, g 0.4
        /// and b 0.8.
        /// </summary>
        private static void DrawShape(Context ctx, IReadOnlyList<Vec2f> pts, bool closed, int color, bool dotted, bool invisible, bool fill,
            TerraTagLabel.OutlineThicknessMode thickness)
        {
            if (pts.Count < 2) return;

            double r = ((color >> 16) & 0xFF) / 255.0;
            double g = ((color >> 8) & 0xFF) / 255.0;
            double b = (color & 0xFF) / 255.0;

            ctx.NewPath();
            ctx.MoveTo(pts[0].X, pts[0].Y);
            for (int i = 1; i < pts.Count; i++) ctx.LineTo(pts[i].X, pts[i].Y);
            if (closed) ctx.ClosePath();

            // A fill needs a closed path with at least three points. FillPreserve keeps the path
            // so the outline can still be stroked over the fill.
            if (fill && closed && pts.Count >= 3)
            {
                ctx.SetSourceRGBA(r, g, b, FillAlpha);
                ctx.FillPreserve();
            }

            if (!invisible)
            {
                double lineWidth = LineWidth(thickness);
                ctx.LineWidth = lineWidth;
                // The dash pattern is as long as twice the line width, both on and off; for
                // example, Medium at 2.5 px gives 5 px dashes with 5 px gaps.
                ctx.SetDash(dotted ? new[] { lineWidth * 2, lineWidth * 2 } : null, 0);
                ctx.SetSourceRGBA(r, g, b, 1);
                ctx.StrokePreserve();
                // The dash is reset so that later strokes, such as the anchor pin's rim, come out
                // solid.
                ctx.SetDash(null, 0);
            }

            // Clears the path even when the shape was invisible and unfilled, so it cannot carry
            // into the next shape.
            ctx.NewPath();
        }

        /// <summary>
        /// Medium, and any value not listed, gives 2.5 px.
        /// </summary>
        private static double LineWidth(TerraTagLabel.OutlineThicknessMode thickness) => thickness switch
        {
            TerraTagLabel.OutlineThicknessMode.Small => 1.5,
            TerraTagLabel.OutlineThicknessMode.Big => 4.0,
            TerraTagLabel.OutlineThicknessMode.Huge => 6.0,
            _ => 2.5
        };

        // A round pin in the line colour with a dark rim, AnchorSize across.
        private static void DrawAnchorGlyph(Context ctx, double x, double y, int color)
        {
            ctx.NewPath();
            // A disc of radius 7 at 90% opacity in the line colour, with a 2 px dark rim, then a
            // white dot of radius 2 in the centre.
            ctx.Arc(x, y, AnchorSize / 2 - 1, 0, 2 * Math.PI);
            ctx.SetSourceRGBA(((color >> 16) & 0xFF) / 255.0, ((color >> 8) & 0xFF) / 255.0, (color & 0xFF) / 255.0, 0.9);
            ctx.FillPreserve();
            ctx.LineWidth = 2;
            ctx.SetSourceRGBA(0, 0, 0, 0.8);
            ctx.Stroke();
            ctx.Arc(x, y, 2, 0, 2 * Math.PI);
            ctx.SetSourceRGBA(1, 1, 1, 1);
            ctx.Fill();
        }

        public void Dispose()
        {
            // Frees both cached overlays and every known label's textures; a failure on one is
            // swallowed so the rest are still freed.
            foreach (var overlay in overlays.Values)
            {
                try { overlay.Texture?.Dispose(); } catch { }
            }
            overlays.Clear();
            foreach (var lbl in knownLabels)
            {
                try { lbl.DisposeClientTextures(); } catch { }
            }
            knownLabels.Clear();
        }
    }
}
