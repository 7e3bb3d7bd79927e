/*
 * Decides once every 250 ms which area label, if any, contains the player's X/Z position, and
 * reports changes of that label through three events. Start publishes the instance as
 * ClientInstance, which the HUD renderer reads when it starts. It then calls the map layer's
 * HudEnsureSyncOnce if a layer exists and registers a tick listener that calls ForceRefresh.
 * ForceRefresh compares only label ids: Entered fires from no area, Exited fires to no area, and
 * Switched fires between two areas. Dispose stops the ticks and withdraws the static instance.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace TerraTag
{
    /// <summary>
    /// Client: watches which area tag holds the player (X/Z) and raises enter / switch / exit.
    /// Paths never count; where areas overlap, the topmost (latest in the list) wins.
    /// </summary>
    public sealed class TerraTagAreaLabelPresenceTracker : IDisposable
    {
        /// <summary>
        /// Polling period in milliseconds; a player crossing a boundary is noticed up to this much
        /// later.
        /// </summary>
        private const int CheckIntervalMs = 250;

        /// <summary>
        /// Set by Start and cleared by Dispose; the HUD renderer reads it once in its own Start.
        /// </summary>
        public static TerraTagAreaLabelPresenceTracker ClientInstance;

        /// <summary>
        /// Entered and Switched pass the new label's id and name; Exited passes the id and name of
        /// the label just left.
        /// </summary>
        public event Action<string, string> LabelEntered;
        public event Action<string, string> LabelSwitched;
        public event Action<string, string> LabelExited;

        private readonly ICoreClientAPI capi;
        private long tickListenerId = -1;
        /// <summary>
        /// Kept alongside the id so that Exited can still report the name of the area that was
        /// left.
        /// </summary>
        private string currentLabelName = "";

        /// <summary>
        /// An empty string means the player is in no area; this is why labels with empty ids are
        /// never matched.
        /// </summary>
        public string CurrentLabelId { get; private set; } = "";

        public TerraTagAreaLabelPresenceTracker(ICoreClientAPI capi)
        {
            this.capi = capi ?? throw new ArgumentNullException(nameof(capi));
        }

        public void Start()
        {
            ClientInstance = this;
            TerraTagMapLayer.ClientInstance?.HudEnsureSyncOnce();
            // The tick's delta-time argument is ignored; every tick runs a full check.
            tickListenerId = capi.Event.RegisterGameTickListener(_ => ForceRefresh(), CheckIntervalMs);
        }

        public void ForceRefresh()
        {
            TerraTagLabel inside = null;
            // Any exception during the search counts as being in no area, so it can raise Exited.
            try { inside = FindAreaAtPlayer(); } catch { }

            string previousId = CurrentLabelId;
            string previousName = currentLabelName;
            CurrentLabelId = inside?.Id ?? "";
            currentLabelName = inside?.Name ?? "";
            // Only the id decides whether to raise an event; a label renamed while the player
            // stays inside updates the stored name but raises nothing.
            if (CurrentLabelId == previousId) return;

            // Traced: "" to "a" raises Entered("a"), "a" to "b" raises Switched("b"), and "b" to
            // "" raises Exited("b", the old name).
            if (previousId.Length == 0) LabelEntered?.Invoke(CurrentLabelId, currentLabelName);
            else if (CurrentLabelId.Length == 0) LabelExited?.Invoke(previousId, previousName);
            else LabelSwitched?.Invoke(CurrentLabelId, currentLabelName);
        }

        private TerraTagLabel FindAreaAtPlayer()
        {
            // If the world, player or entity is not ready yet, pos is null and the player counts
            // as being in no area.
            var pos = capi.World?.Player?.Entity?.Pos;
            IReadOnlyList<TerraTagLabel> labels = TerraTagMapLayer.ClientInstance?.HudLabels;
            if (pos == null || labels == null) return null;

            // Scanning from the end returns the last-listed containing label, so later labels win
            // where areas overlap.
            for (int i = labels.Count - 1; i >= 0; i--)
            {
                var lbl = labels[i];
                if (lbl == null || lbl.IsPath || string.IsNullOrEmpty(lbl.Id)) continue;
                // Fewer than three points cannot enclose anything, so the label is skipped.
                if (lbl.PolygonWorldPoints == null || lbl.PolygonWorldPoints.Count < 3) continue;
                if (ContainsXZ(lbl.PolygonWorldPoints, pos.X, pos.Z)) return lbl;
            }
            return null;
        }

        // Ray casting on the XZ plane.
        private static bool ContainsXZ(List<Vec3d> poly, double x, double z)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                // An edge counts only if it straddles the line through z; the strict > makes a
                // vertex lying on that line count for just one of its two edges, and straddling
                // guarantees the divisor is non-zero. For the square (0,0),(10,0),(10,10),(0,10)
                // and point (5,5), only the edge at x = 10 lies right of 5, giving one flip, so
                // the point is inside. For point (15,5), no edge lies right of it, so it is
                // outside. Y is never used.
                if ((poly[i].Z > z) != (poly[j].Z > z) &&
                    x < (poly[j].X - poly[i].X) * (z - poly[i].Z) / (poly[j].Z - poly[i].Z) + poly[i].X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        public void Dispose()
        {
            if (tickListenerId != -1)
            {
                try { capi.Event.UnregisterGameTickListener(tickListenerId); } catch { }
                tickListenerId = -1;
            }
            // The static is cleared only if it still points to this instance, so disposing an
            // older tracker leaves a newer one published.
            if (ClientInstance == this) ClientInstance = null;
        }
    }
}
