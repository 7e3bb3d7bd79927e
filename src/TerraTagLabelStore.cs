/*
 * Converts map labels to and from byte arrays for three uses: client-to-server request packets,
 * server-to-client full snapshots and single-label deltas, and the per-world save entry. Label
 * records have seven layouts, V1 to V7. Each WriteLabelVn/ReadLabelVn pair must consume the same
 * fields in the same order. Every current writer emits V7, while the readers for older versions
 * exist so older payloads can still be loaded. Values pass through the Sanitize helpers on most
 * reads and writes, so stored and sent records carry only allowed font sizes, palette colours and
 * trimmed sound ids. Nearly all members are static; the only instance state that matters is the
 * API handle and the save key, and only SaveServer and LoadServerInto use them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace TerraTag
{
    /// <summary>
    /// Persists labels per-player in the world save game.
    /// </summary>
    public sealed class TerraTagLabelStore
    {
        /// <summary>
        /// Only SaveServer and LoadServerInto use this. Both cast it to ICoreServerAPI and return
        /// without doing anything when the cast fails, so on a client-side instance persistence
        /// silently does nothing.
        /// </summary>
        private readonly ICoreAPI api;
        private readonly string configFileName;

        // Data key in the world save.
        private readonly string saveKey;

        // Hard limits to mitigate save/net exploits
        private const int MaxLabelsPerPlayer = 4096;
        /// <summary>
        /// Readers and writers clamp a larger point count to this value instead of rejecting the
        /// record. Because writers clamp before writing the count, the number of triples they emit
        /// always equals the count they wrote.
        /// </summary>
        private const int MaxPointsPerLabel = 8192;
        /// <summary>
        /// Record writers, the client-side encoders and the client message decoder all cut names to
        /// their first 128 characters. The record readers do not cut, so a stored name is loaded at
        /// whatever length it was saved.
        /// </summary>
        private const int MaxNameLength = 128;
        /// <summary>
        /// Applied after trimming, so a 300-character id padded with spaces keeps its first 256
        /// non-padding characters.
        /// </summary>
        private const int MaxSoundIdLength = 256;
        /// <summary>
        /// Caps how many global labels EncodeWorldData writes and how many DecodeWorldDataInto
        /// reads back.
        /// </summary>
        internal const int MaxGlobalLabels = 8192;

        /// <summary>
        /// Used when a size is zero or negative, when a client packet ends before the font-size
        /// field, and for V1 records, which store no size at all.
        /// </summary>
        private const int DefaultLabelFontSize = 18;

        // Allowed font sizes for labels
        private static readonly int[] AllowedLabelFontSizes = new int[] { 14, 18, 20, 24, 28, 32, 36, 40 };

        // Used by default for new marks and as fallback when a stored color is invalid.
        internal const int DefaultLineColor = -13375911;

        // Allowed line colors — curated palette. Index 0 is the default.
        internal static readonly int[] AllowedLineColors = new int[]
        {
            DefaultLineColor,
            -13379841,
            -7590,
            -26052,
            -46518,
            -4699393,
            -11895809,
            -1,
            -34104,
            -46337,
            -8716470,
            -13652081,
            -7351297,
            -4689101,
        };

        // --- File format versioning ---
        // v7 (current): v6 + stable label ids + optional extended network deltas.
        private const int SaveDataVersion = 7;
        /// <summary>
        /// DecodeLabelsFromServer reads this first. It accepts 1 through 6 or this value; any other
        /// value makes it return early with the caller's list left as it was.
        /// </summary>
        private const int NetDataVersion = 7;

        // Appended after the v3-compatible payload so older clients can ignore it safely.
        // Layout: [int magic][int entryCount][string name...]
        private const int PrivilegeTrailerMagic = 1414809424;
        /// <summary>
        /// Limits both the number of names TryWritePrivilegeTrailer emits and the number
        /// TryReadAndApplyPrivilegeTrailer will read, so a bogus count in the stream cannot drive
        /// an oversized allocation or read loop.
        /// </summary>
        private const int MaxPrivilegeTrailerCount = 128;

        // Server→owner→client delta.
        // Layout: [int magic][byte op][payload]. Old clients treat unknown bytes as a truncated map.
        private const int ServerDeltaMagic = 1414808652;

        /// <summary>
        /// First byte of every client request. The numeric values are part of the wire format:
        /// TryDecodeClientMessage switches on them, and any byte not listed here falls to its
        /// default branch and is rejected.
        /// </summary>
        internal enum ClientOp : byte
        {
            RequestSync = 0,
            AddLabel = 1,
            EditLabel = 2,
            DeleteLabel = 3,
            AddGlobalLabel = 4,
            EditOutline = 5,
            SetLabelSounds = 6,
        }

        /// <summary>
        /// Follows ServerDeltaMagic in a delta packet. TryApplyLabelDeltaFromServer handles only
        /// these two values; any other op byte after a valid magic is reported as handled and
        /// changes nothing.
        /// </summary>
        internal enum ServerDeltaOp : byte
        {
            UpsertLabel = 1,
            DeleteLabel = 2,
        }

        /// <summary>
        /// Decoded form of one client request. Fields the op does not carry keep their initializer
        /// values. The Has* flags tell a caller whether an optional trailing field was actually in
        /// the packet, so an explicit false can be told apart from a field that was never sent.
        /// </summary>
        internal sealed class ClientMessage
        {
            public ClientOp Op;

            // For Add/Edit/EditOutline:
            public List<Vec3d> Points;

            // For Add/Edit:
            public bool HasLineDotted;      // whether the packet included LineDotted
            public bool HasLineInvisible;   // whether the packet included LineInvisible
            public bool HasFillEnabled;     // whether the packet included FillEnabled
            public bool HasIgnoreOverlap;   // whether the packet included IgnoreOverlap
            public bool HasHideName;        // whether the packet included HideName
            public bool HasNameVisibility;  // whether the packet included NameVisibility enum
            public bool HasShowTitleOnEnter; // whether the packet included ShowTitleOnEnter
            public bool HasIsPath;          // whether the packet included IsPath
            public bool HasOutlineThickness; // whether the packet included OutlineThickness

            /// <summary>
            /// Must be non-empty for Edit, Delete, EditOutline and SetLabelSounds; the decoder
            /// returns false for those ops when it reads an empty id.
            /// </summary>
            public string Id = "";
            public string Name = "";
            public int FontSize = DefaultLabelFontSize;
            public int LineColor = DefaultLineColor;
            public bool LineDotted = false;
            public bool LineInvisible = false;
            public bool FillEnabled = false;
            public bool IgnoreOverlap = false;
            public bool HideName = false;
            public TerraTagLabel.NameVisibilityMode NameVisibility = TerraTagLabel.NameVisibilityMode.ShowEverywhere;
            /// <summary>
            /// Defaults to true, matching the value the decoder assigns when the packet ends before
            /// this field. Every other optional bool defaults to false.
            /// </summary>
            public bool ShowTitleOnEnter = true;
            public bool IsPath = false;
            /// <summary>
            /// The decoder keeps values 0 to 3 and turns anything larger into 0 via
            /// SanitizeOutlineThickness.
            /// </summary>
            public byte OutlineThickness = 0;

            // For SetLabelSounds:
            public bool HasEntranceSound;
            /// <summary>
            /// EncodeClientSetLabelSounds writes a false flag only for a null argument. The flag is
            /// therefore the only thing that distinguishes a null sound from an empty string,
            /// because both leave the decoded string empty.
            /// </summary>
            public bool HasAmbienceSound;
            public string EntranceSound = "";
            public string AmbienceSound = "";
        }

        /// <summary>
        /// saveKey is taken directly from configFileName. The world-save entry is therefore found
        /// purely by this argument: a different name for the same world reads nothing on load and
        /// writes a separate entry on save.
        /// </summary>
        public TerraTagLabelStore(ICoreAPI api, string configFileName)
        {
            this.api = api;
            this.configFileName = configFileName;
            // Keep a stable key per world; configFileName is generated from world immutable ID.
            this.saveKey = configFileName;
        }

        /// <summary>
        /// Maps any int onto AllowedLabelFontSizes. A value of zero or less becomes 18, an exact
        /// match is kept, and anything else snaps to the nearest allowed size, with ties going to
        /// the smaller one. Worked examples: 16 is 2 away from both 14 and 18 and becomes 14; 21
        /// becomes 20; 100 becomes 40.
        /// </summary>
        private static int SanitizeFontSize(int size)
        {
            // If the size is invalid, return a sane default.
            if (size <= 0) return DefaultLabelFontSize;

            // Snap to the closest allowed size (handles any older/hand-edited data).
            for (int i = 0; i < AllowedLabelFontSizes.Length; i++)
            {
                if (size == AllowedLabelFontSizes[i])
                {
                    return size;
                }
            }

            // The search starts from the first entry. Because the array is ascending, ties already
            // keep the smaller size; the explicit tie test below keeps that result if the array is
            // ever reordered.
            int bestSize = AllowedLabelFontSizes[0];
            int bestDiff = Math.Abs(size - bestSize);
            for (int i = 1; i < AllowedLabelFontSizes.Length; i++)
            {
                int candidate = AllowedLabelFontSizes[i];
                int diff = Math.Abs(size - candidate);
                // Replacement happens only on a strictly smaller distance, or an equal distance
                // with a smaller size. For example, with 30 both 28 and 32 are 2 away, so 28
                // stays.
                if (diff < bestDiff || (diff == bestDiff && candidate < bestSize))
                {
                    bestSize = candidate;
                    bestDiff = diff;
                }
            }
            return bestSize;
        }

        /// <summary>
        /// Requires exact membership with no nearest-colour matching, so a value that differs from
        /// a palette entry in a single bit still resets to DefaultLineColor. Writers, V4+ readers
        /// and the client packet codecs all pass colours through here.
        /// </summary>
        private static int SanitizeLineColor(int color)
        {
            // Only the curated palette is allowed. Any other value (hand-edited save data,
            // or never set by the current client) falls back to the default.
            for (int i = 0; i < AllowedLineColors.Length; i++)
            {
                if (color == AllowedLineColors[i]) return color;
            }
            return DefaultLineColor;
        }

        /// <summary>
        /// Null, empty or whitespace-only input becomes the empty string. Otherwise the value is
        /// trimmed and then cut to 256 characters; for example, "  x  " becomes "x". Only length
        /// and surrounding whitespace are touched.
        /// </summary>
        private static string SanitizeSoundId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            string normalized = value.Trim();
            if (normalized.Length > MaxSoundIdLength)
            {
                normalized = normalized.Substring(0, MaxSoundIdLength);
            }

            return normalized;
        }

        /// <summary>
        /// Values 0 to 3 pass through unchanged. Anything larger becomes 0 rather than 3, so 5
        /// yields 0. The range matches the two-bit field that the record writers pack into the
        /// flags byte.
        /// </summary>
        private static byte SanitizeOutlineThickness(byte thickness)
        {
            return thickness <= 3 ? thickness : (byte)0;
        }

        // -------------------------
        // V7 label binary record
        // -------------------------

        private static void WriteLabelV7(BinaryWriter w, TerraTagLabel l)
        {
            // Writes one V7 record in this order: id, name, font size, colour, flags byte,
            // name-visibility byte, ShowTitleOnEnter, entrance sound, ambience sound, anchor
            // x/y/z, point count and points. ReadLabelV7 must mirror this order exactly. Full
            // snapshots, upsert deltas and the world save all use this record.
            string id = l.Id ?? "";
            string name = l.Name ?? "";
            if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);

            w.Write(id);
            w.Write(name);
            w.Write(SanitizeFontSize(l.NameFontSize));
            w.Write(SanitizeLineColor(l.LineColor));
            // Flags bit layout shared by V4 to V7: 1 is global, 2 is dotted, 4 is invisible, 8 is
            // fill, 16 is name hidden, 32 is path, and bits 6 and 7 hold outline thickness. For
            // example, a global path with thickness 2 gives 1 + 32 + (2 << 6) = 161.
            byte flags = 0;
            if (l.IsGlobal) flags |= 1;
            if (l.LineDotted) flags |= 2;
            if (l.LineInvisible) flags |= 4;
            if (l.FillEnabled) flags |= 8;
            var nameVis = l.NameVisibility;
            // A true HideName overrides NameVisibility. The adjusted mode sets bit 16 and is also
            // what gets written as the visibility byte below, so reader and writer agree on hidden
            // labels.
            if (l.HideName) nameVis = TerraTagLabel.NameVisibilityMode.HideEverywhere;
            if (nameVis == TerraTagLabel.NameVisibilityMode.HideEverywhere) flags |= 16;
            if (l.IsPath) flags |= 32;
            // Only the low two bits survive the mask, so an out-of-range enum value of 4 would be
            // written as 0.
            byte thickness = (byte)((byte)l.OutlineThickness & 0x3);
            flags |= (byte)(thickness << 6);

            w.Write(flags);
            w.Write((byte)nameVis);
            w.Write(l.ShowTitleOnEnter);
            w.Write(SanitizeSoundId(l.EntranceSound));
            w.Write(SanitizeSoundId(l.AmbienceSound));

            w.Write(l.AnchorWorldPos.X);
            w.Write(l.AnchorWorldPos.Y);
            w.Write(l.AnchorWorldPos.Z);

            // A null point list is written as count 0 with no triples. When the list exists,
            // exactly the clamped count of triples is written, so the count always matches what
            // follows.
            int polyCount = l.PolygonWorldPoints?.Count ?? 0;
            if (polyCount < 0) polyCount = 0;
            if (polyCount > MaxPointsPerLabel) polyCount = MaxPointsPerLabel;

            w.Write(polyCount);
            if (l.PolygonWorldPoints != null)
            {
                for (int i = 0; i < polyCount; i++)
                {
                    var p = l.PolygonWorldPoints[i];
                    w.Write(p.X);
                    w.Write(p.Y);
                    w.Write(p.Z);
                }
            }
        }

        /// <summary>
        /// Inverse of WriteLabelV7. Font size and colour are sanitized again on read, so
        /// hand-edited data still ends up with allowed values. The point list is always allocated,
        /// even when the count is 0, so callers never receive a null list from here.
        /// </summary>
        private static TerraTagLabel ReadLabelV7(BinaryReader r)
        {
            var l = new TerraTagLabel();
            l.Id = r.ReadString() ?? "";
            l.Name = r.ReadString() ?? "";
            l.NameFontSize = SanitizeFontSize(r.ReadInt32());
            l.LineColor = SanitizeLineColor(r.ReadInt32());
            byte flags = r.ReadByte();
            l.IsGlobal = (flags & 0x01) != 0;
            l.LineDotted = (flags & 0x02) != 0;
            l.LineInvisible = (flags & 0x04) != 0;
            l.FillEnabled = (flags & 0x08) != 0;
            l.IsPath = (flags & 0x20) != 0;
            // Bits 6 and 7 give a thickness from 0 to 3; for example, flags 0xC1 decode to a
            // global label with thickness 3.
            byte th = (byte)((flags >> 6) & 0x3);
            l.OutlineThickness = (TerraTagLabel.OutlineThicknessMode)th;

            byte nv = r.ReadByte();
            // Only 0, 1 and 2 are accepted; any larger byte becomes 0 before the enum cast.
            if (nv > 2) nv = 0;
            l.NameVisibility = (TerraTagLabel.NameVisibilityMode)nv;
            // The hidden bit takes priority over the visibility byte, matching the writer.
            // HideName is then derived from the final mode, so the two fields always agree after a
            // read.
            if ((flags & 0x10) != 0)
            {
                l.NameVisibility = TerraTagLabel.NameVisibilityMode.HideEverywhere;
            }
            l.HideName = l.NameVisibility == TerraTagLabel.NameVisibilityMode.HideEverywhere;

            l.ShowTitleOnEnter = r.ReadBoolean();
            l.EntranceSound = SanitizeSoundId(r.ReadString());
            l.AmbienceSound = SanitizeSoundId(r.ReadString());

            double ax = r.ReadDouble();
            double ay = r.ReadDouble();
            double az = r.ReadDouble();
            l.AnchorWorldPos = new Vec3d(ax, ay, az);

            // A negative count reads no points. A count above MaxPointsPerLabel reads only that
            // many triples.
            int polyCount = r.ReadInt32();
            if (polyCount < 0) polyCount = 0;
            if (polyCount > MaxPointsPerLabel) polyCount = MaxPointsPerLabel;

            l.PolygonWorldPoints = new List<Vec3d>(polyCount);
            for (int i = 0; i < polyCount; i++)
            {
                double px = r.ReadDouble();
                double py = r.ReadDouble();
                double pz = r.ReadDouble();
                l.PolygonWorldPoints.Add(new Vec3d(px, py, pz));
            }

            return l;
        }

        /// <summary>
        /// Same layout as WriteLabelV7 without the ShowTitleOnEnter byte between the visibility
        /// byte and the sound strings.
        /// </summary>
        private static void WriteLabelV6(BinaryWriter w, TerraTagLabel l)
        {
            string id = l.Id ?? "";
            string name = l.Name ?? "";
            if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);

            w.Write(id);
            w.Write(name);
            w.Write(SanitizeFontSize(l.NameFontSize));
            w.Write(SanitizeLineColor(l.LineColor));
            byte flags = 0;
            if (l.IsGlobal) flags |= 1;
            if (l.LineDotted) flags |= 2;
            if (l.LineInvisible) flags |= 4;
            if (l.FillEnabled) flags |= 8;
            var nameVis = l.NameVisibility;
            if (l.HideName) nameVis = TerraTagLabel.NameVisibilityMode.HideEverywhere;
            if (nameVis == TerraTagLabel.NameVisibilityMode.HideEverywhere) flags |= 16;
            if (l.IsPath) flags |= 32;
            byte thickness = (byte)((byte)l.OutlineThickness & 0x3);
            flags |= (byte)(thickness << 6);

            w.Write(flags);
            w.Write((byte)nameVis);
            w.Write(SanitizeSoundId(l.EntranceSound));
            w.Write(SanitizeSoundId(l.AmbienceSound));

            w.Write(l.AnchorWorldPos.X);
            w.Write(l.AnchorWorldPos.Y);
            w.Write(l.AnchorWorldPos.Z);

            int polyCount = l.PolygonWorldPoints?.Count ?? 0;
            if (polyCount < 0) polyCount = 0;
            if (polyCount > MaxPointsPerLabel) polyCount = MaxPointsPerLabel;

            w.Write(polyCount);
            if (l.PolygonWorldPoints != null)
            {
                for (int i = 0; i < polyCount; i++)
                {
                    var p = l.PolygonWorldPoints[i];
                    w.Write(p.X);
                    w.Write(p.Y);
                    w.Write(p.Z);
                }
            }
        }

        /// <summary>
        /// Reads a V6 record. V6 stores no ShowTitleOnEnter value, so the label keeps whatever the
        /// TerraTagLabel constructor gives it.
        /// </summary>
        private static TerraTagLabel ReadLabelV6(BinaryReader r)
        {
            var l = new TerraTagLabel();
            l.Id = r.ReadString() ?? "";
            l.Name = r.ReadString() ?? "";
            l.NameFontSize = SanitizeFontSize(r.ReadInt32());
            l.LineColor = SanitizeLineColor(r.ReadInt32());
            byte flags = r.ReadByte();
            l.IsGlobal = (flags & 0x01) != 0;
            l.LineDotted = (flags & 0x02) != 0;
            l.LineInvisible = (flags & 0x04) != 0;
            l.FillEnabled = (flags & 0x08) != 0;
            l.IsPath = (flags & 0x20) != 0;
            byte th = (byte)((flags >> 6) & 0x3);
            l.OutlineThickness = (TerraTagLabel.OutlineThicknessMode)th;

            byte nv = r.ReadByte();
            if (nv > 2) nv = 0;
            l.NameVisibility = (TerraTagLabel.NameVisibilityMode)nv;
            if ((flags & 0x10) != 0)
            {
                l.NameVisibility = TerraTagLabel.NameVisibilityMode.HideEverywhere;
            }
            l.HideName = l.NameVisibility == TerraTagLabel.NameVisibilityMode.HideEverywhere;

            l.EntranceSound = SanitizeSoundId(r.ReadString());
            l.AmbienceSound = SanitizeSoundId(r.ReadString());

            double ax = r.ReadDouble();
            double ay = r.ReadDouble();
            double az = r.ReadDouble();
            l.AnchorWorldPos = new Vec3d(ax, ay, az);

            int polyCount = r.ReadInt32();
            if (polyCount < 0) polyCount = 0;
            if (polyCount > MaxPointsPerLabel) polyCount = MaxPointsPerLabel;

            l.PolygonWorldPoints = new List<Vec3d>(polyCount);
            for (int i = 0; i < polyCount; i++)
            {
                double px = r.ReadDouble();
                double py = r.ReadDouble();
                double pz = r.ReadDouble();
                l.PolygonWorldPoints.Add(new Vec3d(px, py, pz));
            }

            return l;
        }

        /// <summary>
        /// V5 layout: the V6 record without the two sound strings. Flags, the visibility byte,
        /// anchor and points are written the same way.
        /// </summary>
        private static void WriteLabelV5(BinaryWriter w, TerraTagLabel l)
        {
            string id = l.Id ?? "";
            string name = l.Name ?? "";
            if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);

            w.Write(id);
            w.Write(name);
            w.Write(SanitizeFontSize(l.NameFontSize));
            w.Write(SanitizeLineColor(l.LineColor));
            byte flags = 0;
            if (l.IsGlobal) flags |= 1;
            if (l.LineDotted) flags |= 2;
            if (l.LineInvisible) flags |= 4;   // legacy v5 bit
            if (l.FillEnabled) flags |= 8;
            var nameVis = l.NameVisibility;
            if (l.HideName) nameVis = TerraTagLabel.NameVisibilityMode.HideEverywhere;
            if (nameVis == TerraTagLabel.NameVisibilityMode.HideEverywhere) flags |= 16;
            if (l.IsPath) flags |= 32;
            byte thickness = (byte)((byte)l.OutlineThickness & 0x3);
            flags |= (byte)(thickness << 6);
            w.Write(flags);
            w.Write((byte)nameVis);

            w.Write(l.AnchorWorldPos.X);
            w.Write(l.AnchorWorldPos.Y);
            w.Write(l.AnchorWorldPos.Z);

            int polyCount = l.PolygonWorldPoints?.Count ?? 0;
            if (polyCount < 0) polyCount = 0;
            if (polyCount > MaxPointsPerLabel) polyCount = MaxPointsPerLabel;

            w.Write(polyCount);
            if (l.PolygonWorldPoints != null)
            {
                for (int i = 0; i < polyCount; i++)
                {
                    var p = l.PolygonWorldPoints[i];
                    w.Write(p.X);
                    w.Write(p.Y);
                    w.Write(p.Z);
                }
            }
        }

        /// <summary>
        /// Sounds are set to empty up front because V5 records contain none.
        /// </summary>
        private static TerraTagLabel ReadLabelV5(BinaryReader r)
        {
            var l = new TerraTagLabel();
            l.EntranceSound = "";
            l.AmbienceSound = "";
            l.Id = r.ReadString() ?? "";
            l.Name = r.ReadString() ?? "";
            l.NameFontSize = SanitizeFontSize(r.ReadInt32());
            l.LineColor = SanitizeLineColor(r.ReadInt32());
            byte flags = r.ReadByte();
            l.IsGlobal = (flags & 0x01) != 0;
            l.LineDotted = (flags & 0x02) != 0;
            l.LineInvisible = (flags & 0x04) != 0;   // legacy v5 bit
            l.FillEnabled = (flags & 0x08) != 0;
            l.IsPath = (flags & 0x20) != 0;
            byte th = (byte)((flags >> 6) & 0x3);
            l.OutlineThickness = (TerraTagLabel.OutlineThicknessMode)th;
            byte nv = r.ReadByte();
            if (nv > 2) nv = 0;
            l.NameVisibility = (TerraTagLabel.NameVisibilityMode)nv;
            if (((flags & 0x10) != 0))
            {
                l.NameVisibility = TerraTagLabel.NameVisibilityMode.HideEverywhere;
            }
            l.HideName = l.NameVisibility == TerraTagLabel.NameVisibilityMode.HideEverywhere;

            double ax = r.ReadDouble();
            double ay = r.ReadDouble();
            double az = r.ReadDouble();
            l.AnchorWorldPos = new Vec3d(ax, ay, az);

            int polyCount = r.ReadInt32();
            if (polyCount < 0) polyCount = 0;
            if (polyCount > MaxPointsPerLabel) polyCount = MaxPointsPerLabel;

            l.PolygonWorldPoints = new List<Vec3d>(polyCount);
            for (int i = 0; i < polyCount; i++)
            {
                double px = r.ReadDouble();
                double py = r.ReadDouble();
                double pz = r.ReadDouble();
                l.PolygonWorldPoints.Add(new Vec3d(px, py, pz));
            }

            return l;
        }

        /// <summary>
        /// V4 has no visibility byte; only bit 16 is written, taken from HideName. A label in a
        /// third visibility mode with HideName false is therefore read back as ShowEverywhere.
        /// </summary>
        private static void WriteLabelV4(BinaryWriter w, TerraTagLabel l)
        {
            string id = l.Id ?? "";
            string name = l.Name ?? "";
            if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);

            w.Write(id);
            w.Write(name);
            w.Write(SanitizeFontSize(l.NameFontSize));
            w.Write(SanitizeLineColor(l.LineColor));
            byte flags = 0;
            if (l.IsGlobal) flags |= 1;
            if (l.LineDotted) flags |= 2;
            if (l.LineInvisible) flags |= 4;
            if (l.FillEnabled) flags |= 8;
            if (l.HideName) flags |= 16;
            if (l.IsPath) flags |= 32;
            byte thickness = (byte)((byte)l.OutlineThickness & 0x3);
            flags |= (byte)(thickness << 6);
            w.Write(flags);

            w.Write(l.AnchorWorldPos.X);
            w.Write(l.AnchorWorldPos.Y);
            w.Write(l.AnchorWorldPos.Z);

            int polyCount = l.PolygonWorldPoints?.Count ?? 0;
            if (polyCount < 0) polyCount = 0;
            if (polyCount > MaxPointsPerLabel) polyCount = MaxPointsPerLabel;

            w.Write(polyCount);
            if (l.PolygonWorldPoints != null)
            {
                for (int i = 0; i < polyCount; i++)
                {
                    var p = l.PolygonWorldPoints[i];
                    w.Write(p.X);
                    w.Write(p.Y);
                    w.Write(p.Z);
                }
            }
        }

        /// <summary>
        /// Here HideName is read directly from bit 16 and NameVisibility is derived from it. This
        /// is the reverse of V5 and later, where the mode is primary and HideName is derived.
        /// </summary>
        private static TerraTagLabel ReadLabelV4(BinaryReader r)
        {
            var l = new TerraTagLabel();
            l.EntranceSound = "";
            l.AmbienceSound = "";
            l.Id = r.ReadString() ?? "";
            l.Name = r.ReadString() ?? "";
            l.NameFontSize = SanitizeFontSize(r.ReadInt32());
            l.LineColor = SanitizeLineColor(r.ReadInt32());
            byte flags = r.ReadByte();
            l.IsGlobal = (flags & 0x01) != 0;
            l.LineDotted = (flags & 0x02) != 0;
            l.LineInvisible = (flags & 0x04) != 0;
            l.FillEnabled = (flags & 0x08) != 0;
            l.HideName = (flags & 0x10) != 0;
            l.IsPath = (flags & 0x20) != 0;
            l.NameVisibility = l.HideName
                ? TerraTagLabel.NameVisibilityMode.HideEverywhere
                : TerraTagLabel.NameVisibilityMode.ShowEverywhere;
            byte th = (byte)((flags >> 6) & 0x3);
            l.OutlineThickness = (TerraTagLabel.OutlineThicknessMode)th;

            double ax = r.ReadDouble();
            double ay = r.ReadDouble();
            double az = r.ReadDouble();
            l.AnchorWorldPos = new Vec3d(ax, ay, az);

            int polyCount = r.ReadInt32();
            if (polyCount < 0) polyCount = 0;
            if (polyCount > MaxPointsPerLabel) polyCount = MaxPointsPerLabel;

            l.PolygonWorldPoints = new List<Vec3d>(polyCount);
            for (int i = 0; i < polyCount; i++)
            {
                double px = r.ReadDouble();
                double py = r.ReadDouble();
                double pz = r.ReadDouble();
                l.PolygonWorldPoints.Add(new Vec3d(px, py, pz));
            }

            return l;
        }

        /// <summary>
        /// V3 records carry a font size and a flags byte but no colour. Only bits 1, 2 and 4 are
        /// read, and fill and path are forced off. Outline thickness, name visibility and HideName
        /// keep the TerraTagLabel defaults.
        /// </summary>
        private static TerraTagLabel ReadLabelV3(BinaryReader r)
        {
            var l = new TerraTagLabel();
            l.EntranceSound = "";
            l.AmbienceSound = "";
            l.Id = r.ReadString() ?? "";
            l.Name = r.ReadString() ?? "";
            l.NameFontSize = SanitizeFontSize(r.ReadInt32());
            l.LineColor = DefaultLineColor;
            byte flags = r.ReadByte();
            l.IsGlobal = (flags & 0x01) != 0;
            l.LineDotted = (flags & 0x02) != 0;
            l.LineInvisible = (flags & 0x04) != 0;
            l.FillEnabled = false;
            l.IsPath = false;

            double ax = r.ReadDouble();
            double ay = r.ReadDouble();
            double az = r.ReadDouble();
            l.AnchorWorldPos = new Vec3d(ax, ay, az);

            int polyCount = r.ReadInt32();
            if (polyCount < 0) polyCount = 0;
            if (polyCount > MaxPointsPerLabel) polyCount = MaxPointsPerLabel;

            l.PolygonWorldPoints = new List<Vec3d>(polyCount);
            for (int i = 0; i < polyCount; i++)
            {
                double px = r.ReadDouble();
                double py = r.ReadDouble();
                double pz = r.ReadDouble();
                l.PolygonWorldPoints.Add(new Vec3d(px, py, pz));
            }

            return l;
        }

        /// <summary>
        /// V2 records are id, name, font size, anchor and points with no flags byte, so every style
        /// field is reset here to its default.
        /// </summary>
        private static TerraTagLabel ReadLabelV2(BinaryReader r)
        {
            var l = new TerraTagLabel();
            l.EntranceSound = "";
            l.AmbienceSound = "";
            l.Id = r.ReadString() ?? "";
            l.Name = r.ReadString() ?? "";
            l.NameFontSize = SanitizeFontSize(r.ReadInt32());
            l.IsGlobal = false;
            l.LineColor = DefaultLineColor;
            l.LineDotted = false;
            l.LineInvisible = false;
            l.FillEnabled = false;
            l.IsPath = false;

            double ax = r.ReadDouble();
            double ay = r.ReadDouble();
            double az = r.ReadDouble();
            l.AnchorWorldPos = new Vec3d(ax, ay, az);

            int polyCount = r.ReadInt32();
            if (polyCount < 0) polyCount = 0;
            if (polyCount > MaxPointsPerLabel) polyCount = MaxPointsPerLabel;

            l.PolygonWorldPoints = new List<Vec3d>(polyCount);
            for (int i = 0; i < polyCount; i++)
            {
                double px = r.ReadDouble();
                double py = r.ReadDouble();
                double pz = r.ReadDouble();
                l.PolygonWorldPoints.Add(new Vec3d(px, py, pz));
            }

            return l;
        }

        /// <summary>
        /// V1 records lack even a font size, so DefaultLabelFontSize is used in its place.
        /// </summary>
        private static TerraTagLabel ReadLabelV1(BinaryReader r)
        {
            var l = new TerraTagLabel();
            l.EntranceSound = "";
            l.AmbienceSound = "";
            l.Id = r.ReadString() ?? "";
            l.Name = r.ReadString() ?? "";
            l.NameFontSize = DefaultLabelFontSize;
            l.IsGlobal = false;
            l.LineColor = DefaultLineColor;
            l.LineDotted = false;
            l.LineInvisible = false;
            l.FillEnabled = false;
            l.IsPath = false;

            double ax = r.ReadDouble();
            double ay = r.ReadDouble();
            double az = r.ReadDouble();
            l.AnchorWorldPos = new Vec3d(ax, ay, az);

            int polyCount = r.ReadInt32();
            if (polyCount < 0) polyCount = 0;
            if (polyCount > MaxPointsPerLabel) polyCount = MaxPointsPerLabel;

            l.PolygonWorldPoints = new List<Vec3d>(polyCount);
            for (int i = 0; i < polyCount; i++)
            {
                double px = r.ReadDouble();
                double py = r.ReadDouble();
                double pz = r.ReadDouble();
                l.PolygonWorldPoints.Add(new Vec3d(px, py, pz));
            }

            return l;
        }

        // -------------------------
        // Network codecs
        // -------------------------

        internal bool TryDecodeClientMessage(byte[] data, out ClientMessage msg)
        {
            // Parses one client request into msg and reports whether it is usable. It returns
            // false for empty data, an unknown op, a missing required field (empty id or name, or
            // too few points), or a read past the end of the data, which surfaces as an exception
            // caught below. msg is never null on return but may be partially filled when the
            // result is false.
            msg = new ClientMessage();
            if (data == null || data.Length < 1) return false;

            try
            {
                using var ms = new MemoryStream(data);
                using var br = new BinaryReader(ms);

                var op = (ClientOp)br.ReadByte();
                msg.Op = op;

                switch (op)
                {
                    case ClientOp.RequestSync:
                        return true;

                    case ClientOp.SetLabelSounds:
                    {
                        // For this op the two presence flags are required: a packet that ends
                        // before either flag is rejected instead of falling back to defaults as
                        // the Add and Edit fields do.
                        msg.Id = br.ReadString() ?? "";
                        if (string.IsNullOrEmpty(msg.Id)) return false;

                        // HasEntranceSound flag
                        if (ms.Position + 1 > ms.Length) return false;
                        // A string follows only when the flag is true, matching
                        // EncodeClientSetLabelSounds, which writes a string only for a non-null
                        // argument.
                        msg.HasEntranceSound = br.ReadBoolean();
                        if (msg.HasEntranceSound)
                        {
                            msg.EntranceSound = SanitizeSoundId(br.ReadString() ?? "");
                        }
                        else
                        {
                            msg.EntranceSound = "";
                        }

                        // HasAmbienceSound flag
                        if (ms.Position + 1 > ms.Length) return false;
                        msg.HasAmbienceSound = br.ReadBoolean();
                        if (msg.HasAmbienceSound)
                        {
                            msg.AmbienceSound = SanitizeSoundId(br.ReadString() ?? "");
                        }
                        else
                        {
                            msg.AmbienceSound = "";
                        }

                        return true;
                    }

                    case ClientOp.AddLabel:
                    case ClientOp.AddGlobalLabel:
                    {
                        // Trimmed here as well as in the encoder, so a name made only of
                        // whitespace fails the length check even if some other sender skipped
                        // trimming.
                        msg.Name = (br.ReadString() ?? "").Trim();
                        int count = br.ReadInt32();

                        if (msg.Name.Length == 0) return false;
                        if (msg.Name.Length > MaxNameLength) msg.Name = msg.Name.Substring(0, MaxNameLength);

                        // Add needs at least two points; EditOutline below needs three. A larger
                        // count is clamped, and only that many triples are read.
                        if (count < 2) return false;
                        if (count > MaxPointsPerLabel) count = MaxPointsPerLabel;

                        var pts = new List<Vec3d>(count);
                        for (int i = 0; i < count; i++)
                        {
                            double x = br.ReadDouble();
                            double y = br.ReadDouble();
                            double z = br.ReadDouble();
                            pts.Add(new Vec3d(x, y, z));
                        }
                        // The optional trailing fields that follow are each read only if enough
                        // bytes remain, in this fixed order: font size, colour, dotted, invisible,
                        // fill, ignore-overlap, hide-name, path, thickness, visibility,
                        // show-title. A shorter packet can stop anywhere and the rest take
                        // defaults, but no single field can be left out without dropping all the
                        // fields after it.
                        msg.Points = pts;

                        // Optional FontSize (legacy clients may not send it)
                        if (ms.Position + 4 <= ms.Length)
                        {
                            msg.FontSize = SanitizeFontSize(br.ReadInt32());
                        }
                        else
                        {
                            msg.FontSize = DefaultLabelFontSize;
                        }

                        // Optional LineColor (legacy clients may not send it)
                        if (ms.Position + 4 <= ms.Length)
                        {
                            msg.LineColor = SanitizeLineColor(br.ReadInt32());
                        }
                        else
                        {
                            msg.LineColor = DefaultLineColor;
                        }

                        // Optional LineDotted
                        if (ms.Position + 1 <= ms.Length)
                        {
                            msg.LineDotted = br.ReadBoolean();
                            msg.HasLineDotted = true;
                        }
                        else
                        {
                            msg.LineDotted = false;
                            msg.HasLineDotted = false;
                        }

                        // Optional LineInvisible
                        if (ms.Position + 1 <= ms.Length)
                        {
                            msg.LineInvisible = br.ReadBoolean();
                            msg.HasLineInvisible = true;
                        }
                        else
                        {
                            msg.LineInvisible = false;
                            msg.HasLineInvisible = false;
                        }

                        // Optional FillEnabled
                        if (ms.Position + 1 <= ms.Length)
                        {
                            msg.FillEnabled = br.ReadBoolean();
                            msg.HasFillEnabled = true;
                        }
                        else
                        {
                            msg.FillEnabled = false;
                            msg.HasFillEnabled = false;
                        }

                        // Optional IgnoreOverlap (v4.0)
                        if (ms.Position + 1 <= ms.Length)
                        {
                            msg.IgnoreOverlap = br.ReadBoolean();
                            msg.HasIgnoreOverlap = true;
                        }
                        else
                        {
                            msg.IgnoreOverlap = false;
                            msg.HasIgnoreOverlap = false;
                        }

                        // HideName is read before NameVisibility because the visibility fallback
                        // below derives its value from it.
                        if (ms.Position + 1 <= ms.Length)
                        {
                            msg.HideName = br.ReadBoolean();
                            msg.HasHideName = true;
                        }
                        else
                        {
                            msg.HideName = false;
                            msg.HasHideName = false;
                        }

                        if (ms.Position + 1 <= ms.Length)
                        {
                            msg.IsPath = br.ReadBoolean();
                            msg.HasIsPath = true;
                        }
                        else
                        {
                            msg.IsPath = false;
                            msg.HasIsPath = false;
                        }

                        if (ms.Position + 1 <= ms.Length)
                        {
                            // Values above 3 are zeroed here rather than masked. The encoders in
                            // this class already mask to two bits before sending, so this only
                            // affects packets built elsewhere.
                            msg.OutlineThickness = SanitizeOutlineThickness(br.ReadByte());
                            msg.HasOutlineThickness = true;
                        }
                        else
                        {
                            msg.OutlineThickness = 0;
                            msg.HasOutlineThickness = false;
                        }

                        if (ms.Position + 1 <= ms.Length)
                        {
                            // A visibility byte above 2 becomes 0. When the byte is absent, the
                            // mode is derived from HideName, so a packet carrying only the bool
                            // still hides the name.
                            byte nv = br.ReadByte();
                            if (nv > 2) nv = 0;
                            msg.NameVisibility = (TerraTagLabel.NameVisibilityMode)nv;
                            msg.HasNameVisibility = true;
                        }
                        else
                        {
                            msg.NameVisibility = msg.HideName
                                ? TerraTagLabel.NameVisibilityMode.HideEverywhere
                                : TerraTagLabel.NameVisibilityMode.ShowEverywhere;
                            msg.HasNameVisibility = false;
                        }

                        if (ms.Position + 1 <= ms.Length)
                        {
                            msg.ShowTitleOnEnter = br.ReadBoolean();
                            msg.HasShowTitleOnEnter = true;
                        }
                        else
                        {
                            // When absent, this defaults to true, unlike every other optional bool
                            // in this op, which defaults to false.
                            msg.ShowTitleOnEnter = true;
                            msg.HasShowTitleOnEnter = false;
                        }

                        return true;
                    }

                    // Edit carries no points and no ignore-overlap or path fields. Its trailing
                    // order must match EncodeClientEdit: font size, colour, dotted, invisible,
                    // fill, hide-name, thickness, visibility, show-title.
                    case ClientOp.EditLabel:
                    {
                        msg.Id = br.ReadString() ?? "";
                        msg.Name = (br.ReadString() ?? "").Trim();
                        if (string.IsNullOrEmpty(msg.Id)) return false;
                        if (msg.Name.Length == 0) return false;
                        if (msg.Name.Length > MaxNameLength) msg.Name = msg.Name.Substring(0, MaxNameLength);

                        if (ms.Position + 4 <= ms.Length)
                        {
                            msg.FontSize = SanitizeFontSize(br.ReadInt32());
                        }
                        else
                        {
                            msg.FontSize = DefaultLabelFontSize;
                        }

                        if (ms.Position + 4 <= ms.Length)
                        {
                            msg.LineColor = SanitizeLineColor(br.ReadInt32());
                        }
                        else
                        {
                            msg.LineColor = DefaultLineColor;
                        }

                        if (ms.Position + 1 <= ms.Length)
                        {
                            msg.LineDotted = br.ReadBoolean();
                            msg.HasLineDotted = true;
                        }
                        else
                        {
                            msg.LineDotted = false;
                            msg.HasLineDotted = false;
                        }

                        if (ms.Position + 1 <= ms.Length)
                        {
                            msg.LineInvisible = br.ReadBoolean();
                            msg.HasLineInvisible = true;
                        }
                        else
                        {
                            msg.LineInvisible = false;
                            msg.HasLineInvisible = false;
                        }

                        if (ms.Position + 1 <= ms.Length)
                        {
                            msg.FillEnabled = br.ReadBoolean();
                            msg.HasFillEnabled = true;
                        }
                        else
                        {
                            msg.FillEnabled = false;
                            msg.HasFillEnabled = false;
                        }

                        if (ms.Position + 1 <= ms.Length)
                        {
                            msg.HideName = br.ReadBoolean();
                            msg.HasHideName = true;
                        }
                        else
                        {
                            msg.HideName = false;
                            msg.HasHideName = false;
                        }

                        if (ms.Position + 1 <= ms.Length)
                        {
                            msg.OutlineThickness = SanitizeOutlineThickness(br.ReadByte());
                            msg.HasOutlineThickness = true;
                        }
                        else
                        {
                            msg.OutlineThickness = 0;
                            msg.HasOutlineThickness = false;
                        }

                        if (ms.Position + 1 <= ms.Length)
                        {
                            byte nv = br.ReadByte();
                            if (nv > 2) nv = 0;
                            msg.NameVisibility = (TerraTagLabel.NameVisibilityMode)nv;
                            msg.HasNameVisibility = true;
                        }
                        else
                        {
                            msg.NameVisibility = msg.HideName
                                ? TerraTagLabel.NameVisibilityMode.HideEverywhere
                                : TerraTagLabel.NameVisibilityMode.ShowEverywhere;
                            msg.HasNameVisibility = false;
                        }

                        if (ms.Position + 1 <= ms.Length)
                        {
                            msg.ShowTitleOnEnter = br.ReadBoolean();
                            msg.HasShowTitleOnEnter = true;
                        }
                        else
                        {
                            msg.ShowTitleOnEnter = true;
                            msg.HasShowTitleOnEnter = false;
                        }

                        return true;
                    }

                    case ClientOp.DeleteLabel:
                    {
                        // Delete carries only the id; an empty id makes the decode fail.
                        msg.Id = br.ReadString() ?? "";
                        return !string.IsNullOrEmpty(msg.Id);
                    }

                    // Replaces a label's points. It requires at least three points, one more than
                    // Add, and ignore-overlap is its only optional trailing field.
                    case ClientOp.EditOutline:
                    {
                        msg.Id = br.ReadString() ?? "";
                        if (string.IsNullOrEmpty(msg.Id)) return false;

                        int count = br.ReadInt32();
                        if (count < 3) return false;
                        if (count > MaxPointsPerLabel) count = MaxPointsPerLabel;

                        var pts = new List<Vec3d>(count);
                        for (int i = 0; i < count; i++)
                        {
                            double x = br.ReadDouble();
                            double y = br.ReadDouble();
                            double z = br.ReadDouble();
                            pts.Add(new Vec3d(x, y, z));
                        }
                        msg.Points = pts;

                        // Optional IgnoreOverlap (v4.0)
                        if (ms.Position + 1 <= ms.Length)
                        {
                            msg.IgnoreOverlap = br.ReadBoolean();
                            msg.HasIgnoreOverlap = true;
                        }
                        else
                        {
                            msg.IgnoreOverlap = false;
                            msg.HasIgnoreOverlap = false;
                        }

                        return true;
                    }

                    default:
                        return false;
                }
            }
            catch
            {
                // An EndOfStreamException from a truncated packet, or any other read failure, ends
                // up here as a plain false.
                return false;
            }
        }

        /// <summary>
        /// A single op byte. The decoder returns true as soon as it reads this op, without checking
        /// for further bytes.
        /// </summary>
        public byte[] EncodeClientRequestSync()
        {
            return new byte[] { (byte)ClientOp.RequestSync };
        }

        /// <summary>
        /// Each shorter overload forwards to a longer one with default or false values, so every
        /// Add packet is built by the final overload and carries every optional field.
        /// </summary>
        public byte[] EncodeClientAdd(string name, List<Vec3d> points, int fontSize)
        {
            return EncodeClientAdd(name, points, fontSize, DefaultLineColor);
        }

        public byte[] EncodeClientAdd(string name, List<Vec3d> points, int fontSize, int lineColor)
        {
            return EncodeClientAdd(name, points, fontSize, lineColor, false, false);
        }

        public byte[] EncodeClientAdd(string name, List<Vec3d> points, int fontSize, int lineColor, bool lineDotted)
        {
            return EncodeClientAdd(name, points, fontSize, lineColor, lineDotted, false);
        }

        public byte[] EncodeClientAdd(string name, List<Vec3d> points, int fontSize, int lineColor, bool lineDotted, bool lineInvisible)
        {
            return EncodeClientAdd(name, points, fontSize, lineColor, lineDotted, lineInvisible, false);
        }

        public byte[] EncodeClientAdd(string name, List<Vec3d> points, int fontSize, int lineColor, bool lineDotted, bool lineInvisible, bool fillEnabled)
        {
            return EncodeClientAdd(name, points, fontSize, lineColor, lineDotted, lineInvisible, fillEnabled, false, false, false);
        }

        /// <summary>
        /// Writes the complete AddLabel layout, so the decoder takes the present branch for every
        /// optional field and sets every Has flag. Callers must pass at least two points, or the
        /// decoder rejects the packet.
        /// </summary>
        public byte[] EncodeClientAdd(string name, List<Vec3d> points, int fontSize, int lineColor, bool lineDotted, bool lineInvisible, bool fillEnabled, bool ignoreOverlap = false, bool hideName = false, bool isPath = false, TerraTagLabel.OutlineThicknessMode outlineThickness = TerraTagLabel.OutlineThicknessMode.Medium, TerraTagLabel.NameVisibilityMode nameVisibility = TerraTagLabel.NameVisibilityMode.ShowEverywhere, bool showTitleOnEnter = true)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);

            bw.Write((byte)ClientOp.AddLabel);
            name = (name ?? "").Trim();
            if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);
            bw.Write(name);

            int count = points?.Count ?? 0;
            if (count < 0) count = 0;
            if (count > MaxPointsPerLabel) count = MaxPointsPerLabel;

            bw.Write(count);
            for (int i = 0; i < count; i++)
            {
                // A null list gives a count of 0, so this indexer is only reached when points
                // exist.
                var p = points[i];
                bw.Write(p.X);
                bw.Write(p.Y);
                bw.Write(p.Z);
            }

            bw.Write(SanitizeFontSize(fontSize));
            bw.Write(SanitizeLineColor(lineColor));
            bw.Write(lineDotted);
            bw.Write(lineInvisible);
            bw.Write(fillEnabled);
            bw.Write(ignoreOverlap);
            bw.Write(hideName);
            bw.Write(isPath);
            // Masking to two bits keeps this value within the 0 to 3 range the decoder accepts
            // unchanged.
            bw.Write((byte)((byte)outlineThickness & 0x3));
            // Visibility values above 2 are sent as 0, which is the same fallback the decoder
            // applies.
            byte nv = (byte)nameVisibility;
            if (nv > 2) nv = 0;
            bw.Write(nv);
            bw.Write(showTitleOnEnter);
            bw.Flush();
            return ms.ToArray();
        }

        public byte[] EncodeClientAddGlobal(string name, List<Vec3d> points, int fontSize)
        {
            return EncodeClientAddGlobal(name, points, fontSize, DefaultLineColor);
        }

        public byte[] EncodeClientAddGlobal(string name, List<Vec3d> points, int fontSize, int lineColor)
        {
            return EncodeClientAddGlobal(name, points, fontSize, lineColor, false, false);
        }

        public byte[] EncodeClientAddGlobal(string name, List<Vec3d> points, int fontSize, int lineColor, bool lineDotted)
        {
            return EncodeClientAddGlobal(name, points, fontSize, lineColor, lineDotted, false);
        }

        public byte[] EncodeClientAddGlobal(string name, List<Vec3d> points, int fontSize, int lineColor, bool lineDotted, bool lineInvisible)
        {
            return EncodeClientAddGlobal(name, points, fontSize, lineColor, lineDotted, lineInvisible, false);
        }

        public byte[] EncodeClientAddGlobal(string name, List<Vec3d> points, int fontSize, int lineColor, bool lineDotted, bool lineInvisible, bool fillEnabled)
        {
            return EncodeClientAddGlobal(name, points, fontSize, lineColor, lineDotted, lineInvisible, fillEnabled, false, false, false);
        }

        /// <summary>
        /// Byte-for-byte the same layout as the full EncodeClientAdd except for the leading op
        /// byte. The decoder handles both ops in one branch, so a field change in either encoder
        /// must be made in the other as well.
        /// </summary>
        public byte[] EncodeClientAddGlobal(string name, List<Vec3d> points, int fontSize, int lineColor, bool lineDotted, bool lineInvisible, bool fillEnabled, bool ignoreOverlap = false, bool hideName = false, bool isPath = false, TerraTagLabel.OutlineThicknessMode outlineThickness = TerraTagLabel.OutlineThicknessMode.Medium, TerraTagLabel.NameVisibilityMode nameVisibility = TerraTagLabel.NameVisibilityMode.ShowEverywhere, bool showTitleOnEnter = true)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);

            bw.Write((byte)ClientOp.AddGlobalLabel);
            name = (name ?? "").Trim();
            if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);
            bw.Write(name);

            int count = points?.Count ?? 0;
            if (count < 0) count = 0;
            if (count > MaxPointsPerLabel) count = MaxPointsPerLabel;

            bw.Write(count);
            for (int i = 0; i < count; i++)
            {
                var p = points[i];
                bw.Write(p.X);
                bw.Write(p.Y);
                bw.Write(p.Z);
            }

            bw.Write(SanitizeFontSize(fontSize));
            bw.Write(SanitizeLineColor(lineColor));
            bw.Write(lineDotted);
            bw.Write(lineInvisible);
            bw.Write(fillEnabled);
            bw.Write(ignoreOverlap);
            bw.Write(hideName);
            bw.Write(isPath);
            bw.Write((byte)((byte)outlineThickness & 0x3));
            byte nv = (byte)nameVisibility;
            if (nv > 2) nv = 0;
            bw.Write(nv);
            bw.Write(showTitleOnEnter);
            bw.Flush();
            return ms.ToArray();
        }

        public byte[] EncodeClientEdit(string id, string newName, int fontSize)
        {
            return EncodeClientEdit(id, newName, fontSize, DefaultLineColor);
        }

        public byte[] EncodeClientEdit(string id, string newName, int fontSize, int lineColor)
        {
            return EncodeClientEdit(id, newName, fontSize, lineColor, false, false);
        }

        public byte[] EncodeClientEdit(string id, string newName, int fontSize, int lineColor, bool lineDotted)
        {
            return EncodeClientEdit(id, newName, fontSize, lineColor, lineDotted, false);
        }

        public byte[] EncodeClientEdit(string id, string newName, int fontSize, int lineColor, bool lineDotted, bool lineInvisible)
        {
            return EncodeClientEdit(id, newName, fontSize, lineColor, lineDotted, lineInvisible, false);
        }

        public byte[] EncodeClientEdit(string id, string newName, int fontSize, int lineColor, bool lineDotted, bool lineInvisible, bool fillEnabled)
        {
            return EncodeClientEdit(id, newName, fontSize, lineColor, lineDotted, lineInvisible, fillEnabled, false);
        }

        /// <summary>
        /// Writes the op, the id, the trimmed name and all nine trailing fields. The seven-argument
        /// overload passes false for hideName, and the remaining parameters then take Medium
        /// thickness, ShowEverywhere and show-title true. A null or empty id yields a packet the
        /// decoder rejects.
        /// </summary>
        public byte[] EncodeClientEdit(string id, string newName, int fontSize, int lineColor, bool lineDotted, bool lineInvisible, bool fillEnabled, bool hideName = false, TerraTagLabel.OutlineThicknessMode outlineThickness = TerraTagLabel.OutlineThicknessMode.Medium, TerraTagLabel.NameVisibilityMode nameVisibility = TerraTagLabel.NameVisibilityMode.ShowEverywhere, bool showTitleOnEnter = true)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);

            bw.Write((byte)ClientOp.EditLabel);
            id = id ?? "";
            bw.Write(id);

            newName = (newName ?? "").Trim();
            if (newName.Length > MaxNameLength) newName = newName.Substring(0, MaxNameLength);
            bw.Write(newName);

            // Extended payload (older clients may ignore this and get DefaultLabelFontSize).
            bw.Write(SanitizeFontSize(fontSize));
            bw.Write(SanitizeLineColor(lineColor));
            bw.Write(lineDotted);
            bw.Write(lineInvisible);
            bw.Write(fillEnabled);
            bw.Write(hideName);
            bw.Write((byte)((byte)outlineThickness & 0x3));
            byte nv = (byte)nameVisibility;
            if (nv > 2) nv = 0;
            bw.Write(nv);
            bw.Write(showTitleOnEnter);
            bw.Flush();
            return ms.ToArray();
        }

        // Wire layout for EditOutline: [byte op][string id][int count][double x,y,z × count][bool ignoreOverlap]

        public byte[] EncodeClientEditOutline(string id, List<Vec3d> points, bool ignoreOverlap = false)
        {
            // Must be given at least three points for the decoder to accept the packet. Unlike the
            // Add encoders, the name, style and visibility fields are not part of this message.
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);

            bw.Write((byte)ClientOp.EditOutline);
            id = id ?? "";
            bw.Write(id);

            int count = points?.Count ?? 0;
            if (count < 0) count = 0;
            if (count > MaxPointsPerLabel) count = MaxPointsPerLabel;

            bw.Write(count);
            for (int i = 0; i < count; i++)
            {
                var p = points[i];
                bw.Write(p.X);
                bw.Write(p.Y);
                bw.Write(p.Z);
            }

            // Write IgnoreOverlap flag (v4.0)
            bw.Write(ignoreOverlap);

            bw.Flush();
            return ms.ToArray();
        }
        /// <summary>
        /// A null argument writes only a false flag. An empty or whitespace string writes true
        /// followed by an empty id. On the server, null therefore decodes with Has false, while ""
        /// decodes with Has true and an empty value.
        /// </summary>
        public byte[] EncodeClientSetLabelSounds(string labelId, string entrance, string ambience)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);

            bw.Write((byte)ClientOp.SetLabelSounds);
            labelId = labelId ?? "";
            bw.Write(labelId);

            bool hasEntrance = entrance != null;
            bw.Write(hasEntrance);
            if (hasEntrance)
            {
                bw.Write(SanitizeSoundId(entrance));
            }

            bool hasAmbience = ambience != null;
            bw.Write(hasAmbience);
            if (hasAmbience)
            {
                bw.Write(SanitizeSoundId(ambience));
            }

            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// A null or empty id produces a packet that TryDecodeClientMessage rejects.
        /// </summary>
        public byte[] EncodeClientDelete(string id)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);

            bw.Write((byte)ClientOp.DeleteLabel);
            id = id ?? "";
            bw.Write(id);

            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Server → recipient client delta.
        /// Format: int ServerDeltaMagic, byte op, payload. Old clients fall back to full-map replacement.
        /// </summary>
        public byte[] EncodeLabelUpsertForClient(TerraTagLabel label)
        {
            // WriteLabelV7 sanitizes on the way out, so the recipient gets a palette colour, an
            // allowed font size and a trimmed name even if the server-side object holds other
            // values.
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            bw.Write(ServerDeltaMagic);
            bw.Write((byte)ServerDeltaOp.UpsertLabel);
            WriteLabelV7(bw, label);
            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// An empty id is still sent; TryApplyLabelDeltaFromServer treats it as a no-op that
        /// returns true.
        /// </summary>
        public byte[] EncodeLabelDeleteForClient(string id)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            bw.Write(ServerDeltaMagic);
            bw.Write((byte)ServerDeltaOp.DeleteLabel);
            bw.Write(id ?? string.Empty);
            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Returns false only when the data is too short for a magic and an op, or when the magic
        /// does not match; the caller can then try the data as a full snapshot. Any recognized
        /// packet returns true, even if nothing changed. Read failures inside an upsert are not
        /// caught and propagate to the caller.
        /// </summary>
        public bool TryApplyLabelDeltaFromServer(byte[] data, List<TerraTagLabel> labels)
        {
            // At least 4 bytes of magic plus 1 op byte are needed. A 4-byte array returns false
            // before any read.
            if (data == null || data.Length < sizeof(int) + 1) return false;

            using var ms = new MemoryStream(data);
            using var br = new BinaryReader(ms);
            int magic = br.ReadInt32();
            if (magic != ServerDeltaMagic) return false;

            var op = (ServerDeltaOp)br.ReadByte();
            if (op == ServerDeltaOp.UpsertLabel)
            {
                var incoming = ReadLabelV7(br);
                // The incoming label's bounds are refreshed before it enters the list, since
                // ReadLabelV7 fills only the anchor and points.
                incoming.RefreshWorldBounds();
                for (int i = 0; i < labels.Count; i++)
                {
                    // Labels are matched by ordinal id equality, and the first match is replaced
                    // in place, keeping list order. Its client textures are released first because
                    // the old object leaves the list. If two entries share an id, only the first
                    // is touched.
                    if (labels[i].Id == incoming.Id)
                    {
                        labels[i].DisposeClientTextures();
                        labels[i] = incoming;
                        return true;
                    }
                }

                // An id not yet in the list is appended at the end.
                labels.Add(incoming);
                return true;
            }

            if (op == ServerDeltaOp.DeleteLabel)
            {
                string deleteId = br.ReadString() ?? string.Empty;
                // An empty id changes nothing but still counts as handled.
                if (deleteId.Length == 0) return true;

                for (int i = 0; i < labels.Count; i++)
                {
                    if (labels[i].Id == deleteId)
                    {
                        labels[i].DisposeClientTextures();
                        labels.RemoveAt(i);
                        return true;
                    }
                }
                return true;
            }

            // An unknown op after a valid magic counts as handled, so the caller does not fall
            // back to decoding it as a full snapshot.
            return true;
        }

        /// <summary>
        /// Full snapshot layout: NetDataVersion, label count, V7 records, then the privilege
        /// trailer. A null list sends count 0, and the trailer is still appended.
        /// </summary>
        public byte[] EncodeLabelsForClient(List<TerraTagLabel> labels)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);

            bw.Write(NetDataVersion);

            int count = labels?.Count ?? 0;
            if (count < 0) count = 0;

            bw.Write(count);
            for (int i = 0; i < count; i++)
            {
                var l = labels[i];
                WriteLabelV7(bw, l);
            }

            // Trailer is appended after the v3-compatible label map.
            // Layout: [int PrivilegeTrailerMagic][int count][string...]
            // Old clients stop after N labels and ignore this tail entirely.
            TryWritePrivilegeTrailer(bw);

            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Replaces the contents of labels with the decoded snapshot. An unknown version or a
        /// negative count returns before Clear, so the existing list is kept. Otherwise the list is
        /// cleared and refilled; a read failure partway through throws and leaves the list partly
        /// filled.
        /// </summary>
        public void DecodeLabelsFromServer(byte[] data, List<TerraTagLabel> labels)
        {
            using var ms = new MemoryStream(data);
            using var br = new BinaryReader(ms);

            int version = br.ReadInt32();
            if (version != 1 && version != 2 && version != 3 && version != 4 && version != 5 && version != 6 && version != NetDataVersion)
                return;

            int count = br.ReadInt32();
            if (count < 0) return;
            if (count > MaxLabelsPerPlayer) count = MaxLabelsPerPlayer;

            labels.Clear();

            for (int i = 0; i < count; i++)
            {
                // Every record in a payload is read with the reader for that payload's version;
                // version 7 uses ReadLabelV7.
                TerraTagLabel l =
                    (version == 1) ? ReadLabelV1(br) :
                    (version == 2) ? ReadLabelV2(br) :
                    (version == 3) ? ReadLabelV3(br) :
                    (version == 4) ? ReadLabelV4(br) :
                    (version == 5) ? ReadLabelV5(br) :
                    (version == 6) ? ReadLabelV6(br) :
                    ReadLabelV7(br);
                labels.Add(l);
            }

            // Must run after the last record so that the stream is positioned at the start of the
            // trailer.
            TryReadAndApplyPrivilegeTrailer(ms, br);
        }

        /// <summary>
        /// Writes the magic, a count, and then that many names from the helper's list. A null list
        /// writes nothing, which the reader handles as having no trailer. A list longer than 128
        /// entries sends only its first 128 in enumeration order.
        /// </summary>
        private static void TryWritePrivilegeTrailer(BinaryWriter w)
        {
            try
            {
                var privs = TerraTagPrivilegeHelper.GetAllowedGlobalEditPrivileges();
                if (privs == null) return;

                int count = privs.Count;
                if (count < 0) count = 0;
                if (count > MaxPrivilegeTrailerCount) count = MaxPrivilegeTrailerCount;

                w.Write(PrivilegeTrailerMagic);
                w.Write(count);
                int i = 0;
                foreach (var p in privs)
                {
                    // Stopping at the clamped count keeps the number of strings written equal to
                    // the count already written above.
                    if (i >= count) break;
                    w.Write(p ?? string.Empty);
                    i++;
                }
            }
            catch
            {
                // Best-effort; trailer is optional and never affects core label sync.
            }
        }

        /// <summary>
        /// Applies privilege names only when at least four bytes remain after the labels and they
        /// hold the magic; otherwise it returns silently. An exception, such as a truncated string,
        /// abandons the trailer without calling SetAllowedGlobalEditPrivileges.
        /// </summary>
        private static void TryReadAndApplyPrivilegeTrailer(MemoryStream ms, BinaryReader r)
        {
            try
            {
                if (ms.Position >= ms.Length) return; // nothing after labels (older server)

                long remaining = ms.Length - ms.Position;
                if (remaining < sizeof(int)) return;

                int magic = r.ReadInt32();
                if (magic != PrivilegeTrailerMagic)
                {
                    return;
                }

                if (ms.Length - ms.Position < sizeof(int)) return;
                int count = r.ReadInt32();
                // A negative count leaves the current privileges untouched, while a count of 0
                // applies an empty list.
                if (count < 0) return;
                if (count > MaxPrivilegeTrailerCount) count = MaxPrivilegeTrailerCount;

                // Read up to `count`; if the stream runs out earlier, we still apply what we got.
                var privs = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    if (ms.Position >= ms.Length) break;
                    // Names are stored exactly as read, with no trimming or per-name length cap.
                    string p = r.ReadString();
                    privs.Add(p);
                }

                TerraTagPrivilegeHelper.SetAllowedGlobalEditPrivileges(privs);
            }
            catch
            {
                // Ignore malformed trailer; labels remain applied.
            }
        }

        // -------------------------
        // Server-side persistence (SaveGame Data)
        // -------------------------

        public void SaveServer(Dictionary<string, List<TerraTagLabel>> labelsByOwner, List<TerraTagLabel> globalLabels)
        {
            // Encodes all labels into one byte array and stores it under saveKey. This runs only
            // with a server API. Errors are logged with their message and swallowed; if encoding
            // throws, StoreData is not called.
            var sapi = api as ICoreServerAPI;
            if (sapi == null) return;

            try
            {
                byte[] data = EncodeWorldData(labelsByOwner, globalLabels);
                sapi.WorldManager.SaveGame.StoreData(saveKey, data);
            }
            catch (Exception e)
            {
                // If save fails, do not crash the server.
                sapi.Logger.Error("[TerraTag] Could not save the tags: {0}", e.Message);
            }
        }

        public void SaveServer(Dictionary<string, List<TerraTagLabel>> labelsByOwner)
        {
            // Saves an empty global list, so the stored entry is written with a global count of 0.
            SaveServer(labelsByOwner, new List<TerraTagLabel>(0));
        }

        /// <summary>
        /// Fills the caller's collections from the save entry. Missing or empty data returns
        /// without touching them, so their earlier contents survive. Otherwise DecodeWorldDataInto
        /// clears both before refilling them.
        /// </summary>
        public void LoadServerInto(Dictionary<string, List<TerraTagLabel>> labelsByOwner, List<TerraTagLabel> globalLabels)
        {
            var sapi = api as ICoreServerAPI;
            if (sapi == null) return;

            byte[] data = null;
            try
            {
                data = sapi.WorldManager.SaveGame.GetData(saveKey);
                if (data == null || data.Length == 0) return;

                DecodeWorldDataInto(data, labelsByOwner, globalLabels);
            }
            catch (Exception e)
            {
                // If load fails, start empty rather than crashing; keep the unreadable data apart, as the next save overwrites it.
                labelsByOwner.Clear();
                globalLabels.Clear();
                // A copy is made only when GetData returned bytes. If GetData itself threw, data
                // is still null and nothing is copied.
                string keptKey = saveKey + "_unreadable";
                if (data != null) sapi.WorldManager.SaveGame.StoreData(keptKey, data);
                sapi.Logger.Error("[TerraTag] Could not load the tags, starting without them; their data is kept under '{0}': {1}", keptKey, e.Message);
            }
        }

        public void LoadServerInto(Dictionary<string, List<TerraTagLabel>> labelsByOwner)
        {
            // Globals are decoded into a throwaway list, so only the per-owner labels reach the
            // caller.
            LoadServerInto(labelsByOwner, new List<TerraTagLabel>(0));
        }

        /// <summary>
        /// Layout: version, global count, global V7 records, owner count, then for each owner its
        /// name, label count and V7 records. Globals are capped at MaxGlobalLabels.
        /// </summary>
        private static byte[] EncodeWorldData(Dictionary<string, List<TerraTagLabel>> labelsByOwner, List<TerraTagLabel> globalLabels)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);

            bw.Write(SaveDataVersion);

            // Global labels first
            int gCount = globalLabels?.Count ?? 0;
            // A null global list writes count 0, and the owner section follows directly.
            if (gCount < 0) gCount = 0;
            if (gCount > MaxGlobalLabels) gCount = MaxGlobalLabels;

            bw.Write(gCount);
            for (int i = 0; i < gCount; i++)
            {
                var label = globalLabels[i];
                WriteLabelV7(bw, label);
            }

            // Count owners with a key and a list (the same entries are skipped again below)
            int ownerCount = 0;
            // The owner count must be written before the owner blocks, so this first pass counts
            // them. It has to apply the same skip tests as the writing loop below, or the reader
            // would expect a different number of blocks.
            foreach (var kvp in labelsByOwner)
            {
                if (string.IsNullOrEmpty(kvp.Key)) continue;
                if (kvp.Value == null) continue;
                ownerCount++;
            }

            bw.Write(ownerCount);

            foreach (var kvp in labelsByOwner)
            {
                string owner = kvp.Key;
                var labels = kvp.Value;

                if (string.IsNullOrEmpty(owner)) continue;
                if (labels == null) continue;

                bw.Write(owner);

                int count = labels.Count;
                if (count < 0) count = 0;

                bw.Write(count);
                for (int i = 0; i < labels.Count; i++)
                {
                    var l = labels[i];
                    WriteLabelV7(bw, l);
                }
            }

            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Throws InvalidDataException for an unknown version before clearing anything;
        /// LoadServerInto catches it and clears both collections there. V1 and V2 hold only owner
        /// lists, while V3 and later store globals first and then owners.
        /// </summary>
        private static void DecodeWorldDataInto(byte[] data, Dictionary<string, List<TerraTagLabel>> labelsByOwner, List<TerraTagLabel> globalLabels)
        {
            using var ms = new MemoryStream(data);
            using var br = new BinaryReader(ms);

            int version = br.ReadInt32();
            if (version != 1 && version != 2 && version != 3 && version != 4 && version != 5 && version != 6 && version != SaveDataVersion)
            {
                throw new InvalidDataException("Unknown save data version " + version);
            }

            labelsByOwner.Clear();
            globalLabels.Clear();

            if (version == 1 || version == 2)
            {
                // Older: top-level map key->list
                int ownerCount = br.ReadInt32();
                // A negative owner count ends the load with both collections left empty.
                if (ownerCount < 0) return;

                for (int o = 0; o < ownerCount; o++)
                {
                    string owner = br.ReadString();
                    int count = br.ReadInt32();

                    // Labels under an empty owner name are still read and then discarded, so the
                    // stream stays aligned on the next owner.
                    if (string.IsNullOrEmpty(owner))
                    {
                        // skip
                        for (int i = 0; i < count; i++)
                        {
                            if (version == 1) ReadLabelV1(br);
                            else ReadLabelV2(br);
                        }
                        continue;
                    }

                    // A negative count reads nothing; a count above MaxLabelsPerPlayer reads only
                    // that many records into the list.
                    if (count < 0) count = 0;
                    if (count > MaxLabelsPerPlayer) count = MaxLabelsPerPlayer;

                    var list = new List<TerraTagLabel>(count);
                    for (int i = 0; i < count; i++)
                    {
                        var l = (version == 1) ? ReadLabelV1(br) : ReadLabelV2(br);
                        list.Add(l);
                    }

                    // A repeated owner name replaces the earlier list rather than merging with it.
                    labelsByOwner[owner] = list;
                }

                return;
            }

            // v3+: globals array first
            int gCount = br.ReadInt32();
            // A negative count reads no globals; counts above MaxGlobalLabels are clamped, as in
            // the writer.
            if (gCount < 0) gCount = 0;
            if (gCount > MaxGlobalLabels) gCount = MaxGlobalLabels;

            for (int i = 0; i < gCount; i++)
            {
                var l = (version == 3) ? ReadLabelV3(br) : (version == 4) ? ReadLabelV4(br) : (version == 5) ? ReadLabelV5(br) : (version == 6) ? ReadLabelV6(br) : ReadLabelV7(br);
                globalLabels.Add(l);
            }

            int ownersCount = br.ReadInt32();
            // A negative owner count returns with the globals already loaded.
            if (ownersCount < 0) return;

            for (int o = 0; o < ownersCount; o++)
            {
                string owner = br.ReadString();
                int count = br.ReadInt32();

                if (string.IsNullOrEmpty(owner))
                {
                    // Labels under an empty owner name are read with the matching version's reader
                    // and discarded, keeping the stream position correct for the next owner.
                    for (int i = 0; i < count; i++)
                    {
                        if (version == 3) ReadLabelV3(br);
                        else if (version == 4) ReadLabelV4(br);
                        else if (version == 5) ReadLabelV5(br);
                        else if (version == 6) ReadLabelV6(br);
                        else ReadLabelV7(br);
                    }
                    continue;
                }

                if (count < 0) count = 0;
                if (count > MaxLabelsPerPlayer) count = MaxLabelsPerPlayer;

                var list = new List<TerraTagLabel>(count);
                for (int i = 0; i < count; i++)
                {
                    var l = (version == 3) ? ReadLabelV3(br) : (version == 4) ? ReadLabelV4(br) : (version == 5) ? ReadLabelV5(br) : (version == 6) ? ReadLabelV6(br) : ReadLabelV7(br);
                    // Safety: ensure global flag is false under player lists
                    l.IsGlobal = false;
                    list.Add(l);
                }

                // As in the V1/V2 branch, a repeated owner name replaces that owner's earlier
                // list.
                labelsByOwner[owner] = list;
            }
        }
    }
}
