/*
 * Holds one map label's saved settings and its polygon or path points, and derives what the client
 * needs to draw it: an XZ bounding box for culling, a name anchor point and a Cairo-drawn name
 * texture. IntersectsWorldView fills the bounds lazily, and RefreshWorldBounds also clears the
 * anchor cache so the next GetNameAnchorWorldPos recomputes from the current points. Both caches
 * are reused until their flags are cleared, so callers that edit PolygonWorldPoints must call
 * RefreshWorldBounds or reset HasWorldBounds and HasNameAnchorWorldPos. EnsureClientTextures
 * rebuilds the texture only when the name text or the snapped font size changes.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace TerraTag;

public sealed class TerraTagLabel
{
    /// <summary>
    /// Read by ShouldDrawName, where HideName overrides every mode; HideOnMinimapOnly still keeps a
    /// texture, because the name is drawn outside the minimap.
    /// </summary>
    public enum NameVisibilityMode : byte
    {
        ShowEverywhere = 0,
        HideEverywhere = 1,
        HideOnMinimapOnly = 2
    }

    /// <summary>
    /// The numeric values do not follow size order; the cycling order comes from
    /// NextOutlineThickness.
    /// </summary>
    public enum OutlineThicknessMode : byte
    {
        Medium = 0,
        Small = 1,
        Big = 2,
        Huge = 3
    }

    public string Id = "";
    public string Name = "";
    public string EntranceSound = "";
    public string AmbienceSound = "";

    public List<Vec3d> PolygonWorldPoints = new List<Vec3d>(16);
    public Vec3d AnchorWorldPos = new Vec3d();
    public Vec3d NameAnchorWorldPos = new Vec3d();
    public int NameFontSize = 18;

    public bool IsGlobal = false;

    public int LineColor = TerraTagLabelStore.DefaultLineColor;
    public bool LineDotted = false;
    public bool LineInvisible = false;
    public bool FillEnabled = false;
    public bool HideName = false;
    public NameVisibilityMode NameVisibility = NameVisibilityMode.ShowEverywhere;
    public bool ShowTitleOnEnter = true;
    public bool IsPath = false;
    public OutlineThicknessMode OutlineThickness = OutlineThicknessMode.Medium;

    // world-space XZ bounds for view culling; IntersectsWorldView refreshes them if not yet computed
    public bool HasWorldBounds;
    public double MinX;
    public double MaxX;
    public double MinZ;
    public double MaxZ;

    // nameplate layout cache
    public bool HasNameAnchorWorldPos;

    // client-only name texture; never persisted
    public LoadedTexture? NameTexture;

    private string lastRenderedName = "";
    private int lastRenderedFontSize = -1;

    public bool ShouldDrawName(bool isMinimap)
    {
        if (HideName) return false;
        if (NameVisibility == NameVisibilityMode.HideEverywhere) return false;
        if (NameVisibility == NameVisibilityMode.HideOnMinimapOnly) return !isMinimap;
        return true;
    }

    /// <summary>
    /// Any byte value outside the four names, for example one cast from 7, maps to Medium.
    /// </summary>
    public static OutlineThicknessMode NextOutlineThickness(OutlineThicknessMode value) => value switch
    {
        OutlineThicknessMode.Small => OutlineThicknessMode.Medium,
        OutlineThicknessMode.Medium => OutlineThicknessMode.Big,
        OutlineThicknessMode.Big => OutlineThicknessMode.Huge,
        OutlineThicknessMode.Huge => OutlineThicknessMode.Small,
        _ => OutlineThicknessMode.Medium
    };

    // cycles Small -> Medium -> Big -> Huge -> Small
    public void CycleOutlineThickness() => OutlineThickness = NextOutlineThickness(OutlineThickness);

    /// <summary>
    /// Only X and Z are scanned. With points (0,_,5) and (10,_,-3) the box is X 0..10, Z -3..5. An
    /// empty or null list leaves HasWorldBounds false, so IntersectsWorldView treats the label as
    /// off-screen.
    /// </summary>
    public void RefreshWorldBounds()
    {
        HasWorldBounds = false;
        HasNameAnchorWorldPos = false;
        var pts = PolygonWorldPoints;
        if (pts == null || pts.Count == 0) return;

        var p0 = pts[0];
        double mnX = p0.X, mxX = p0.X, mnZ = p0.Z, mxZ = p0.Z;
        for (int i = 1; i < pts.Count; i++)
        {
            var p = pts[i];
            if (p.X < mnX) mnX = p.X;
            if (p.X > mxX) mxX = p.X;
            if (p.Z < mnZ) mnZ = p.Z;
            if (p.Z > mxZ) mxZ = p.Z;
        }

        MinX = mnX;
        MaxX = mxX;
        MinZ = mnZ;
        MaxZ = mxZ;
        HasWorldBounds = true;
    }

    // area: polygon centroid (falls back to fixed anchor). path: distance-midpoint along segments.
    public Vec3d GetNameAnchorWorldPos()
    {
        if (!HasNameAnchorWorldPos)
        {
            NameAnchorWorldPos = ComputeNameAnchorWorldPos();
            HasNameAnchorWorldPos = true;
        }
        return NameAnchorWorldPos;
    }

    /// <summary>
    /// Paths use the point halfway along their horizontal length. Areas use the XZ area centroid,
    /// then the vertex average, then AnchorWorldPos as fallbacks.
    /// </summary>
    private Vec3d ComputeNameAnchorWorldPos()
    {
        var pts = PolygonWorldPoints;
        if (pts == null || pts.Count == 0)
        {
            return AnchorWorldPos;
        }

        if (IsPath)
        {
            if (pts.Count < 2) return AnchorWorldPos;

            double total = 0.0;
            for (int i = 0; i < pts.Count - 1; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];
                double dx = b.X - a.X;
                double dz = b.Z - a.Z;
                total += Math.Sqrt(dx * dx + dz * dz);
            }
            // All path points coincide horizontally, so no midpoint exists and the fixed anchor is
            // used.
            if (total <= 1e-9) return AnchorWorldPos;

            double mid = total * 0.5;
            for (int i = 0; i < pts.Count - 1; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double dz = b.Z - a.Z;
                double seg = Math.Sqrt(dx * dx + dz * dz);
                // Skipping zero-length segments avoids dividing by zero in t. Example:
                // (0,0,0),(4,0,0),(4,0,6) gives total 10 and mid 5; the first segment leaves mid
                // 1, so t is 1/6 on the second, giving (4,0,1).
                if (seg <= 1e-9) continue;
                if (mid <= seg)
                {
                    double t = mid / seg;
                    return new Vec3d(a.X + dx * t, a.Y + dy * t, a.Z + dz * t);
                }
                mid -= seg;
            }
            // Reached only if rounding leaves mid slightly past the final segment.
            var last = pts[pts.Count - 1];
            return new Vec3d(last.X, last.Y, last.Z);
        }

        int n = pts.Count;
        // A closing vertex equal to the first is dropped so it is not counted twice in the
        // averages; n>=4 keeps at least three vertices afterwards.
        if (n >= 4)
        {
            var first = pts[0];
            var last = pts[n - 1];
            if (Math.Abs(first.X - last.X) <= 1e-9 && Math.Abs(first.Y - last.Y) <= 1e-9 && Math.Abs(first.Z - last.Z) <= 1e-9)
            {
                n--;
            }
        }

        if (n >= 3)
        {
            // shoelace area centroid on the XZ plane; degenerate area falls through to vertex average
            double signedArea = 0.0;
            double cxNum = 0.0;
            double czNum = 0.0;
            for (int i = 0; i < n; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % n];
                // signedArea ends up as twice the area, and it flips sign together with the
                // numerators, so either winding works. Square (0,0),(2,0),(2,2),(0,2) gives
                // signedArea 8 and numerators 24 and 24, so the centroid is X 1, Z 1.
                double cross = a.X * b.Z - b.X * a.Z;
                signedArea += cross;
                cxNum += (a.X + b.X) * cross;
                czNum += (a.Z + b.Z) * cross;
            }

            if (Math.Abs(signedArea) > 1e-9)
            {
                double inv = 1.0 / (3.0 * signedArea);
                // Height is a plain vertex average, not area-weighted.
                double centroidY = 0.0;
                for (int i = 0; i < n; i++) centroidY += pts[i].Y;
                centroidY /= n;
                return new Vec3d(cxNum * inv, centroidY, czNum * inv);
            }
        }

        // Reached for one or two points or for a collinear outline with near-zero area; n is at
        // least 1 here because empty lists returned earlier.
        double sumX = 0.0, sumY = 0.0, sumZ = 0.0;
        for (int i = 0; i < n; i++)
        {
            sumX += pts[i].X;
            sumY += pts[i].Y;
            sumZ += pts[i].Z;
        }
        double inv2 = 1.0 / n;
        return new Vec3d(sumX * inv2, sumY * inv2, sumZ * inv2);
    }

    /// <summary>
    /// Inclusive overlap test on X and Z only. Padding widens the view box so labels just outside
    /// it still count as visible.
    /// </summary>
    public bool IntersectsWorldView(Cuboidd viewBounds, double padding)
    {
        if (!HasWorldBounds) { RefreshWorldBounds(); }
        if (!HasWorldBounds) return false;
        return MaxX >= viewBounds.X1 - padding
            && MinX <= viewBounds.X2 + padding
            && MaxZ >= viewBounds.Z1 - padding
            && MinZ <= viewBounds.Z2 + padding;
    }

    // nameplate only
    public void EnsureClientTextures(ICoreClientAPI capi)
    {
        // Resetting the last-rendered values forces a rebuild when the name is shown again.
        if (HideName || NameVisibility == NameVisibilityMode.HideEverywhere)
        {
            if (NameTexture != null) DisposeClientTextures();
            lastRenderedName = "";
            lastRenderedFontSize = -1;
        }
        else
        {
            var nameTxt = Name ?? "";
            int fontSize = SanitizeLabelFontSize(NameFontSize);

            // The font size is compared after snapping, so changing NameFontSize from 17 to 18
            // reuses the texture.
            if (NameTexture != null && lastRenderedName == nameTxt && lastRenderedFontSize == fontSize)
            {
                return;
            }

            DisposeClientTextures();
            lastRenderedName = nameTxt;
            lastRenderedFontSize = fontSize;

            // An empty name creates no texture. Each later call repeats this short path because
            // NameTexture stays null.
            if (nameTxt.Length == 0) return;

            NameTexture = CreateNameTexture(capi!, nameTxt, fontSize);
        }
    }

    public void DisposeClientTextures()
    {
        if (NameTexture != null)
        {
            // Exceptions from Dispose are swallowed, and the reference is cleared either way.
            try { NameTexture.Dispose(); } catch { /* non-fatal */ }
            NameTexture = null;
        }
    }

    private static LoadedTexture CreateNameTexture(ICoreClientAPI capi, string text, int fontSize)
    {
        // A non-positive GUI scale is treated as 1.
        float guiScale = RuntimeEnv.GUIScale;
        if (guiScale <= 0f) guiScale = 1.0f;

        fontSize = SanitizeLabelFontSize(fontSize);
        double nameFs = fontSize * guiScale;
        double pad = 6.0 * guiScale;

        // The tiny probe surface exists only to measure the text before sizing the real surface.
        var probeSurf = new Cairo.ImageSurface(Cairo.Format.Argb32, 2, 2);
        var probeCtx = new Cairo.Context(probeSurf);
        probeCtx.SelectFontFace(CairoFont.WhiteDetailText().Fontname, Cairo.FontSlant.Normal, Cairo.FontWeight.Normal);
        probeCtx.SetFontSize(nameFs);
        var extents = probeCtx.TextExtents(text);

        // Example: fontSize 18 at scale 1 gives pad 6, texW = ceil(textWidth + 12) and texH =
        // ceil(18 + 9.6) = 28.
        int texW = (int)Math.Ceiling(extents.Width + pad * 2);
        int texH = (int)Math.Ceiling(nameFs + pad * 1.6);
        probeCtx.Dispose();
        probeSurf.Dispose();
        if (texW < 8) texW = 8;
        if (texH < 8) texH = 8;

        using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, texW, texH);
        var ctx = new Cairo.Context(surface);

        ctx.SetSourceRGBA(0, 0, 0, 0);
        ctx.Paint();
        ctx.SelectFontFace(CairoFont.WhiteDetailText().Fontname, Cairo.FontSlant.Normal, Cairo.FontWeight.Normal);
        ctx.SetFontSize(nameFs);

        double tx = pad;
        // Cairo places text by its baseline, so the baseline sits one font height below the top
        // padding.
        double ty = pad + nameFs;

        ctx.SetSourceRGBA(0, 0, 0, 0.9);
        // Eight copies in 0.9-alpha black, offset by one scaled pixel around the text, form an
        // outline before the white text is drawn on top.
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                if (dx == 0 && dy == 0) continue;
                ctx.MoveTo(tx + dx * guiScale, ty + dy * guiScale);
                ctx.ShowText(text);
            }
        }
        ctx.SetSourceRGBA(1, 1, 1, 1);
        ctx.MoveTo(tx, ty);
        ctx.ShowText(text);
        ctx.Dispose();

        int texId = capi.Gui.LoadCairoTexture(surface, linearMag: false);
        // The LoadedTexture is given half the pixel width and height of the uploaded surface.
        return new LoadedTexture(capi, texId, texW / 2, texH / 2);
    }

    /// <summary>
    /// Snaps to the nearest preset; ties go to the smaller one, so 22 becomes 20. Sizes of 0 or
    /// below become 18, and 100 becomes 40.
    /// </summary>
    private static int SanitizeLabelFontSize(int size)
    {
        if (size <= 0) return 18;
        int[] presets = { 14, 18, 20, 24, 28, 32, 36, 40 };
        for (int i = 0; i < presets.Length; i++)
        {
            if (size == presets[i]) return size;
        }
        int nearest = presets[0];
        int nearestDist = Math.Abs(size - nearest);
        for (int i = 1; i < presets.Length; i++)
        {
            int d = Math.Abs(size - presets[i]);
            if (d < nearestDist || (d == nearestDist && presets[i] < nearest))
            {
                nearest = presets[i];
                nearestDist = d;
            }
        }
        return nearest;
    }
}
