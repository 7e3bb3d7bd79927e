/*
 * Implements a world-map layer that lets players lasso closed areas or open paths on the map, name
 * them, and keep them as labels. On the client, mouse drags are sampled into view-pixel points and
 * converted to world points on release. Area selections are checked locally for overlap, and add,
 * edit, delete and sound requests go to the server through the map sink in the store's encoding.
 * Server snapshots or single-label deltas are applied into the client list that the renderer
 * draws. The server keeps per-owner lists and one shared global list, re-validates point counts,
 * overlap and global privilege, saves after each change, and answers the sender or every online
 * player.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Cairo;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace TerraTag
{
    /// <summary>
    /// One instance runs per side, and most members branch on api.Side. The client fills labels,
    /// renderer and the dialog fields, while the server fills labelsByOwner and globalLabels, so
    /// each collection stays empty on the other side.
    /// </summary>
    public sealed class TerraTagMapLayer : MapLayer
    {
        /// <summary>
        /// Read-only view over the live client list, which OnDataFromServer rewrites in place; a
        /// HUD should compare HudLabelsVersion instead of caching entries across frames.
        /// </summary>
        public IReadOnlyList<TerraTagLabel> HudLabels => labels;

        /// <summary>
        /// Bumped after every message from the server and by NotifyClientLabelsChanged, so a
        /// consumer that stores the last value it saw can detect any change without diffing the
        /// list.
        /// </summary>
        private int labelsVersion;
        public int HudLabelsVersion => labelsVersion;

        /// <summary>
        /// Set by the first HudEnsureSyncOnce call and cleared nowhere in this class, so the HUD
        /// can trigger at most one sync request per layer instance.
        /// </summary>
        private bool hudRequestedSync;

        /// <summary>
        /// Client only. The flag is set before RequestSyncFromServer runs, so if the store is not
        /// created yet (before OnLoaded) that single request is dropped and later calls still
        /// return early.
        /// </summary>
        public void HudEnsureSyncOnce()
        {
            if (api.Side != EnumAppSide.Client) return;
            if (hudRequestedSync) return;
            hudRequestedSync = true;
            RequestSyncFromServer();
        }

        /// <summary>
        /// True from BeginDrag until EndDrag or CancelSelection. While set, right-click hit-testing
        /// is suppressed, and Render draws the in-progress lasso from viewPoints.
        /// </summary>
        private bool isDragging;

        /// <summary>
        /// Samples in pixels relative to the map element, appended by AddPointFromMouse.
        /// worldPoints is rebuilt from them only in EndDrag, so it stays empty during a drag and
        /// holds the finished selection until the name dialog saves or cancels.
        /// </summary>
        private readonly List<Vec2f> viewPoints = new List<Vec2f>(256);
        private readonly List<Vec3d> worldPoints = new List<Vec3d>(256);
        /// <summary>
        /// Client copy of the labels received from the server (global and personal). Hit-testing
        /// and magnet snapping walk it backwards, so later entries take priority where shapes
        /// overlap.
        /// </summary>
        private readonly List<TerraTagLabel> labels = new List<TerraTagLabel>(64);
        /// <summary>
        /// Taken from CTRL at release in EndDrag. It both skips the local overlap check and is sent
        /// to the server as the ignore-overlap flag.
        /// </summary>
        private bool selectionIgnoreOverlap;
        /// <summary>
        /// Taken from SHIFT at release. A path needs only 2 points, is never fill-enabled on the
        /// server and is excluded from all overlap checks.
        /// </summary>
        private bool selectionIsPath;
        /// <summary>
        /// Set by BeginRedrawOutline and cleared by CancelSelection. While set, the next finished
        /// drag sends an outline edit for editingOutlineLabelId instead of opening the name dialog.
        /// </summary>
        private bool isEditingOutline;
        /// <summary>
        /// Snap distance in view pixels; the squared form (225) lets the snapping loop compare
        /// squared distances without a square root.
        /// </summary>
        private const float MagnetSnapRadius = 15f;        // pixels
        private const float MagnetSnapRadiusSq = MagnetSnapRadius * MagnetSnapRadius;
        private string editingOutlineLabelId = "";

        /// <summary>
        /// Assigned in the constructor on the client so other code can reach the layer before
        /// OnLoaded. Dispose does not clear it, unlike ServerInstance.
        /// </summary>
        public static TerraTagMapLayer ClientInstance;
        internal static TerraTagMapLayer ServerInstance;

        /// <summary>
        /// Scratch vector passed by ref to TranslateWorldPosToViewPos to avoid one allocation per
        /// projected point; its value is only meaningful right after each call.
        /// </summary>
        private Vec2f tmpView = new Vec2f();
        /// <summary>
        /// Reused buffer holding a label's polygon projected to view space during hit-testing; it
        /// is cleared before each label.
        /// </summary>
        private readonly List<Vec2f> tmpPolyView = new List<Vec2f>(64);

        /// <summary>
        /// A sample closer than 3 px to the previous one is dropped. For example, moving from
        /// (10,10) to (12,12) gives 4+4 = 8 &lt; 9, so no point is added.
        /// </summary>
        private const float MinPointDistSq = 9f; // 3px

        // Persistence
        private const string LabelsConfigFile = "TerraTagLabels.json";
        /// <summary>
        /// Passed to the store in OnLoaded as the key under which the server persists labels.
        /// </summary>
        private const string LabelsSaveKey = "terratag:labels_v1";

        /// <summary>
        /// Encodes and decodes every network message and performs server persistence. It is null
        /// before OnLoaded and after Dispose, which is why each send path checks it first.
        /// </summary>
        private TerraTagLabelStore store;
        /// <summary>
        /// Client only; created in OnLoaded and disposed in Dispose. Render returns early while it
        /// is null.
        /// </summary>
        private TerraTagLabelRenderer renderer;

        // Context menu
        private bool contextMenuOpen;
        /// <summary>
        /// The menu tracks the label by Id rather than index because a server snapshot can rebuild
        /// and reorder labels while the menu is open.
        /// </summary>
        private string contextMenuLabelId = "";
        private GuiDialogTerraTagContextMenu contextMenuDialog;
        /// <summary>
        /// Top-left of the menu in view pixels after clamping. IsInsideContextMenu uses it to
        /// decide whether a left click belongs to the menu.
        /// </summary>
        private readonly Vec2f contextMenuTopLeftView = new Vec2f();
        private GuiDialogTerraTagSoundPicker soundPickerDialog;

        internal const float ContextMenuWidth = 260f;
        internal const float ContextMenuItemHeight = 44f;
        internal const float ContextMenuPadding = 10f;
        internal const float ContextMenuGap = 10f;
        internal const float ContextMenuTitleBarHeight = 30f;
        /// <summary>
        /// Three items and two gaps give 3×44 + 2×10 = 152; adding padding 10, title bar 30 and
        /// padding 10 yields the total.
        /// </summary>
        internal const float ContextMenuHeight = (ContextMenuItemHeight + ContextMenuGap + ContextMenuItemHeight + ContextMenuGap + ContextMenuItemHeight) + ContextMenuPadding + ContextMenuTitleBarHeight + ContextMenuPadding; // 202

        // Anchor picking radius in view pixels (matches renderer AnchorSize roughly)
        private const float AnchorPickRadius = 16f;

        /// <summary>
        /// Squared 16 px radius (256). A click this close to a label's projected anchor picks that
        /// label before any polygon test.
        /// </summary>
        private const float AnchorPickRadiusSq = AnchorPickRadius * AnchorPickRadius;
        // Lookup caches for sync/hover
        private readonly Dictionary<string, List<TerraTagLabel>> labelsByOwner = new Dictionary<string, List<TerraTagLabel>>();
        /// <summary>
        /// Server only. Shared labels sent to every player, capped at MaxGlobalLabels when adding
        /// and changed only by players who pass the server privilege check.
        /// </summary>
        private readonly List<TerraTagLabel> globalLabels = new List<TerraTagLabel>(256);
        // Naming dialog
        private GuiDialogTerraTagTextInput nameDialog;  
        /// <summary>
        /// The creationPreview fields mirror the choices made in the create dialog. They are reset
        /// whenever TryOpenNameDialog opens it, changed by its callbacks, and read by Render for
        /// the live preview and by OnSave for the request.
        /// </summary>
        private bool creationPreviewActive;
        private bool creationPreviewLineDotted;
        private bool creationPreviewLineInvisible;
        private bool creationPreviewFillEnabled;
        private TerraTagLabel.OutlineThicknessMode creationPreviewOutlineThickness;
        private bool creationPreviewShowTitleOnEnter;

        public bool IsDragging => isDragging;
        public bool IsContextMenuOpen => contextMenuOpen;
        public IReadOnlyList<Vec2f> ViewPoints => viewPoints;
        public IReadOnlyList<Vec3d> WorldPoints => worldPoints;
        public IReadOnlyList<TerraTagLabel> Labels => labels;

        /// <summary>
        /// The base constructor stores api and mapSink. Only side-specific wiring happens here, and
        /// the store and renderer wait for OnLoaded.
        /// </summary>
        public TerraTagMapLayer(ICoreAPI api, IWorldMapManager mapSink) : base(api, mapSink)
        {
            if (api.Side == EnumAppSide.Client)
            {
                ClientInstance = this; // set early so ModSystem can query HUD data
            }
            if (api.Side == EnumAppSide.Server)
            {
                sapi = api as ICoreServerAPI;
                ServerInstance = this;
            }
        }

        private ICoreServerAPI sapi; 
        /// <summary>
        /// Lets code that changes a label in place on the client, such as the show-title toggle,
        /// signal HUD consumers the same way a server update does.
        /// </summary>
        internal void NotifyClientLabelsChanged()
        {
            labelsVersion++;
        }

        /// <summary>
        /// The store is created before either branch because RequestSyncFromServer returns early
        /// while store is null. The server loads saved labels into both collections and hooks world
        /// saves. The client creates the renderer and asks the server for its full label set; the
        /// reply arrives later through OnDataFromServer.
        /// </summary>
        public override void OnLoaded()
        {
            base.OnLoaded();

            store = new TerraTagLabelStore(api, LabelsSaveKey);

            if (api.Side == EnumAppSide.Server)
            {
                // Fills the existing dictionary and list in place, so the readonly fields keep
                // their identity.
                store.LoadServerInto(labelsByOwner, globalLabels);
                if (sapi != null)
                {
                    // A world save writes both collections, in addition to the SaveServer call
                    // after each accepted change.
                    sapi.Event.GameWorldSave += OnSaveGameGettingSaved;
                }
            }
            else if (api.Side == EnumAppSide.Client)
            {
                renderer = new TerraTagLabelRenderer();
                RequestSyncFromServer();

                if (api is ICoreClientAPI capi)
                {
                    // Also called after each full snapshot and every frame in Render, so textures
                    // can be built from whatever labels exist at that moment.
                    renderer.EnsureResources(capi, labels);
                }
            }
        }

        /// <summary>
        /// Dialogs are closed first, then client textures and the renderer are released. The server
        /// static is cleared only if it still points to this instance, so a newer layer's
        /// registration survives.
        /// </summary>
        public override void Dispose()
        {
            TryCloseNameDialog();
            CloseContextMenu();

            if (api.Side == EnumAppSide.Client)
            {
                for (int i = 0; i < labels.Count; i++)
                {
                    labels[i].DisposeClientTextures();
                }
                renderer?.Dispose();
                renderer = null;
            }

            if (api.Side == EnumAppSide.Server)
            {
                if (ServerInstance == this)
                {
                    ServerInstance = null;
                }
            }

            store = null;
            base.Dispose();
        }

        /// <summary>
        /// Each map opening asks for a fresh full label set, which the server answers through
        /// ResendLabels.
        /// </summary>
        public override void OnMapOpenedClient()
        {
            if (api.Side == EnumAppSide.Client)
            {
                RequestSyncFromServer();
            }
        }

        /// <summary>
        /// Server side of map opening: pushes the player's personal labels plus all global labels.
        /// </summary>
        public override void OnMapOpenedServer(IServerPlayer fromPlayer)
        {
            if (api.Side == EnumAppSide.Server)
            {
                ResendLabels(fromPlayer);
            }
        }

        /// <summary>
        /// Labels are not streamed by region; the full set is sent on sync, so view changes need no
        /// work.
        /// </summary>
        public override void OnViewChangedServer(IServerPlayer fromPlayer, int x1, int z1, int x2, int z2)
        {
        }

        /// <summary>
        /// Encodes a RequestSync operation, which the server answers with a full snapshot. Send
        /// failures are swallowed, and the next map opening or OnLoaded tries again.
        /// </summary>
        private void RequestSyncFromServer()
        {
            if (api.Side != EnumAppSide.Client) return;
            if (store == null) return;

            try
            {
                byte[] req = store.EncodeClientRequestSync();
                mapSink.SendMapDataToServer(this, req);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// First tries the message as a single-label delta applied directly to labels. If it is not
        /// one, the message is a full snapshot: old textures are released, the list is rebuilt,
        /// bounds are refreshed and textures ensured. Any exception empties the list. In every case
        /// the version is bumped, the presence tracker refreshed, and an open menu closed if its
        /// label vanished.
        /// </summary>
        public override void OnDataFromServer(byte[] data)
        {
            if (api.Side != EnumAppSide.Client) return;
            if (api is not ICoreClientAPI capi) return;
            if (store == null) return;

            try
            {
                if (!store.TryApplyLabelDeltaFromServer(data, labels))
                {
                    for (int i = 0; i < labels.Count; i++)
                    {
                        // Textures are released before the rebuild so that each label re-creates
                        // them from the newly decoded data.
                        labels[i].DisposeClientTextures();
                    }

                    store.DecodeLabelsFromServer(data, labels);

                    for (int i = 0; i < labels.Count; i++)
                    {
                        labels[i].RefreshWorldBounds();
                    }

                    renderer?.EnsureResources(capi, labels);
                }
            }
            catch
            {
                // A message that fails to decode leaves an empty map rather than a half-filled
                // list, until the next sync succeeds.
                for (int i = 0; i < labels.Count; i++)
                {
                    labels[i].DisposeClientTextures();
                }
                labels.Clear();
            }

            labelsVersion++;

            // Area-presence state depends on label shapes and flags, so it is recomputed after any
            // change.
            TerraTagAreaLabelPresenceTracker.ClientInstance?.ForceRefresh();

            if (contextMenuOpen)
            {
                // The menu would otherwise stay open for a label that a delete or snapshot has
                // removed.
                int idx = FindLabelIndexById(contextMenuLabelId);
                if (idx < 0)
                {
                    CloseContextMenu();
                }
            }
        }

        /// <summary>
        /// Starts a fresh lasso and closes any dialog or menu. The path and overlap flags are
        /// cleared here because they are decided only from the modifier keys at release.
        /// isEditingOutline is left as is, so a drag begun after BeginRedrawOutline becomes the
        /// redraw.
        /// </summary>
        public void BeginDrag(GuiElementMap mapElem, int mouseX, int mouseY)
        {
            TryCloseNameDialog();
            CloseContextMenu();

            isDragging = true;
            selectionIgnoreOverlap = false;
            selectionIsPath = false;
            viewPoints.Clear();
            worldPoints.Clear();

            AddPointFromMouse(mapElem, mouseX, mouseY);
        }

        /// <summary>
        /// Extra samples are only taken mid-drag; AddPointFromMouse handles clamping, optional
        /// snapping and the 3 px thinning.
        /// </summary>
        public void UpdateDrag(GuiElementMap mapElem, int mouseX, int mouseY)
        {
            if (!isDragging) return;
            AddPointFromMouse(mapElem, mouseX, mouseY);
        }

        /// <summary>
        /// Finishes the lasso. View points become world points, the modifiers at release choose
        /// path and ignore-overlap, and area selections are checked locally against other areas.
        /// The result is then either sent as an outline edit or passed to the name dialog. Any
        /// local overlap silently discards the whole selection.
        /// </summary>
        public void EndDrag(GuiElementMap mapElem, int mouseX, int mouseY)
        {
            if (!isDragging) return;

            // add last sample
            AddPointFromMouse(mapElem, mouseX, mouseY);

            isDragging = false;

            // Convert ALL view points -> world points (x,z) + free y
            // This must happen BEFORE any overlap validation uses worldPoints.
            worldPoints.Clear();
            // TranslateViewPosToWorldPos writes into wp by ref, so a copy is added on each
            // iteration; adding wp itself would make every entry the same last point.
            var wp = new Vec3d();

            for (int i = 0; i < viewPoints.Count; i++)
            {
                var vp = viewPoints[i];
                mapElem.TranslateViewPosToWorldPos(vp, ref wp);
                worldPoints.Add(new Vec3d(wp.X, wp.Y, wp.Z));
            }

            // Overlap allowance only matters for area selections (3 points)
            bool ctrlDown = IsCtrlKeyDownClient();
            selectionIgnoreOverlap = ctrlDown;
			bool shiftDown = IsShiftKeyDownClient();
            selectionIsPath = shiftDown;

            // Area selections must not overlap other areas unless CTRL is held (ignore overlap).
            if (!shiftDown && !ctrlDown && worldPoints.Count >= 3 && labels != null && labels.Count > 0)
            {
                // In redraw mode the label being redrawn is excluded, so its old outline cannot
                // block the new one.
                string excludeId = isEditingOutline ? (editingOutlineLabelId ?? "") : "";
                for (int li = 0; li < labels.Count; li++)
                {
                    var lbl = labels[li];
                    if (lbl == null) continue;

                    // If we're editing an existing outline, skip its own existing polygon.
                    if (!string.IsNullOrEmpty(excludeId) && lbl.Id == excludeId) continue;

                    var otherWp = lbl.PolygonWorldPoints;
                    if (otherWp == null || otherWp.Count < 3 || lbl.IsPath) continue;

                    if (PolygonsOverlapXZ(worldPoints, otherWp))
                    {
                        CancelSelection();
                        return;
                    }
                }
            }

            // Redraw sends only outline points and the CTRL flag, never a name. Paths are forced
            // false here, and fewer than 3 points sends nothing. CancelSelection then leaves edit
            // mode, so each redraw is one-shot.
            if (isEditingOutline)
            {
                // In edit mode, skip the Name dialog. Send an edit request to the server.
                // Paths cannot convert into areas.
                selectionIsPath = false;
                if (store != null && !string.IsNullOrEmpty(editingOutlineLabelId) && worldPoints.Count >= 3)
                {
                    try
                    {
                        byte[] req = store.EncodeClientEditOutline(editingOutlineLabelId, worldPoints, ctrlDown);
                        mapSink.SendMapDataToServer(this, req);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                // Clear preview + edit mode state
                CancelSelection();
            }
            else
            {
                // The name dialog applies its own minimum point count and cancels the selection if
                // it is not met.
                TryOpenNameDialog();
            }
            
        }

        /// <summary>
        /// Arithmetic mean of the vertices, not the area centroid, with Y averaged too. The square
        /// (0,0,0),(10,0,0),(10,0,10),(0,0,10) gives (5,0,5). With no points the loop does nothing
        /// and the origin is returned before any division by zero.
        /// </summary>
        private static Vec3d ComputeAnchor(List<Vec3d> pts)
        {
            double ax = 0, ay = 0, az = 0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                ax += pts[i].X;
                ay += pts[i].Y;
                az += pts[i].Z;
            }
            if (n <= 0) return new Vec3d();
            return new Vec3d(ax / n, ay / n, az / n);
        }

        /// <summary>
        /// Resets every piece of selection state, including redraw mode, and closes the name dialog
        /// and context menu. It is the common exit for save, cancel, failed validation and finished
        /// redraws.
        /// </summary>
        public void CancelSelection()
        {
            TryCloseNameDialog();
            isDragging = false;
            selectionIgnoreOverlap = false;
            selectionIsPath = false;
            viewPoints.Clear();
            worldPoints.Clear();
            isEditingOutline = false;
            editingOutlineLabelId = "";
            CloseContextMenu();
        }

        /// <summary>
        /// Even-odd ray casting in view pixels: each edge that a horizontal ray going right from
        /// (x,y) crosses flips the result. For the square (0,0)-(10,10) and the point (5,5), only
        /// the edge at x = 10 is crossed, so the point is inside. Horizontal edges fail the first
        /// condition, so the division is not evaluated for them.
        /// </summary>
        private static bool PointInPolygon(List<Vec2f> poly, float x, float y)
        {
            bool inside = false;
            int count = poly.Count;

            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                float xi = poly[i].X, yi = poly[i].Y;
                float xj = poly[j].X, yj = poly[j].Y;

                bool intersect =
                    ((yi > y) != (yj > y)) &&
                    (x < (xj - xi) * (y - yi) / ((yj - yi) == 0 ? 1e-6f : (yj - yi)) + xi);

                if (intersect) inside = !inside;
            }

            return inside;
        }       

        /// <summary>
        /// Axis-aligned box test on X and Z. Boxes that merely touch still count, so the precise
        /// tests that follow can decide edge contact.
        /// </summary>
        private static bool PolygonBoundsOverlapXZ(List<Vec3d> a, List<Vec3d> b)
        {
            // AABB overlap on X/Z
            double aMinX, aMaxX, aMinZ, aMaxZ;
            double bMinX, bMaxX, bMinZ, bMaxZ;

            GetPolygonBoundsXZ(a, out aMinX, out aMaxX, out aMinZ, out aMaxZ);
            GetPolygonBoundsXZ(b, out bMinX, out bMaxX, out bMinZ, out bMaxZ);

            return (aMaxX >= bMinX) && (aMinX <= bMaxX) && (aMaxZ >= bMinZ) && (aMinZ <= bMaxZ);
        }

        /// <summary>
        /// Reads points[0] unguarded, so the list must be non-empty; every caller here passes at
        /// least 3 points.
        /// </summary>
        private static void GetPolygonBoundsXZ(List<Vec3d> points, out double minX, out double maxX, out double minZ, out double maxZ)
        {
            var p0 = points[0];
            minX = p0.X;
            maxX = p0.X;
            minZ = p0.Z;
            maxZ = p0.Z;

            for (int i = 1; i < points.Count; i++)
            {
                var p = points[i];
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Z < minZ) minZ = p.Z;
                if (p.Z > maxZ) maxZ = p.Z;
            }
        }

        /// <summary>
        /// A true result means blocked. Under 3 points or disjoint boxes give false. Otherwise
        /// shared collinear edge pieces are collected, and every edge pair of both closed polygons
        /// is tested with those pieces excused. Without any shared piece, the first vertex of each
        /// polygon is also tested against the other's border. Example: square (0,0)-(10,10) and B
        /// spanning x 10..20, z 2..8. B's left edge lies along A's right edge with length 6, so
        /// (10,2) and (10,8) are collected, B's T-contacts there are excused, and the result is
        /// false.
        /// </summary>
        private static bool PolygonsOverlapXZ(List<Vec3d> a, List<Vec3d> b)
        {
            // Treat edges/vertices touching as overlap.
            if (a == null || b == null) return false;
            if (a.Count < 3 || b.Count < 3) return false;
            if (!PolygonBoundsOverlapXZ(a, b)) return false;

            // Try to allow sharing/contacting via COLLINEAR overlapping edges ("walls"),
            // but still block any other intersections (especially crossing edges).
            const double eps = 1e-7;
            // A fixed absolute tolerance, so values are compared almost exactly in block units.
            var overlapSegments = CollectCollinearOverlapSegmentsXZ(a, b, eps);
            bool hasAllowedOverlap = overlapSegments != null && overlapSegments.Count > 0;

            // 1) Edge intersections (excluding collinear)
            for (int i = 0; i < a.Count; i++)
            {
                // The modulo wraps the last vertex back to the first, since areas are closed.
                int i2 = (i + 1) % a.Count;
                double ax = a[i].X, az = a[i].Z;
                double bx = a[i2].X, bz = a[i2].Z;

                for (int j = 0; j < b.Count; j++)
                {
                    int j2 = (j + 1) % b.Count;
                    double cx = b[j].X, cz = b[j].Z;
                    double dx = b[j2].X, dz = b[j2].Z;

                    if (SegmentsIntersectXZWithCollinearAllowance(ax, az, bx, bz, cx, cz, dx, dz, eps, overlapSegments))
                    {
                        return true;
                    }
                }
            }

            // 2) Border contact of a single vertex
            // If the collinear "wall" is allowed, we should NOT treat a point lying exactly on a shared border
            // as causing overlap (otherwise A can't be shared by B while another polygon touches its border).
            if (!hasAllowedOverlap)
            {
                // Check a point from A on the border of B
                if (PointOnOrInPolygonXZ(b, a[0].X, a[0].Z, eps)) return true;

                // Check a point from B on the border of A
                if (PointOnOrInPolygonXZ(a, b[0].X, b[0].Z, eps)) return true;
            }

            return false;
        }

        // Cross product (b-a) x (c-a) in XZ
        internal static double Cross2D(double ax, double ay, double bx, double by, double cx, double cy)
        {
            double abx = bx - ax;
            double aby = by - ay;
            double acx = cx - ax;
            double acy = cy - ay;
            return abx * acy - aby * acx;
        }

        /// <summary>
        /// Inclusive range check that accepts endpoints in either order and widens both ends by
        /// eps; v=5 with a=10 and b=0 swaps to [0,10] and returns true.
        /// </summary>
        internal static bool ValueInRange(double v, double a, double b, double eps)
        {
            if (a > b)
            {
                double tmp = a;
                a = b;
                b = tmp;
            }
            return v >= (a - eps) && v <= (b + eps);
        }

        /// <summary>
        /// The cross value equals segment length times perpendicular distance, so with eps 1e-7
        /// this is close to exact collinearity. The point must then also fall inside the segment's
        /// X and Z range.
        /// </summary>
        internal static bool PointOnSegmentXZ(double px, double py, double ax, double ay, double bx, double by, double eps)
        {
            double cross = Cross2D(ax, ay, bx, by, px, py);
            if (System.Math.Abs(cross) > eps) return false;
            return ValueInRange(px, ax, bx, eps) && ValueInRange(py, ay, by, eps);
        }

        /// <summary>
        /// Projects both segments onto the dominant axis of AB and returns the length of the shared
        /// interval. AB (0,0)-(10,0) with CD (4,0)-(15,0) gives 6; CD (10,0)-(15,0) gives 0, a
        /// point touch; CD (12,0)-(15,0) gives −2, no overlap. It assumes the segments are already
        /// known to be collinear.
        /// </summary>
        internal static double OverlapLengthOnProjection(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
        {
            // Project overlap length onto segment AB (x-projection or z-projection as fallback).
            double abx = bx - ax;
            double aby = by - ay;

            if (System.Math.Abs(abx) >= System.Math.Abs(aby))
            {
                // Project onto X
                double aMin = System.Math.Min(ax, bx);
                double aMax = System.Math.Max(ax, bx);
                double cMin = System.Math.Min(cx, dx);
                double cMax = System.Math.Max(cx, dx);
                double lo = System.Math.Max(aMin, cMin);
                double hi = System.Math.Min(aMax, cMax);
                return hi - lo;
            }
            else
            {
                // Project onto Z
                double aMin = System.Math.Min(ay, by);
                double aMax = System.Math.Max(ay, by);
                double cMin = System.Math.Min(cy, dy);
                double cMax = System.Math.Max(cy, dy);
                double lo = System.Math.Max(aMin, cMin);
                double hi = System.Math.Min(aMax, cMax);
                return hi - lo;
            }
        }

        /// <summary>
        /// Adds the point only if no stored point lies within eps of it, which costs a linear scan
        /// per call.
        /// </summary>
        internal static void AddUniquePointXZ(List<Vec2d> pts, double x, double y, double eps)
        {
            for (int i = 0; i < pts.Count; i++)
            {
                double dx = pts[i].X - x;
                double dy = pts[i].Y - y;
                if (dx * dx + dy * dy <= eps * eps) return;
            }
            pts.Add(new Vec2d(x, y));
        }

        /// <summary>
        /// Returns the shared piece of two collinear segments, mapped back onto AB through the
        /// parameter t. For AB (0,0)-(10,0) and CD (4,0)-(15,0): lo 4 and hi 10 give t0 0.4 and t1
        /// 1.0, so the piece runs from (4,0) to (10,0). If the dominant component is within eps, AB
        /// is degenerate and both ends collapse to A.
        /// </summary>
        internal static bool TryGetCollinearOverlapSegmentXZ(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy, double eps, out double ex0, out double ey0, out double ex1, out double ey1)
        {
            ex0 = ex1 = ey0 = ey1 = 0;

            // Caller should have already verified collinearity via cross products.
            // We still compute overlap length along the main axis to decide whether to accept it.
            double overlapLen = OverlapLengthOnProjection(ax, ay, bx, by, cx, cy, dx, dy);
            if (overlapLen <= eps) return false;

            // Compute overlap segment: intersection of the two projections,
            // mapped back to world coordinates along AB direction.
            double abx = bx - ax;
            double aby = by - ay;

            if (System.Math.Abs(abx) >= System.Math.Abs(aby))
            {
                // Intersection interval in X
                double aMin = System.Math.Min(ax, bx);
                double aMax = System.Math.Max(ax, bx);
                double cMin = System.Math.Min(cx, dx);
                double cMax = System.Math.Max(cx, dx);
                double lo = System.Math.Max(aMin, cMin);
                double hi = System.Math.Min(aMax, cMax);

                // Map lo/hi into parameter t along AB using x only (avoid div-by-zero by checking abx magnitude)
                double t0 = System.Math.Abs(abx) <= eps ? 0 : (lo - ax) / abx;
                double t1 = System.Math.Abs(abx) <= eps ? 0 : (hi - ax) / abx;

                ex0 = ax + t0 * (bx - ax);
                ey0 = ay + t0 * (by - ay);
                ex1 = ax + t1 * (bx - ax);
                ey1 = ay + t1 * (by - ay);
                return true;
            }
            else
            {
                // Intersection interval in Z
                double aMin = System.Math.Min(ay, by);
                double aMax = System.Math.Max(ay, by);
                double cMin = System.Math.Min(cy, dy);
                double cMax = System.Math.Max(cy, dy);
                double lo = System.Math.Max(aMin, cMin);
                double hi = System.Math.Min(aMax, cMax);

                double t0 = System.Math.Abs(aby) <= eps ? 0 : (lo - ay) / aby;
                double t1 = System.Math.Abs(aby) <= eps ? 0 : (hi - ay) / aby;

                ex0 = ax + t0 * (bx - ax);
                ey0 = ay + t0 * (by - ay);
                ex1 = ax + t1 * (bx - ax);
                ey1 = ay + t1 * (by - ay);
                return true;
            }
        }

        /// <summary>
        /// Collects the endpoints of every collinear overlap between an edge of aa and an edge of
        /// bb as one flat, de-duplicated point list. Because duplicates are merged, endpoints are
        /// no longer grouped into pairs.
        /// </summary>
        internal static List<Vec2d> CollectCollinearOverlapSegmentsXZ(List<Vec3d> aa, List<Vec3d> bb, double eps)
        {
            var segs = new List<Vec2d>(8);

            for (int i = 0; i < aa.Count; i++)
            {
                int i2 = (i + 1) % aa.Count;
                double ax = aa[i].X, az = aa[i].Z;
                double bx = aa[i2].X, bz = aa[i2].Z;

                for (int j = 0; j < bb.Count; j++)
                {
                    int j2 = (j + 1) % bb.Count;
                    double cx = bb[j].X, cz = bb[j].Z;
                    double dx = bb[j2].X, dz = bb[j2].Z;

                    // All four orientations must be near zero, so both segments lie on one line. A
                    // vertex that only touches an edge sets just some of them to zero and is not
                    // collected.
                    double cross1 = Cross2D(ax, az, bx, bz, cx, cz);
                    double cross2 = Cross2D(ax, az, bx, bz, dx, dz);
                    double cross3 = Cross2D(cx, cz, dx, dz, ax, az);
                    double cross4 = Cross2D(cx, cz, dx, dz, bx, bz);

                    // Only handle the collinear case via cross products here.
                    // We require all four cross values to be near zero, and also ensure it's not the "vertex touches edge"
                    // case that we still want to block (we don't collect those here).
                    if (System.Math.Abs(cross1) > eps) continue;
                    if (System.Math.Abs(cross2) > eps) continue;
                    if (System.Math.Abs(cross3) > eps) continue;
                    if (System.Math.Abs(cross4) > eps) continue;

                    // Only accept a collinear OVERLAP (non-zero overlap length), not just a point touch.
                    if (TryGetCollinearOverlapSegmentXZ(ax, az, bx, bz, cx, cz, dx, dz, eps, out double ex0, out double ey0, out double ex1, out double ey1))
                    {
                        AddUniquePointXZ(segs, ex0, ey0, eps);
                        AddUniquePointXZ(segs, ex1, ey1, eps);
                    }
                }
            }

            return segs;
        }

        /// <summary>
        /// Matches a contact point only when it lies within eps of one of the stored endpoints;
        /// points between two endpoints are not tested.
        /// </summary>
        internal static bool PointInAllowedCollinearInterval(double px, double py, List<Vec2d> allowed, double eps)
        {
            // We store allowed overlap segments as a flat list of endpoints.
            // A CONTACT is accepted only if it lies within (or extremely close to) at least one such segment.
            if (allowed == null || allowed.Count <= 0) return false;

            for (int i = 0; i < allowed.Count; i++)
            {
                double dx = allowed[i].X - px;
                double dy = allowed[i].Y - py;
                if (dx * dx + dy * dy <= eps * eps)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A true result means the two edges touch in a way that counts as overlap. A proper
        /// crossing, where each segment's ends lie on opposite sides of the other, is always true.
        /// Collinear edges sharing a positive length are allowed. Collinear edges meeting only at a
        /// point are true. A vertex lying on the other edge is excused only when it matches an
        /// allowed endpoint.
        /// </summary>
        internal static bool SegmentsIntersectXZWithCollinearAllowance(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy, double eps, List<Vec2d> allowedTouch)
        {
            double o1 = Cross2D(ax, ay, bx, by, cx, cy);
            double o2 = Cross2D(ax, ay, bx, by, dx, dy);
            double o3 = Cross2D(cx, cy, dx, dy, ax, ay);
            double o4 = Cross2D(cx, cy, dx, dy, bx, by);

            // General intersection: true if segments cross each other.
            if (((o1 > eps && o2 < -eps) || (o1 < -eps && o2 > eps)) &&
                ((o3 > eps && o4 < -eps) || (o3 < -eps && o4 > eps)))
            {
                return true;
            }

            // Collinear / touching cases
            // Important: allow SHARED COLLINEAR EDGES (overlapping parts of the same wall).
            // But still block "vertex touching an edge" in the interior unless that contact lies on allowed collinear overlap.

            // Fully collinear: see whether projections overlap and whether segments are actually collinear.
            bool collinearSameLine =
                Math.Abs(o1) <= eps && Math.Abs(o2) <= eps &&
                Math.Abs(o3) <= eps && Math.Abs(o4) <= eps;

            if (collinearSameLine)
            {
                // If they overlap on their projection, we allow it (shared wall/border).
                double overlap = OverlapLengthOnProjection(ax, ay, bx, by, cx, cy, dx, dy);
                // Shared length excuses the pair whether or not the collinear pass collected it.
                if (overlap > eps)
                {
                    return false;
                }

                // Otherwise only an endpoint touching the other segment counts.
                if (PointOnSegmentXZ(ax, ay, cx, cy, dx, dy, eps)) return true;
                if (PointOnSegmentXZ(bx, by, cx, cy, dx, dy, eps)) return true;
                if (PointOnSegmentXZ(cx, cy, ax, ay, bx, by, eps)) return true;
                if (PointOnSegmentXZ(dx, dy, ax, ay, bx, by, eps)) return true;
                return false;
            }

            // Each of these four checks covers one vertex lying on the opposite segment, with its
            // orientation value near zero.
            if (Math.Abs(o1) <= eps && PointOnSegmentXZ(cx, cy, ax, ay, bx, by, eps))
            {
                if (PointInAllowedCollinearInterval(cx, cy, allowedTouch, eps)) return false;
                return true; // unapproved vertex-edge contact must overlap
            }

            if (Math.Abs(o2) <= eps && PointOnSegmentXZ(dx, dy, ax, ay, bx, by, eps))
            {
                if (PointInAllowedCollinearInterval(dx, dy, allowedTouch, eps)) return false;
                return true;
            }

            if (Math.Abs(o3) <= eps && PointOnSegmentXZ(ax, ay, cx, cy, dx, dy, eps))
            {
                if (PointInAllowedCollinearInterval(ax, ay, allowedTouch, eps)) return false;
                return true;
            }

            if (Math.Abs(o4) <= eps && PointOnSegmentXZ(bx, by, cx, cy, dx, dy, eps))
            {
                if (PointInAllowedCollinearInterval(bx, by, allowedTouch, eps)) return false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports true when the point lies on any edge of the polygon, including the closing edge
        /// back to the first vertex.
        /// </summary>
        internal static bool PointOnOrInPolygonXZ(List<Vec3d> poly, double px, double py, double eps)
        {
            // Border counts as overlap.
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                int i2 = (i + 1) % n;
                double ax = poly[i].X, az = poly[i].Z;
                double bx = poly[i2].X, bz = poly[i2].Z;

                if (PointOnSegmentXZ(px, py, ax, az, bx, bz, eps))
                {
                    return true;
                }
            }

            // Inside (ray casting on XZ)
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = poly[i].X, zi = poly[i].Z;
                double xj = poly[j].X, zj = poly[j].Z;

                bool intersect =
                    ((zi > py) != (zj > py)) &&
                    (px < (xj - xi) * (py - zi) / ((zj - zi) == 0 ? 1e-6 : (zj - zi)) + xi);

                if (intersect) inside = !inside;
            }
            // Full containment alone is not treated as overlap.
            if (inside) return false;

            return false;
        }

        // Mouse/lasso helpers (client side)

        private void AddPointFromMouse(GuiElementMap mapElem, int mouseX, int mouseY)
        {
            // GL coords -> view coords relative to map element (same space as MouseEventArgs.X/Y when passed in)
            float vx = mouseX - (float)mapElem.Bounds.absX;
            float vy = mouseY - (float)mapElem.Bounds.absY;

            // clamp to element bounds
            vx = GameMath.Clamp(vx, 0f, (float)mapElem.Bounds.InnerWidth);
            vy = GameMath.Clamp(vy, 0f, (float)mapElem.Bounds.InnerHeight);

            // Magnetize/snap to nearby outlines if CTRL is held
            if (IsCtrlKeyDownClient())
            {
                TryMagnetizeViewPointToNearbyOutline(mapElem, ref vx, ref vy);

                // clamp again after magnetization (in case it snapped near edges)
                vx = GameMath.Clamp(vx, 0f, (float)mapElem.Bounds.InnerWidth);
                vy = GameMath.Clamp(vy, 0f, (float)mapElem.Bounds.InnerHeight);
            }

            // Thinning is skipped for the first sample so every drag has at least its starting
            // point.
            if (viewPoints.Count > 0)
            {
                var last = viewPoints[viewPoints.Count - 1];
                float dx = vx - last.X;
                float dy = vy - last.Y;
                if (dx * dx + dy * dy < MinPointDistSq)
                {
                    return;
                }
            }

            viewPoints.Add(new Vec2f(vx, vy));
        }

        /// <summary>
        /// Reads the CTRL state from the local player's entity controls. Any missing link in the
        /// chain, or any exception, is treated as not pressed.
        /// </summary>
        private bool IsCtrlKeyDownClient()
        {
            if (api.Side != EnumAppSide.Client) return false;
            if (api is not ICoreClientAPI capi) return false;

            try
            {
                return capi.World?.Player?.Entity?.Controls?.CtrlKey == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same lookup for SHIFT, which selects path mode in EndDrag.
        /// </summary>
        private bool IsShiftKeyDownClient()
        {
            if (api.Side != EnumAppSide.Client) return false;
            if (api is not ICoreClientAPI capi) return false;

            try
            {
                return capi.World?.Player?.Entity?.Controls?.ShiftKey == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves the point to the nearest spot on any label outline within 15 view pixels. Each
        /// segment is projected to view space, and the closest point uses the parameter t clamped
        /// to [0,1]. For segment (0,0)-(10,0) and point (4,3): t = 40/100 = 0.4, the closest point
        /// is (4,0) and dSq = 9 &lt; 225, so the point snaps there. The strict less-than keeps the
        /// first of equally close candidates, which is the later label because of the reverse walk.
        /// </summary>
        private void TryMagnetizeViewPointToNearbyOutline(GuiElementMap mapElem, ref float vx, ref float vy)
        {
            if (labels == null || labels.Count <= 0) return;

            float bestDistSq = MagnetSnapRadiusSq;
            float bestX = vx;
            float bestY = vy;
            bool found = false;

            // Walk in reverse so newest labels get priority if overlapping
            for (int li = labels.Count - 1; li >= 0; li--)
            {
                var lbl = labels[li];
                if (lbl == null) continue;

                var poly = lbl.PolygonWorldPoints;
                if (poly == null || poly.Count < 2) continue;

                // Areas are closed (last->first is an edge), paths are open
                int n = poly.Count;
                // Areas are closed and get n edges including last-to-first; paths are open and get
                // n−1.
                int segCount = lbl.IsPath ? n - 1 : n;

                for (int i = 0; i < segCount; i++)
                {
                    int i2 = lbl.IsPath ? i + 1 : (i + 1) % n;

                    // Project each world point into view space (same style as existing code)
                    mapElem.TranslateWorldPosToViewPos(poly[i], ref tmpView);
                    float ax = tmpView.X, ay = tmpView.Y;

                    mapElem.TranslateWorldPosToViewPos(poly[i2], ref tmpView);
                    float bx = tmpView.X, by = tmpView.Y;

                    float abx = bx - ax;
                    float aby = by - ay;

                    float lenSq = abx * abx + aby * aby;
                    // Segments that collapse to nearly one pixel at the current zoom are skipped
                    // to avoid dividing by a near-zero length.
                    if (lenSq < 1e-6f) continue;

                    // t along segment [0..1] for closest point
                    float t = ((vx - ax) * abx + (vy - ay) * aby) / lenSq;
                    t = GameMath.Clamp(t, 0f, 1f);

                    float cx = ax + t * abx;
                    float cy = ay + t * aby;

                    float dx = vx - cx;
                    float dy = vy - cy;

                    float dSq = dx * dx + dy * dy;
                    if (dSq < bestDistSq)
                    {
                        bestDistSq = dSq;
                        bestX = cx;
                        bestY = cy;
                        found = true;
                    }
                }
            }

            if (found)
            {
                vx = bestX;
                vy = bestY;
            }
        }

        // Context menu + glyph hover detection

        // Returns the index of the label under the given view position (topmost). -1 if none.
        // Priority: anchor glyph (if near), OTHERWISE polygon hit.
        private int FindLabelAtViewPos(GuiElementMap mapElem, float vx, float vy)
        {
            for (int i = labels.Count - 1; i >= 0; i--)
            {
                var lbl = labels[i];

                // Exact glyph hit first
                mapElem.TranslateWorldPosToViewPos(lbl.AnchorWorldPos, ref tmpView);

                float dx = vx - tmpView.X;
                float dy = vy - tmpView.Y;
                if (dx * dx + dy * dy <= AnchorPickRadiusSq)
                {
                    return i;
                }

                // Polygon hit
                if (lbl.PolygonWorldPoints == null || lbl.PolygonWorldPoints.Count < 3) continue;

                tmpPolyView.Clear();
                for (int p = 0; p < lbl.PolygonWorldPoints.Count; p++)
                {
                    var wp = lbl.PolygonWorldPoints[p];
                    mapElem.TranslateWorldPosToViewPos(wp, ref tmpView);
                    tmpPolyView.Add(new Vec2f(tmpView.X, tmpView.Y));
                }

                if (PointInPolygon(tmpPolyView, vx, vy))
                {
                    return i;
                }
            }

            return -1;
        }

        // Returns the index of the label under the given view position (topmost) while filtering by global/local.
        // Priority: anchor glyph (if near), OTHERWISE polygon hit.
        private int FindLabelAtViewPos(GuiElementMap mapElem, float vx, float vy, bool wantGlobal)
        {
            for (int i = labels.Count - 1; i >= 0; i--)
            {
                var lbl = labels[i];
                if (lbl.IsGlobal != wantGlobal) continue;

                // Exact glyph hit first
                mapElem.TranslateWorldPosToViewPos(lbl.AnchorWorldPos, ref tmpView);

                float dx = vx - tmpView.X;
                float dy = vy - tmpView.Y;
                if (dx * dx + dy * dy <= AnchorPickRadiusSq)
                {
                    return i;
                }

                // Polygon hit
                if (lbl.PolygonWorldPoints == null || lbl.PolygonWorldPoints.Count < 3) continue;

                tmpPolyView.Clear();
                for (int p = 0; p < lbl.PolygonWorldPoints.Count; p++)
                {
                    var wp = lbl.PolygonWorldPoints[p];
                    mapElem.TranslateWorldPosToViewPos(wp, ref tmpView);
                    tmpPolyView.Add(new Vec2f(tmpView.X, tmpView.Y));
                }

                if (PointInPolygon(tmpPolyView, vx, vy))
                {
                    return i;
                }
            }

            return -1;
        }
        // Rendering


        public override void Render(GuiElementMap mapElem, float dt)
        {
            if (api.Side != EnumAppSide.Client) return;
            if (api is not ICoreClientAPI capi) return;
            if (renderer == null) return;

            renderer.EnsureResources(capi, labels);

            bool drawCreationPreview = false;
            bool previewDotted = false;
            bool previewInvisible = false;
            bool previewFill = false;
            int previewLineColor = TerraTagLabelStore.DefaultLineColor;
            TerraTagLabel.OutlineThicknessMode previewOutlineThickness = TerraTagLabel.OutlineThicknessMode.Medium;

            if (!isDragging && !isEditingOutline && creationPreviewActive && nameDialog != null && nameDialog.IsOpened())
            {
                drawCreationPreview = true;
                previewDotted = creationPreviewLineDotted;
                previewInvisible = creationPreviewLineInvisible;
                previewFill = creationPreviewFillEnabled;
                previewLineColor = nameDialog.LineColor;
                previewOutlineThickness = nameDialog.OutlineThickness;
            }

            renderer.Render(mapElem, capi, labels, viewPoints, isDragging, selectionIsPath,
                drawCreationPreview, previewDotted, previewInvisible, previewFill, previewLineColor, previewOutlineThickness);
        }

        public override string Title => "TerraTag";
        public override string LayerGroupCode => "waypoints";

        /// <summary>
        /// Declares that the client holds this layer's data.
        /// </summary>
        public override EnumMapAppSide DataSide => EnumMapAppSide.Client;

        // Events

        public override void OnMouseMoveClient(MouseEvent args, GuiElementMap mapElem, StringBuilder hoverText)
        {
            if (!TerraTagLassoState.Active) return;

            if (isEditingOutline)
            {
                if (isDragging)
                {
                    hoverText.AppendLine($"[TerraTag] Redraw: {viewPoints.Count} pts (dragging)");
                }
                else
                {
                    hoverText.AppendLine($"[TerraTag] Redraw: ready");
                }
            }
            else if (isDragging)
            {
                hoverText.AppendLine($"[TerraTag] Lasso: {viewPoints.Count} pts (dragging)");
            }
            else if (viewPoints.Count > 0)
            {
                hoverText.AppendLine($"[TerraTag] Lasso: {viewPoints.Count} pts (ready to name)");
            }
            else
            {
                hoverText.AppendLine($"[TerraTag] Lasso: ready - Right click a labeled area to edit");
            }
        }
        /// <summary>
        /// Called on mouse down; returning true means the click was consumed. Outside lasso mode it
        /// only closes a stale menu. With the menu open, a left click inside keeps it and a left
        /// click outside closes it. A right click re-targets the menu to a label of the current
        /// mode, or closes it. With the menu closed, a right click on a label opens the menu, and a
        /// click on the other mode's label is swallowed. Other cases return false.
        /// </summary>
        public bool TryHandleContextMenuMouseDown(GuiElementMap mapElem, int mouseX, int mouseY, EnumMouseButton button)
        {
            if (api.Side != EnumAppSide.Client) return false;

            // Only handle if lasso mode is active
            if (!TerraTagLassoState.Active)
            {
                if (contextMenuOpen)
                {
                    CloseContextMenu();
                }
                return false;
            }

            float vx = mouseX - (float)mapElem.Bounds.absX;
            float vy = mouseY - (float)mapElem.Bounds.absY;
            vx = GameMath.Clamp(vx, 0f, (float)mapElem.Bounds.InnerWidth);
            vy = GameMath.Clamp(vy, 0f, (float)mapElem.Bounds.InnerHeight);

            bool wantGlobal = TerraTagLassoState.GlobalMode;

            // If menu is open: request to close menu on left/right, or close menu and re-open on another label
            if (contextMenuOpen)
            {
                if (button == EnumMouseButton.Left)
                {
                    if (IsInsideContextMenu(vx, vy))
                    {
                        // Keep menu open; keep drag blocked
                        return true;
                    }

                    CloseContextMenu();
                    return true;
                }

                if (button == EnumMouseButton.Right)
                {
                    int hitWhileMenuOpen = FindLabelAtViewPos(mapElem, vx, vy, wantGlobal);
                    if (hitWhileMenuOpen >= 0 && hitWhileMenuOpen < labels.Count)
                    {
                        var lblHit = labels[hitWhileMenuOpen];
                        if (!string.IsNullOrEmpty(lblHit.Id))
                        {
                            // A global label that the player may not manage swallows the click
                            // without opening a menu.
                            if (lblHit.IsGlobal && (api is not ICoreClientAPI capi || !TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(capi))) return true;

                            OpenContextMenuAt(mapElem, lblHit.Id, vx, vy);
                            return true;
                        }
                    }

                    int otherHit = FindLabelAtViewPos(mapElem, vx, vy, !wantGlobal);
                    if (otherHit >= 0)
                    {
                        CloseContextMenu();
                        return true;
                    }

                    CloseContextMenu();
                    return true;
                }

                return false;
            }

            // Menu not open: right click open
            if (button == EnumMouseButton.Right)
            {
                // Do not allow new hit-testing while dragging
                if (isDragging) return true;

                int hit = FindLabelAtViewPos(mapElem, vx, vy, wantGlobal);
                if (hit >= 0 && hit < labels.Count)
                {
                    var lbl = labels[hit];
                    if (!string.IsNullOrEmpty(lbl.Id))
                    {
                        if (lbl.IsGlobal && (api is not ICoreClientAPI capi || !TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(capi))) return true;

                        OpenContextMenuAt(mapElem, lbl.Id, vx, vy);
                        return true;
                    }
                }

                int otherHit = FindLabelAtViewPos(mapElem, vx, vy, !wantGlobal);
                if (otherHit >= 0)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Release handler. In lasso mode a right click repeats the open-menu logic and is marked
        /// handled, so no other handler reacts to it. A left or button-less release ends a running
        /// drag, and lasso-mode releases are marked handled even without a drag.
        /// </summary>
        public override void OnMouseUpClient(MouseEvent args, GuiElementMap mapElem)
        {
            // If the context menu is open, don't let other stuff steal right!
            if (TerraTagLassoState.Active)
            {
                if (args.Button == EnumMouseButton.Right)
                {
                    float vx = args.X - (float)mapElem.Bounds.absX;
                    float vy = args.Y - (float)mapElem.Bounds.absY;
                    vx = GameMath.Clamp(vx, 0f, (float)mapElem.Bounds.InnerWidth);
                    vy = GameMath.Clamp(vy, 0f, (float)mapElem.Bounds.InnerHeight);

                    bool wantGlobal = TerraTagLassoState.GlobalMode;

                    // If menu is open, do not let other stuff steal right-click (right-click toggles instead)
                    if (contextMenuOpen)
                    {
                        args.Handled = true;
                        return;
                    }

                    if (isDragging)
                    {
                        args.Handled = true;
                        return;
                    }

                    int hit = FindLabelAtViewPos(mapElem, vx, vy, wantGlobal);
                    if (hit >= 0 && hit < labels.Count)
                    {
                        var lbl = labels[hit];
                        if (!string.IsNullOrEmpty(lbl.Id))
                        {
                            if (lbl.IsGlobal && (api is not ICoreClientAPI capi || !TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(capi)))
                            {
                                args.Handled = true;
                                return;
                            }

                            OpenContextMenuAt(mapElem, lbl.Id, vx, vy);
                            args.Handled = true;
                            return;
                        }
                    }

                    int otherHit = FindLabelAtViewPos(mapElem, vx, vy, !wantGlobal);
                    if (otherHit >= 0)
                    {
                        args.Handled = true;
                        return;
                    }
                }
            }

            // Only do lasso behavior when lasso mode is active
            if (TerraTagLassoState.Active
                && (args.Button == EnumMouseButton.Left || args.Button == EnumMouseButton.None))
            {
                // EndDrag may open the name dialog or send a redraw, so it runs on release rather
                // than press.
                if (isDragging)
                {
                    EndDrag(mapElem, args.X, args.Y);
                }
                args.Handled = true;
            }
        }

        // Labels

        private void TryOpenNameDialog()
        {
            if (worldPoints.Count < (selectionIsPath ? 2 : 3)) { CancelSelection(); return; }
            if (api.Side != EnumAppSide.Client) { CancelSelection(); return; }
            if (api is not ICoreClientAPI capi) { CancelSelection(); return; }

            if (nameDialog != null && nameDialog.IsOpened()) return;

            // Fixed single-line input: 260 wide, 40 high, 18 pt, no scrollbar.
            var cfg = new TextAreaConfig();
            cfg.MaxWidth = 260;
            cfg.MaxHeight = 40;
            cfg.WithScrollbar = false;
            cfg.FontSize = 18f;
            cfg.FontName = CairoFont.WhiteDetailText().Fontname;
            cfg.BoldFont = false;

            creationPreviewActive = true;
            creationPreviewLineDotted = false;
            creationPreviewLineInvisible = false;
            creationPreviewFillEnabled = false;
            creationPreviewOutlineThickness = TerraTagLabel.OutlineThicknessMode.Medium;
            creationPreviewShowTitleOnEnter = true;

            var dlg = new GuiDialogTerraTagTextInput(
                selectionIsPath ? "TerraTag - Name path" : "TerraTag - Name area",
                "",
                capi,
                cfg,
                TerraTagLabelStore.AllowedLineColors,
                TerraTagLabelStore.DefaultLineColor,
                true, // Show line color & visibility options during label creation!
                () => { creationPreviewActive = false; CancelSelection(); },
                onToggleDotted: () =>
                {
                    // Cycles solid → dotted → invisible → solid, so dotted and invisible are never
                    // both true.
                    if (creationPreviewLineInvisible)
                    {
                        creationPreviewLineInvisible = false;
                        creationPreviewLineDotted = false;
                    }
                    else if (creationPreviewLineDotted)
                    {
                        creationPreviewLineDotted = false;
                        creationPreviewLineInvisible = true;
                    }
                    else
                    {
                        creationPreviewLineDotted = true;
                        creationPreviewLineInvisible = false;
                    }
                },
                onToggleFill: () =>
                {
                    creationPreviewFillEnabled = !creationPreviewFillEnabled;
                },
                onNameVisibilityChanged: null,
                TerraTagLabel.NameVisibilityMode.ShowEverywhere,
                creationPreviewOutlineThickness,
                onOutlineThicknessChanged: (thickness) => { creationPreviewOutlineThickness = thickness; },
                startShowTitleOnEnter: creationPreviewShowTitleOnEnter,
                onShowTitleOnEnterChanged: (showTitleOnEnter) => { creationPreviewShowTitleOnEnter = showTitleOnEnter; }
            );

            // An empty or whitespace name discards the selection. Otherwise the request kind
            // (personal or global) is chosen from GlobalMode at the moment of saving.
            // HideEverywhere visibility is also sent as the hide-name flag. The label appears only
            // after the server's upsert comes back.
            dlg.OnSave = (text, fontSize, lineColor, nameVisibility) =>
            {
                var name = (text ?? "").Trim();
                if (name.Length == 0) { creationPreviewActive = false; CancelSelection(); return; }

                if (store != null)
                {
                    try
                    {
                        byte[] req = TerraTagLassoState.GlobalMode
                            ? store.EncodeClientAddGlobal(name, worldPoints, fontSize, lineColor, creationPreviewLineDotted, creationPreviewLineInvisible, creationPreviewFillEnabled, selectionIgnoreOverlap, nameVisibility == TerraTagLabel.NameVisibilityMode.HideEverywhere, selectionIsPath, dlg.OutlineThickness, nameVisibility, dlg.ShowTitleOnEnter)
                            : store.EncodeClientAdd(name, worldPoints, fontSize, lineColor, creationPreviewLineDotted, creationPreviewLineInvisible, creationPreviewFillEnabled, selectionIgnoreOverlap, nameVisibility == TerraTagLabel.NameVisibilityMode.HideEverywhere, selectionIsPath, dlg.OutlineThickness, nameVisibility, dlg.ShowTitleOnEnter);
                        mapSink.SendMapDataToServer(this, req);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                creationPreviewActive = false;
                CancelSelection();
            };

            // Closing without saving also ends the preview and discards the selection.
            dlg.OnCloseCancel = () => { creationPreviewActive = false; CancelSelection(); };

            nameDialog = dlg;
            nameDialog.TryOpen();
        }


        /// <summary>
        /// Opens the edit dialog for an existing label of the current mode, and only if the player
        /// may manage it when global. Each callback re-resolves the label by captured Id, because a
        /// server snapshot can replace the list while the dialog is open. Callbacks change the
        /// local copy for immediate feedback and send a full edit with every field; the server's
        /// upsert then becomes authoritative.
        /// </summary>
        private void TryOpenEditDialog(int labelIndex)
        {
            if (api.Side != EnumAppSide.Client) return;
            if (labelIndex < 0 || labelIndex >= labels.Count) return;
            if (api is not ICoreClientAPI capi) return;

            // avoid stacking dialogs
            if (nameDialog != null && nameDialog.IsOpened()) return;

            var label = labels[labelIndex];
            if (label.IsGlobal != TerraTagLassoState.GlobalMode) return;
            if (string.IsNullOrEmpty(label.Id)) return;

            if (label.IsGlobal && !TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(capi)) return;

            var cfg = new TextAreaConfig
            {
                MaxWidth = 260,
                MaxHeight = 40,
                WithScrollbar = false
            };
            
            // A font size of 0 or less falls back to 18. The box is at least twice the font
            // height, so size 24 gives ceil(48) = 48, which replaces the default 40.
            float effFont = (label.NameFontSize > 0) ? label.NameFontSize : 18f;
            cfg.FontSize = effFont;
            int minH = (int)System.Math.Ceiling(effFont * 2f);
            if (minH > cfg.MaxHeight) cfg.MaxHeight = minH;
            cfg.FontName = CairoFont.WhiteDetailText().Fontname;
            cfg.BoldFont = false;

            // Capture ID + resolve index fresh in each callback

            string capturedId = label.Id;

            var dlg = new GuiDialogTerraTagTextInput(
                "TerraTag - Edit name",
                label.Name ?? "",
                capi,
                cfg,
                TerraTagLabelStore.AllowedLineColors,
                label.LineColor,
                true, // Show line color & visibility options on editing a label!
                () =>
                {
                    // This callback position starts an outline redraw of the label instead of
                    // editing text.
                    int idx0 = FindLabelIndexById(capturedId);
                    if (idx0 < 0) return;
                    if (labels[idx0].IsGlobal != TerraTagLassoState.GlobalMode) return;
                    BeginRedrawOutline(capturedId);
                },
                onToggleDotted: () =>
                {
                    int idx0 = FindLabelIndexById(capturedId);
                    if (idx0 < 0) return;
                    if (labels[idx0].IsGlobal != TerraTagLassoState.GlobalMode) return;

                    var lbl = labels[idx0];
                    if (lbl.IsGlobal)
                    {
                        if (!TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(capi)) return;
                    }

                    // Same solid → dotted → invisible cycle as in creation, applied to the stored
                    // label.
                    if (lbl.LineInvisible)
                    {
                        lbl.LineInvisible = false;
                        lbl.LineDotted = false;
                    }
                    else if (lbl.LineDotted)
                    {
                        lbl.LineDotted = false;
                        lbl.LineInvisible = true;
                    }
                    else
                    {
                        lbl.LineDotted = true;
                        lbl.LineInvisible = false;
                    }

                    if (store != null)
                    {
                        try
                        {
                            byte[] req = store.EncodeClientEdit(lbl.Id, lbl.Name ?? "", lbl.NameFontSize, lbl.LineColor, lbl.LineDotted, lbl.LineInvisible, lbl.FillEnabled, lbl.HideName, lbl.OutlineThickness, lbl.NameVisibility, lbl.ShowTitleOnEnter);
                            mapSink.SendMapDataToServer(this, req);
                        }
                        catch { }
                    }
                },
                onToggleFill: () =>
                {
                    int idx0 = FindLabelIndexById(capturedId);
                    if (idx0 < 0) return;
                    if (labels[idx0].IsGlobal != TerraTagLassoState.GlobalMode) return;

                    var lbl = labels[idx0];
                    if (lbl.IsGlobal)
                    {
                        if (!TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(capi)) return;
                    }

                    lbl.FillEnabled = !lbl.FillEnabled;

                    if (store != null)
                    {
                        try
                        {
                            byte[] req = store.EncodeClientEdit(lbl.Id, lbl.Name ?? "", lbl.NameFontSize, lbl.LineColor, lbl.LineDotted, lbl.LineInvisible, lbl.FillEnabled, lbl.HideName, lbl.OutlineThickness, lbl.NameVisibility, lbl.ShowTitleOnEnter);
                            mapSink.SendMapDataToServer(this, req);
                        }
                        catch { }
                    }
                },
                onNameVisibilityChanged: (nameVisibility) =>
                {
                    int idx0 = FindLabelIndexById(capturedId);
                    if (idx0 < 0) return;
                    if (labels[idx0].IsGlobal != TerraTagLassoState.GlobalMode) return;

                    var lbl = labels[idx0];
                    if (lbl.IsGlobal)
                    {
                        if (!TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(capi)) return;
                    }

                    // Name textures are rebuilt only when visibility crosses into or out of
                    // HideEverywhere.
                    TerraTagLabel.NameVisibilityMode oldMode = lbl.NameVisibility;
                    lbl.NameVisibility = nameVisibility;
                    lbl.HideName = nameVisibility == TerraTagLabel.NameVisibilityMode.HideEverywhere;

                    bool wasHiddenEverywhere = oldMode == TerraTagLabel.NameVisibilityMode.HideEverywhere;
                    bool nowHiddenEverywhere = nameVisibility == TerraTagLabel.NameVisibilityMode.HideEverywhere;
                    if (wasHiddenEverywhere != nowHiddenEverywhere)
                    {
                        lbl.DisposeClientTextures();
                    }

                    if (store != null)
                    {
                        try
                        {
                            byte[] req = store.EncodeClientEdit(lbl.Id, lbl.Name ?? "", lbl.NameFontSize, lbl.LineColor, lbl.LineDotted, lbl.LineInvisible, lbl.FillEnabled, lbl.HideName, lbl.OutlineThickness, lbl.NameVisibility, lbl.ShowTitleOnEnter);
                            mapSink.SendMapDataToServer(this, req);
                        }
                        catch { }
                    }
                },
                startNameVisibility: label.NameVisibility,
                startOutlineThickness: label.OutlineThickness,
                onOutlineThicknessChanged: (thickness) =>
                {
                    int idx0 = FindLabelIndexById(capturedId);
                    if (idx0 < 0) return;
                    if (labels[idx0].IsGlobal != TerraTagLassoState.GlobalMode) return;

                    var lbl = labels[idx0];
                    if (lbl.IsGlobal)
                    {
                        if (!TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(capi)) return;
                    }

                    lbl.OutlineThickness = thickness;

                    if (store != null)
                    {
                        try
                        {
                            byte[] req = store.EncodeClientEdit(lbl.Id, lbl.Name ?? "", lbl.NameFontSize, lbl.LineColor, lbl.LineDotted, lbl.LineInvisible, lbl.FillEnabled, lbl.HideName, lbl.OutlineThickness, lbl.NameVisibility, lbl.ShowTitleOnEnter);
                            mapSink.SendMapDataToServer(this, req);
                        }
                        catch { }
                    }
                },
                startShowTitleOnEnter: label.ShowTitleOnEnter,
                onShowTitleOnEnterChanged: (showTitleOnEnter) =>
                {
                    int idx0 = FindLabelIndexById(capturedId);
                    if (idx0 < 0) return;
                    if (labels[idx0].IsGlobal != TerraTagLassoState.GlobalMode) return;

                    var lbl = labels[idx0];
                    if (lbl.IsGlobal)
                    {
                        if (!TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(capi)) return;
                    }

                    lbl.ShowTitleOnEnter = showTitleOnEnter;

                    // Title-on-enter affects the presence tracker, so the HUD version and tracker
                    // are updated locally without waiting for the server.
                    NotifyClientLabelsChanged();
                    TerraTagAreaLabelPresenceTracker.ClientInstance?.ForceRefresh();

                    if (store != null)
                    {
                        try
                        {
                            byte[] req = store.EncodeClientEdit(lbl.Id, lbl.Name ?? "", lbl.NameFontSize, lbl.LineColor, lbl.LineDotted, lbl.LineInvisible, lbl.FillEnabled, lbl.HideName, lbl.OutlineThickness, lbl.NameVisibility, lbl.ShowTitleOnEnter);
                            mapSink.SendMapDataToServer(this, req);
                        }
                        catch { }
                    }
                }
            );

            // An empty name keeps the label's name as it was when the dialog opened. Textures are
            // released so the new name, size or colour is redrawn.
            dlg.OnSave = (text, fontSize, lineColor, nameVisibility) =>
            {
                var newName = (text ?? "").Trim();
                if (newName.Length == 0)
                {
                    // Don't allow empty names: just treat Save as "close without change"
                    newName = label.Name ?? "";
                }

                int idx = FindLabelIndexById(capturedId);
                if (idx < 0) return;
                if (labels[idx].IsGlobal != TerraTagLassoState.GlobalMode) return;

                var lbl = labels[idx];
                if (lbl.IsGlobal)
                {
                    if (!TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(capi)) return;
                }

                lbl.Name = newName;
                lbl.NameFontSize = fontSize;
                lbl.LineColor = lineColor;
                lbl.NameVisibility = nameVisibility;
                lbl.HideName = nameVisibility == TerraTagLabel.NameVisibilityMode.HideEverywhere;
                lbl.DisposeClientTextures();

                if (store != null)
                {
                    try
                    {
                        byte[] req = store.EncodeClientEdit(lbl.Id, newName, fontSize, lineColor, lbl.LineDotted, lbl.LineInvisible, lbl.FillEnabled,
                            lbl.HideName, lbl.OutlineThickness, lbl.NameVisibility, lbl.ShowTitleOnEnter);
                        mapSink.SendMapDataToServer(this, req);
                    }
                    catch { }
                }
            };

            dlg.OnCloseCancel = () =>
            {
                // no change
            };

            nameDialog = dlg;
            nameDialog.TryOpen();
        }

        /// <summary>
        /// The reference is dropped even if closing throws, so a broken dialog cannot block the
        /// next TryOpen.
        /// </summary>
        private void TryCloseNameDialog()
        {
            if (nameDialog == null) return;
            try
            {
                if (nameDialog.IsOpened())
                {
                    nameDialog.TryClose();
                }
            }
            catch
            {
                // ignore
            }
            nameDialog = null;
        }

        /// <summary>
        /// Enters redraw mode for a label of the current mode, checking privilege for global ones.
        /// Pending points are discarded, and the next BeginDrag/EndDrag pair sends the new outline.
        /// </summary>
        private void BeginRedrawOutline(string labelId)
        {
            if (api.Side != EnumAppSide.Client) return;
            if (string.IsNullOrEmpty(labelId)) return;

            // Find the label
            int idx = FindLabelIndexById(labelId);
            if (idx < 0 || idx >= labels.Count) return;

            var lbl = labels[idx];
            if (lbl.IsGlobal != TerraTagLassoState.GlobalMode) return;

            if (lbl.IsGlobal)
            {
                if (api is not ICoreClientAPI capi) return;
                if (!TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(capi)) return;
            }

            // Ensure we don't have the name dialog open while redrawing
            TryCloseNameDialog();

            // Reset any in-progress selection
            isDragging = false;
            viewPoints.Clear();
            worldPoints.Clear();

            // Enter edit mode
            isEditingOutline = true;
            editingOutlineLabelId = labelId;
        }

        /// <summary>
        /// Writes both server collections through the store on each world save.
        /// </summary>
        private void OnSaveGameGettingSaved()
        {
            store?.SaveServer(labelsByOwner, globalLabels);
        }

        /// <summary>
        /// Client messages are handled in OnDataFromClientServer, which also receives the sending
        /// player.
        /// </summary>
        public override void OnDataFromClient(byte[] data)
        {
        }

        /// <summary>
        /// Server dispatcher for decoded client requests. Each mutating branch validates, changes
        /// the data, saves the whole store and notifies. Personal changes reach only the sender;
        /// global changes reach every online player. Unknown ops, unmatched Ids and failed checks
        /// return silently with nothing sent back.
        /// </summary>
        public void OnDataFromClientServer(IServerPlayer fromPlayer, byte[] data)
        {
            if (api.Side != EnumAppSide.Server) return;
            if (store == null) return;
            if (fromPlayer == null) return;

            if (!store.TryDecodeClientMessage(data, out var msg))
            {
                return;
            }

            string owner = fromPlayer.PlayerUID;
            if (string.IsNullOrEmpty(owner)) return;

            // A missing owner entry is created and stored even for requests that add nothing.
            if (!labelsByOwner.TryGetValue(owner, out var list) || list == null)
            {
                list = new List<TerraTagLabel>(64);
                labelsByOwner[owner] = list;
            }

            // RequestSync
            if (msg.Op == TerraTagLabelStore.ClientOp.RequestSync)
            {
                ResendLabels(fromPlayer);
                return;
            }

            // AddLabel
            if (msg.Op == TerraTagLabelStore.ClientOp.AddLabel)
            {
                if (msg.Points == null) return;
                if (string.IsNullOrEmpty(msg.Name)) return;

                bool isPath = msg.HasIsPath && msg.IsPath;
                if (msg.Points.Count < (isPath ? 2 : 3)) return;

                bool ignoreOverlap = msg.HasIgnoreOverlap && msg.IgnoreOverlap;

                // Area / polygon labels must not overlap other areas unless ignored.
                if (!isPath && !ignoreOverlap && globalLabels != null && globalLabels.Count > 0)
                {
                    for (int oi = 0; oi < globalLabels.Count; oi++)
                    {
                        var otherWp = globalLabels[oi].PolygonWorldPoints;
                        if (otherWp == null || otherWp.Count < 3 || globalLabels[oi].IsPath) continue;

                        if (PolygonsOverlapXZ(msg.Points, otherWp))
                        {
                            // Validation fails on the server => do not insert / save / broadcast
                            return;
                        }
                    }
                }

                if (!isPath && !ignoreOverlap && list != null && list.Count > 0)
                {
                    for (int oi = 0; oi < list.Count; oi++)
                    {
                        var otherWp = list[oi].PolygonWorldPoints;
                        if (otherWp == null || otherWp.Count < 3 || list[oi].IsPath) continue;

                        if (PolygonsOverlapXZ(msg.Points, otherWp))
                        {
                            // Validation fails on the server => do not insert / save / broadcast
                            return;
                        }
                    }
                }

                // A fresh GUID becomes the label Id, and the points are copied into a new list so
                // the message's list is not shared.
                var label = new TerraTagLabel
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = msg.Name,
                    PolygonWorldPoints = new List<Vec3d>(msg.Points)
                };

                label.AnchorWorldPos = isPath ? ComputeAnchorForPath(msg.Points) : ComputeAnchor(msg.Points);
                label.NameFontSize = msg.FontSize;
                label.LineColor = msg.LineColor;
                // Invisible wins over dotted, and paths never get fill.
                label.LineDotted = msg.LineDotted && !msg.LineInvisible;
                label.LineInvisible = msg.LineInvisible;
                label.FillEnabled = !isPath && msg.FillEnabled;
                label.HideName = msg.HasHideName ? msg.HideName : false;
                label.NameVisibility = msg.HasNameVisibility ? msg.NameVisibility : TerraTagLabel.NameVisibilityMode.ShowEverywhere;
                label.ShowTitleOnEnter = msg.HasShowTitleOnEnter ? msg.ShowTitleOnEnter : true;
                // Masking keeps the thickness in 0..3; a sent value of 6 becomes 2.
                label.OutlineThickness = msg.HasOutlineThickness
                    ? (TerraTagLabel.OutlineThicknessMode)(msg.OutlineThickness & 0x03)
                    : TerraTagLabel.OutlineThicknessMode.Medium;
                label.IsPath = isPath;
                label.IsGlobal = false;

                list.Add(label);
                store.SaveServer(labelsByOwner, globalLabels);

                // Incremental update (NO resend-all)
                SendLabelUpsert(fromPlayer, label);
                return;
            }

            // AddGlobalLabel
            if (msg.Op == TerraTagLabelStore.ClientOp.AddGlobalLabel)
            {
                if (msg.Points == null) return;
                if (string.IsNullOrEmpty(msg.Name)) return;
                bool isPath = msg.HasIsPath && msg.IsPath;
                if (msg.Points.Count < (isPath ? 2 : 3)) return;

                // Privilege and the global cap are checked before overlap, and a global area is
                // compared only with other global areas.
                if (!TerraTagPrivilegeHelper.ServerPlayerCanUseGlobal(fromPlayer)) return;
                if (globalLabels.Count >= TerraTagLabelStore.MaxGlobalLabels) return;

                bool ignoreOverlap = msg.HasIgnoreOverlap && msg.IgnoreOverlap;

                // GLOBAL create: area polygons must not overlap other global areas unless ignored.
                if (!isPath && !ignoreOverlap && globalLabels != null && globalLabels.Count > 0)
                {
                    for (int li = 0; li < globalLabels.Count; li++)
                    {
                        var otherWp = globalLabels[li].PolygonWorldPoints;
                        if (otherWp == null || otherWp.Count < 3 || globalLabels[li].IsPath) continue;

                        if (PolygonsOverlapXZ(msg.Points, otherWp))
                        {
                            // Validation fails on the server => do not insert / save / broadcast
                            return;
                        }
                    }
                }

                var label = new TerraTagLabel
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = msg.Name,
                    PolygonWorldPoints = new List<Vec3d>(msg.Points)
                };

                label.AnchorWorldPos = isPath ? ComputeAnchorForPath(msg.Points) : ComputeAnchor(msg.Points);
                label.NameFontSize = msg.FontSize;
                label.LineColor = msg.LineColor;
                label.LineDotted = msg.LineDotted && !msg.LineInvisible;
                label.LineInvisible = msg.LineInvisible;
                label.FillEnabled = !isPath && msg.FillEnabled;
                label.HideName = msg.HasHideName ? msg.HideName : false;
                label.NameVisibility = msg.HasNameVisibility ? msg.NameVisibility : TerraTagLabel.NameVisibilityMode.ShowEverywhere;
                label.ShowTitleOnEnter = msg.HasShowTitleOnEnter ? msg.ShowTitleOnEnter : true;
                label.OutlineThickness = msg.HasOutlineThickness
                    ? (TerraTagLabel.OutlineThicknessMode)(msg.OutlineThickness & 0x03)
                    : TerraTagLabel.OutlineThicknessMode.Medium;
                label.IsPath = isPath;

                label.IsGlobal = true;

                globalLabels.Add(label);
                store.SaveServer(labelsByOwner, globalLabels);

                // Global labels are broadcast to everyone (as GLOBAL).
                BroadcastLabelUpsert(label);
                return;
            }

            // EditOutline
            if (msg.Op == TerraTagLabelStore.ClientOp.EditOutline)
            {
                if (string.IsNullOrEmpty(msg.Id)) return;
                if (msg.Points == null || msg.Points.Count < 3) return;

                bool ignoreOverlap = msg.HasIgnoreOverlap && msg.IgnoreOverlap;

                // Determine target scope first (global vs local) so we can exclude correctly.
                int gIdx = FindGlobalLabelIndexById(msg.Id);
                if (gIdx >= 0 && gIdx < globalLabels.Count)
                {
                    if (!TerraTagPrivilegeHelper.ServerPlayerCanUseGlobal(fromPlayer)) return;

                    // Area outline cannot be moved onto another area unless ignored.
                    if (!ignoreOverlap && globalLabels != null && globalLabels.Count > 0)
                    {
                        for (int li = 0; li < globalLabels.Count; li++)
                        {
                            if (li == gIdx) continue;
                            var otherWp = globalLabels[li].PolygonWorldPoints;
                            if (otherWp == null || otherWp.Count < 3 || globalLabels[li].IsPath) continue;
                            if (PolygonsOverlapXZ(msg.Points, otherWp))
                            {
                                return;
                            }
                        }
                    }

                    globalLabels[gIdx].PolygonWorldPoints = new List<Vec3d>(msg.Points);
                    globalLabels[gIdx].AnchorWorldPos = ComputeAnchor(msg.Points);
                    store.SaveServer(labelsByOwner, globalLabels);

                    BroadcastLabelUpsert(globalLabels[gIdx]);
                    return;
                }

                // Area outline cannot be moved onto another area unless ignored.
                if (!ignoreOverlap && globalLabels != null && globalLabels.Count > 0)
                {
                    for (int li = 0; li < globalLabels.Count; li++)
                    {
                        var otherWp = globalLabels[li].PolygonWorldPoints;
                        if (otherWp == null || otherWp.Count < 3 || globalLabels[li].IsPath) continue;
                        if (PolygonsOverlapXZ(msg.Points, otherWp))
                        {
                            return;
                        }
                    }
                }

                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Id != msg.Id) continue;

                    // Area outline cannot be moved onto another area unless ignored.
                    if (!ignoreOverlap && list != null && list.Count > 0)
                    {
                        for (int li = 0; li < list.Count; li++)
                        {
                            if (li == i) continue;
                            var otherWp = list[li].PolygonWorldPoints;
                            if (otherWp == null || otherWp.Count < 3 || list[li].IsPath) continue;
                            if (PolygonsOverlapXZ(msg.Points, otherWp))
                            {
                                return;
                            }
                        }
                    }

                    list[i].PolygonWorldPoints = new List<Vec3d>(msg.Points);
                    list[i].AnchorWorldPos = ComputeAnchor(msg.Points);
                    store.SaveServer(labelsByOwner, globalLabels);

                    SendLabelUpsert(fromPlayer, list[i]);
                    return;
                }
            }

            // EditLabel
            if (msg.Op == TerraTagLabelStore.ClientOp.EditLabel)
            {
                if (string.IsNullOrEmpty(msg.Id)) return;
                if (string.IsNullOrEmpty(msg.Name)) return;

                // Name, font size and colour are always overwritten. The other fields change only
                // when their presence flag is set, and setting invisible also clears dotted.
                int gIdx = FindGlobalLabelIndexById(msg.Id);
                if (gIdx >= 0 && gIdx < globalLabels.Count)
                {
                    if (!TerraTagPrivilegeHelper.ServerPlayerCanUseGlobal(fromPlayer)) return;

                    globalLabels[gIdx].Name = msg.Name;
                    globalLabels[gIdx].NameFontSize = msg.FontSize;
                    globalLabels[gIdx].LineColor = msg.LineColor;
                    if (msg.HasLineDotted)
                    {
                        globalLabels[gIdx].LineDotted = msg.LineDotted;
                    }
                    if (msg.HasLineInvisible)
                    {
                        globalLabels[gIdx].LineInvisible = msg.LineInvisible;
                        if (globalLabels[gIdx].LineInvisible)
                        {
                            globalLabels[gIdx].LineDotted = false;
                        }
                    }
                    if (msg.HasFillEnabled)
                    {
                        globalLabels[gIdx].FillEnabled = msg.FillEnabled;
                    }
                    if (msg.HasHideName)
                    {
                        globalLabels[gIdx].HideName = msg.HideName;
                    }
                    if (msg.HasOutlineThickness)
                    {
                        globalLabels[gIdx].OutlineThickness = (TerraTagLabel.OutlineThicknessMode)(msg.OutlineThickness & 0x03);
                    }
                    if (msg.HasNameVisibility)
                    {
                        globalLabels[gIdx].NameVisibility = msg.NameVisibility;
                    }
                    if (msg.HasShowTitleOnEnter)
                    {
                        globalLabels[gIdx].ShowTitleOnEnter = msg.ShowTitleOnEnter;
                    }
                    store.SaveServer(labelsByOwner, globalLabels);

                    // Global broadcast to all players!
                    BroadcastLabelUpsert(globalLabels[gIdx]);
                    return;
                }

                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Id != msg.Id) continue;

                    list[i].Name = msg.Name;
                    list[i].NameFontSize = msg.FontSize;
                    list[i].LineColor = msg.LineColor;
                    if (msg.HasLineDotted)
                    {
                        list[i].LineDotted = msg.LineDotted;
                    }
                    if (msg.HasLineInvisible)
                    {
                        list[i].LineInvisible = msg.LineInvisible;
                        if (list[i].LineInvisible)
                        {
                            list[i].LineDotted = false;
                        }
                    }
                    if (msg.HasFillEnabled)
                    {
                        list[i].FillEnabled = msg.FillEnabled;
                    }
                    if (msg.HasHideName)
                    {
                        list[i].HideName = msg.HideName;
                    }
                    if (msg.HasOutlineThickness)
                    {
                        list[i].OutlineThickness = (TerraTagLabel.OutlineThicknessMode)(msg.OutlineThickness & 0x03);
                    }
                    if (msg.HasNameVisibility)
                    {
                        list[i].NameVisibility = msg.NameVisibility;
                    }
                    if (msg.HasShowTitleOnEnter)
                    {
                        list[i].ShowTitleOnEnter = msg.ShowTitleOnEnter;
                    }
                    store.SaveServer(labelsByOwner, globalLabels);

                    SendLabelUpsert(fromPlayer, list[i]);
                    return;
                }
            }

            // SetLabelSounds
            if (msg.Op == TerraTagLabelStore.ClientOp.SetLabelSounds)
            {
                if (string.IsNullOrEmpty(msg.Id)) return;
                // At least one sound must be present. Each sound is replaced only when its
                // presence flag is set, so the picker can change one without touching the other.
                if (!msg.HasEntranceSound && !msg.HasAmbienceSound) return;

                int gIdx = FindGlobalLabelIndexById(msg.Id);
                if (gIdx >= 0 && gIdx < globalLabels.Count)
                {
                    if (!TerraTagPrivilegeHelper.ServerPlayerCanUseGlobal(fromPlayer)) return;

                    if (msg.HasEntranceSound)
                    {
                        globalLabels[gIdx].EntranceSound = msg.EntranceSound;
                    }
                    if (msg.HasAmbienceSound)
                    {
                        globalLabels[gIdx].AmbienceSound = msg.AmbienceSound;
                    }
                    store.SaveServer(labelsByOwner, globalLabels);
                    BroadcastLabelUpsert(globalLabels[gIdx]);
                    return;
                }

                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Id != msg.Id) continue;

                    if (msg.HasEntranceSound)
                    {
                        list[i].EntranceSound = msg.EntranceSound;
                    }
                    if (msg.HasAmbienceSound)
                    {
                        list[i].AmbienceSound = msg.AmbienceSound;
                    }
                    store.SaveServer(labelsByOwner, globalLabels);
                    SendLabelUpsert(fromPlayer, list[i]);
                    return;
                }
            }

            // DeleteLabel
            if (msg.Op == TerraTagLabelStore.ClientOp.DeleteLabel)
            {
                if (string.IsNullOrEmpty(msg.Id)) return;

                // Deleting a global label needs privilege and is broadcast. A personal delete
                // searches only the sender's own list, so one player cannot remove another's
                // personal label.
                int gIdx = FindGlobalLabelIndexById(msg.Id);
                if (gIdx >= 0 && gIdx < globalLabels.Count)
                {
                    if (!TerraTagPrivilegeHelper.ServerPlayerCanUseGlobal(fromPlayer)) return;

                    string gDeleteId = globalLabels[gIdx].Id;
                    globalLabels.RemoveAt(gIdx);
                    store.SaveServer(labelsByOwner, globalLabels);

                    // Global delete broadcast to everyone!
                    BroadcastLabelDelete(gDeleteId);
                    return;
                }

                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Id != msg.Id) continue;

                    string deleteId = list[i].Id;
                    list.RemoveAt(i);
                    store.SaveServer(labelsByOwner, globalLabels);

                    // Incremental delete (NO resend-all)
                    SendLabelDelete(fromPlayer, deleteId);
                    return;
                }
            }
        }

        /// <summary>
        /// Encodes one label for the client, which applies it as a delta in OnDataFromServer.
        /// Failures are swallowed.
        /// </summary>
        private void SendLabelUpsert(IServerPlayer toPlayer, TerraTagLabel label)
        {
            if (api.Side != EnumAppSide.Server) return;
            if (store == null) return;
            if (toPlayer == null || label == null) return;

            try
            {
                byte[] resp = store.EncodeLabelUpsertForClient(label);
                mapSink.SendMapDataToClient(this, toPlayer, resp);
            }
            catch
            {
                // ignore
            }
        }

        private void SendLabelDelete(IServerPlayer toPlayer, string labelId)
        {
            if (api.Side != EnumAppSide.Server) return;
            if (store == null) return;
            if (toPlayer == null || string.IsNullOrEmpty(labelId)) return;

            try
            {
                byte[] resp = store.EncodeLabelDeleteForClient(labelId);
                mapSink.SendMapDataToClient(this, toPlayer, resp);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Sends the same upsert to every online server player, for changes to global labels.
        /// </summary>
        private void BroadcastLabelUpsert(TerraTagLabel label)
        {
            if (api.Side != EnumAppSide.Server) return;
            if (label == null) return;

            try
            {
                var players = api.World.AllOnlinePlayers;
                if (players == null || players.Length == 0) return;

                for (int i = 0; i < players.Length; i++)
                {
                    if (players[i] is not IServerPlayer sp) continue;
                    SendLabelUpsert(sp, label);
                }
            }
            catch
            {
                // ignore
            }
        }

        private void BroadcastLabelDelete(string labelId)
        {
            if (api.Side != EnumAppSide.Server) return;
            if (string.IsNullOrEmpty(labelId)) return;

            try
            {
                var players = api.World.AllOnlinePlayers;
                if (players == null || players.Length == 0) return;

                for (int i = 0; i < players.Length; i++)
                {
                    if (players[i] is not IServerPlayer sp) continue;
                    SendLabelDelete(sp, labelId);
                }
            }
            catch
            {
                // ignore
            }
        }
        /// <summary>
        /// Full snapshot for one player: all global labels first, then that player's personal
        /// labels. The list is pre-sized from both counts.
        /// </summary>
        private void ResendLabels(IServerPlayer toPlayer)
        {
            if (api.Side != EnumAppSide.Server) return;
            if (store == null) return;

            string owner = toPlayer.PlayerUID;
            if (string.IsNullOrEmpty(owner)) return;

            List<TerraTagLabel> personal;
            labelsByOwner.TryGetValue(owner, out personal);

            // Send: personal labels + all global labels
            var combined = new List<TerraTagLabel>((globalLabels?.Count ?? 0) + (personal?.Count ?? 0));
            if (globalLabels != null && globalLabels.Count > 0)
            {
                combined.AddRange(globalLabels);
            }
            if (personal != null && personal.Count > 0)
            {
                combined.AddRange(personal);
            }

            try
            {
                byte[] resp = store.EncodeLabelsForClient(combined);
                mapSink.SendMapDataToClient(this, toPlayer, resp);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Vertex mean like ComputeAnchor, with an explicit empty check. The path
        /// (0,0,0),(10,0,0),(10,0,20) gives (6.67,0,6.67).
        /// </summary>
        private static Vec3d ComputeAnchorForPath(List<Vec3d> points)
        {
            if (points == null || points.Count <= 0) return new Vec3d(0, 0, 0);
            double ax = 0, ay = 0, az = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                ax += p.X;
                ay += p.Y;
                az += p.Z;
            }
            double inv = 1.0 / points.Count;
            return new Vec3d(ax * inv, ay * inv, az * inv);
        }

        /// <summary>
        /// Linear search by Id in the server's global list; an empty Id returns −1 immediately.
        /// </summary>
        private int FindGlobalLabelIndexById(string id)
        {
            if (string.IsNullOrEmpty(id)) return -1;
            for (int i = 0; i < globalLabels.Count; i++)
            {
                if (globalLabels[i].Id == id) return i;
            }
            return -1;
        }

        /// <summary>
        /// Client-side linear search by Id. Callbacks use it to re-resolve indices after the list
        /// may have changed.
        /// </summary>
        private int FindLabelIndexById(string id)
        {
            if (string.IsNullOrEmpty(id)) return -1;

            for (int i = 0; i < labels.Count; i++)
            {
                if (labels[i].Id == id) return i;
            }
            return -1;
        }

        /// <summary>
        /// Optimistic client delete: textures are released and the entry is removed at once, then
        /// the server is asked to delete it. If the server rejects the request, the label is still
        /// stored there and comes back with the next full snapshot.
        /// </summary>
        private void DeleteLabel(int labelIndex)
        {
            if (labelIndex < 0 || labelIndex >= labels.Count) return;

            // Local delete is disabled for global-only menu labels.
            // This prevents "deleting locally", then "globally" resurrecting after OnDataFromServer() snapshot.
            var lbl = labels[labelIndex];
            if (lbl.IsGlobal != TerraTagLassoState.GlobalMode) return;
            if (string.IsNullOrEmpty(lbl.Id)) return;

            // Privilege is checked in the context menu callbacks too,
            // but keeping this is safe if DeleteLabel is ever called elsewhere.
            if (lbl.IsGlobal)
            {
                if (api is not ICoreClientAPI capi) return;
                if (!TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(capi)) return;
            }

            // Dispose GPU textures immediately so we don't leak VAO/texture slots
            // until the next EnsureResources() cleanup pass.
            try
            {
                labels[labelIndex].DisposeClientTextures();
            }
            catch
            {
                // ignore
            }

            // Remove immediately for snappy UX
            labels.RemoveAt(labelIndex);

            // Ask server to delete (authoritative)
            if (store != null)
            {
                try
                {
                    byte[] req = store.EncodeClientDelete(lbl.Id);
                    mapSink.SendMapDataToServer(this, req);
                }
                catch
                {
                    // ignore
                }
            }
        }

        // Context menu helpers

        private void OpenContextMenuAt(GuiElementMap mapElem, string labelId, float viewX, float viewY)
        {
            if (api.Side != EnumAppSide.Client) return;
            if (string.IsNullOrEmpty(labelId)) return;
            if (api is not ICoreClientAPI capi) return;

            CloseContextMenu();

            contextMenuOpen = true;
            contextMenuLabelId = labelId;

            // Compute popup placement in VIEW coords (center the menu at click)
            float w = ContextMenuWidth;
            float h = ContextMenuHeight;

            // Center at click, then clamp into the visible map view
            float x = viewX - (w * 0.5f);
            float y = viewY - (h * 0.5f);

            float maxX = (float)mapElem.Bounds.InnerWidth - w;
            float maxY = (float)mapElem.Bounds.InnerHeight - h;

            if (x > maxX) x = maxX;
            if (y > maxY) y = maxY;
            if (x < 0f) x = 0f;
            if (y < 0f) y = 0f;

            contextMenuTopLeftView.X = x;
            contextMenuTopLeftView.Y = y;

            // Convert top-left to absolute screen coords for GuiDialog placement
            double posX = mapElem.Bounds.absX + x;
            double posY = mapElem.Bounds.absY + y;

            var capturedId = labelId;

            string labelName = "TerraTag";
            int li = FindLabelIndexById(labelId);
            if (li >= 0)
            {
                labelName = labels[li].Name;
            }

            var dlg = new GuiDialogTerraTagContextMenu(capi, posX, posY,
                onEdit: () =>
                {
                    // The menu dialog is dropped here without calling TryClose on it from inside
                    // its own callback, and the label is re-resolved by Id.
                    CloseContextMenu(closeDialog: false);
                    int idx = FindLabelIndexById(capturedId);
                    if (idx >= 0)
                    {
                        if (labels[idx].IsGlobal != TerraTagLassoState.GlobalMode) return;
                        TryOpenEditDialog(idx);
                    }
                },
                onSounds: () =>
                {
                    CloseContextMenu(closeDialog: false);
                    int idx = FindLabelIndexById(capturedId);
                    if (idx >= 0)
                    {
                        if (labels[idx].IsGlobal != TerraTagLassoState.GlobalMode) return;
                        if (labels[idx].IsGlobal && !TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(capi)) return;

                        // Missing sound libraries give empty lists, so the picker still opens.
                        var modSystem = api.ModLoader.GetModSystem<TerraTagModSystem>();
                        var library = modSystem.SoundLibrary;
                        var entranceSounds = library?.AllEntranceSounds ?? Array.Empty<AssetLocation>();
                        var ambienceSounds = library?.AllAmbienceSounds ?? Array.Empty<AssetLocation>();

                        // avoid stacking dialogs
                        if (soundPickerDialog != null)
                        {
                            try
                            {
                                if (soundPickerDialog.IsOpened())
                                {
                                    soundPickerDialog.TryClose();
                                }
                            }
                            catch { }
                        }

                        soundPickerDialog = new GuiDialogTerraTagSoundPicker(capi, labels[idx].Name, entranceSounds, ambienceSounds,
                            labels[idx].EntranceSound ?? "", labels[idx].AmbienceSound ?? "",
                            onEntrancePicked: (picked) =>
                            {
                                if (store == null) return;
                                try
                                {
                                    // Each pick sends only the chosen sound and passes null for
                                    // the other.
                                    byte[] req = store.EncodeClientSetLabelSounds(capturedId, entrance: picked, ambience: null);
                                    mapSink.SendMapDataToServer(this, req);
                                }
                                catch { }
                            },
                            onAmbiencePicked: (picked) =>
                            {
                                if (store == null) return;
                                try
                                {
                                    byte[] req = store.EncodeClientSetLabelSounds(capturedId, entrance: null, ambience: picked);
                                    mapSink.SendMapDataToServer(this, req);
                                }
                                catch { }
                            }
                        );

                        soundPickerDialog.TryOpen();
                    }
                },
                onDelete: () =>
                {
                    CloseContextMenu(closeDialog: false);
                    int idx = FindLabelIndexById(capturedId);
                    if (idx >= 0)
                    {
                        if (labels[idx].IsGlobal != TerraTagLassoState.GlobalMode) return;
                        DeleteLabel(idx);
                    }
                },
                title: labelName
            );

            contextMenuDialog = dlg;
            contextMenuDialog.TryOpen();
        }

        /// <summary>
        /// Default close also closes the dialog window.
        /// </summary>
        private void CloseContextMenu()
        {
            CloseContextMenu(closeDialog: true);
        }

        /// <summary>
        /// Resets all menu state. The dialog window is closed only when asked, and the reference is
        /// always dropped.
        /// </summary>
        private void CloseContextMenu(bool closeDialog)
        {
            contextMenuOpen = false;
            contextMenuLabelId = "";
            contextMenuTopLeftView.X = 0f;
            contextMenuTopLeftView.Y = 0f;

            if (closeDialog && contextMenuDialog != null)
            {
                try
                {
                    if (contextMenuDialog.IsOpened())
                    {
                        contextMenuDialog.TryClose();
                    }
                }
                catch
                {
                    // ignore
                }
            }

            contextMenuDialog = null;
        }

        /// <summary>
        /// Inclusive rectangle test in view pixels; a menu at (540,199) covers x 540..800 and y
        /// 199..401.
        /// </summary>
        private bool IsInsideContextMenu(float vx, float vy)
        {
            float x0 = contextMenuTopLeftView.X;
            float y0 = contextMenuTopLeftView.Y;
            float x1 = x0 + ContextMenuWidth;
            float y1 = y0 + ContextMenuHeight;

            return vx >= x0 && vx <= x1 && vy >= y0 && vy <= y1;
        }
    }
}
