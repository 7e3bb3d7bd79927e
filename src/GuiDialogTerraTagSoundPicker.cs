/*
 * Shows a client dialog for choosing one entrance sound and one ambience sound from two supplied
 * lists of asset locations, with two toggle buttons acting as tabs. The constructor replaces null
 * inputs with defaults and builds the GUI once. After that, switching tabs and clicking rows
 * rebuild or re-mark the shared ConfigItem list in place, re-measure it and re-sync the scrollbar,
 * which scrolls by moving the list's inner bounds. A clicked row is stored for the active tab and
 * reported through that tab's callback. Preview plays the active tab's selection, and stopping,
 * switching tabs or closing the dialog disposes that sound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace TerraTag
{
    /// <summary>
    /// Holds a separate selection for each tab, so switching tabs never loses the other tab's
    /// choice.
    /// </summary>
    public sealed class GuiDialogTerraTagSoundPicker : GuiDialogGeneric
    {
        /// <summary>
        /// The composer name and the element keys below are used both to add elements and to fetch
        /// them back after Compose.
        /// </summary>
        private const string DialogId = "terratag-soundpicker";
        private const string EntranceTabButtonKey = "entranceTab";
        private const string AmbienceTabButtonKey = "ambienceTab";
        private const string ListKey = "soundList";
        private const string ScrollbarKey = "soundListScrollbar";

        /// <summary>
        /// Layout is in fixed dialog units, and the positions in ComposeDialog are derived from
        /// these sizes.
        /// </summary>
        private const double DialogWidth = 820;
        private const double DialogHeight = 520;

        private const double TitleBarHeight = 30;
        private const double Padding = 10;
        private const double Gap = 10;

        private const double TabButtonHeight = 34;
        private const double ActionButtonHeight = 34;

        private const double ScrollbarWidth = 20;
        private const double ListContentLeftPadding = 6;

        /// <summary>
        /// SoundsPrefix decides which paths can be previewed, while the tab prefixes are only
        /// stripped from display names.
        /// </summary>
        private const string SoundsPrefix = "sounds/";
        private const string EntrancePrefix = "sounds/entrance/";
        private const string AmbiencePrefix = "sounds/ambience/";

        private readonly ICoreClientAPI capi;
        private readonly IReadOnlyList<AssetLocation> entranceSounds;
        private readonly IReadOnlyList<AssetLocation> ambienceSounds;
        private readonly Action<string> onEntrancePicked;
        private readonly Action<string> onAmbiencePicked;

        private GuiElementConfigList configList;
        private GuiElementScrollbar listScrollbar;

        private GuiElementToggleButton entranceTabButton;
        private GuiElementToggleButton ambienceTabButton;
        /// <summary>
        /// The clip height of the list, which the scrollbar uses as its visible height.
        /// </summary>
        private float listVisibleHeight;
        /// <summary>
        /// The list's unscrolled inner Y. Scrolling sets fixedY to this value minus the scroll
        /// offset, so it must be read again after every Refresh.
        /// </summary>
        private double listInnerBaseFixedY;
        /// <summary>
        /// Set while the code changes toggle states itself, so the toggle handlers ignore those
        /// changes instead of treating them as user clicks.
        /// </summary>
        private bool isProgrammaticTabChange;

        /// <summary>
        /// Stored codes use AssetLocation.ToString() form, and an empty string means "None".
        /// </summary>
        private string selectedEntranceSound;
        private string selectedAmbienceSound;
        /// <summary>
        /// The sound currently previewing, if any. StopPreviewSound is its only disposer.
        /// </summary>
        private ILoadedSound previewSound;

        public override double DrawOrder => 0.22;
        private bool entranceTabSelected = true;
        /// <summary>
        /// The rows shown on the active tab. Its indices match the indices passed to
        /// OnListItemClicked.
        /// </summary>
        private List<ConfigItem> currentItems = new List<ConfigItem>();

        /// <summary>
        /// Nulls become empty lists, empty strings and no-op callbacks, so later code can skip null
        /// checks. Only a null capi throws. ComposeDialog runs last because it reads all of these
        /// fields.
        /// </summary>
        public GuiDialogTerraTagSoundPicker(
            ICoreClientAPI capi,
            string tagName,
            IReadOnlyList<AssetLocation> entrance,
            IReadOnlyList<AssetLocation> ambience,
            string selectedEntrance,
            string selectedAmbience,
            Action<string> onEntrancePicked,
            Action<string> onAmbiencePicked)
            : base(SanitizeTitle(tagName), capi)
        {
            this.capi = capi ?? throw new ArgumentNullException(nameof(capi));
            entranceSounds = entrance ?? Array.Empty<AssetLocation>();
            ambienceSounds = ambience ?? Array.Empty<AssetLocation>();

            selectedEntranceSound = selectedEntrance ?? "";
            selectedAmbienceSound = selectedAmbience ?? "";

            this.onEntrancePicked = onEntrancePicked ?? ((string _) => { });
            this.onAmbiencePicked = onAmbiencePicked ?? ((string _) => { });

            ComposeDialog();
        }

        /// <summary>
        /// A blank name falls back to "TerraTag", and other names are trimmed and cut to 80
        /// characters, so a 100-character name keeps its first 80.
        /// </summary>
        private static string SanitizeTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return "TerraTag";
            string trimmed = title.Trim();
            if (trimmed.Length > 80) trimmed = trimmed.Substring(0, 80);
            return trimmed;
        }

        /// <summary>
        /// Builds every element, caches the fetched elements in fields and syncs the scrollbar. The
        /// handlers that run later depend on those cached fields.
        /// </summary>
        private void ComposeDialog()
        {
            ElementBounds dialogBounds = ElementBounds.FixedSize(DialogWidth, DialogHeight)
                .WithFixedPadding(GuiStyle.ElementToDialogPadding);

            ElementBounds bounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterMiddle);

            // Tabs
            double tabLeftWidth = 395;
            // Tabs start at Y = 30 + 10 = 40. Two 395-wide tabs with a gap of 10, starting at X =
            // 10, end at 810, inside the 820-wide dialog.
            double tabTopY = TitleBarHeight + Gap;

            ElementBounds entranceTabButtonBounds = ElementBounds.Fixed(
                Padding,
                tabTopY,
                tabLeftWidth,
                TabButtonHeight);

            ElementBounds ambienceTabButtonBounds = ElementBounds.Fixed(
                Padding + tabLeftWidth + Gap,
                tabTopY,
                tabLeftWidth,
                TabButtonHeight);

            // List + scrollbar
            double listTopY = tabTopY + TabButtonHeight + Gap;
            // Bottom buttons sit at Y = 520 - 10 - 34 = 476. The list starts at 40 + 34 + 10 = 84,
            // so listHeight = 476 - 84 - 10 = 382.
            double bottomBarY = DialogHeight - Padding - ActionButtonHeight;
            double bottomGapFix = -10;
            double listHeight = (bottomBarY - listTopY) + bottomGapFix;
            
            // The list is 770 wide, so the scrollbar begins at 10 + 770 + 10 = 780 and ends at
            // 800.
            double listWidth = DialogWidth - 50;

            ElementBounds listBounds = ElementBounds.Fixed(
                Padding,
                listTopY,
                listWidth,
                listHeight);

            // Inner bounds are relative to the clipped list area. Their fixedY is the value the
            // scrollbar moves.
            ElementBounds listInnerBounds = ElementBounds.Fixed(
                ListContentLeftPadding,
                0,
                listWidth - ListContentLeftPadding,
                listHeight);

            ElementBounds scrollbarBounds = listBounds.CopyOffsetedSibling(
                listBounds.fixedWidth + Gap,
                0,
                0,
                0)
                .WithFixedWidth(ScrollbarWidth);

            // Bottom actions
            double bottomActionWidth = 395;
            double previewX = Padding;
            // The stop button starts at 10 + 395 + 10 = 415, matching the ambience tab column.
            double stopX = Padding + bottomActionWidth + Gap;

            ElementBounds previewButtonBounds = ElementBounds.Fixed(
                previewX,
                bottomBarY,
                bottomActionWidth,
                ActionButtonHeight);

            ElementBounds stopButtonBounds = ElementBounds.Fixed(
                stopX,
                bottomBarY,
                bottomActionWidth,
                ActionButtonHeight);

            CairoFont tabFont = CairoFont.WhiteDetailText();
            CairoFont listFont = CairoFont.WhiteDetailText();

            // The dialog always opens on the entrance tab, whatever the previous state.
            entranceTabSelected = true;
            currentItems = BuildConfigItems(entranceTabSelected);

            // The config list sits between BeginClip and EndClip, so rows scrolled outside
            // listBounds are not drawn.
            SingleComposer = capi.Gui.CreateCompo(DialogId, bounds)
                .AddShadedDialogBG(dialogBounds)
                .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
                .BeginChildElements(dialogBounds)

                    .AddToggleButton(
                        Lang.Get("Entrance"),
                        tabFont,
                        OnEntranceTabToggled,
                        entranceTabButtonBounds,
                        EntranceTabButtonKey)

                    .AddToggleButton(
                        Lang.Get("Ambience"),
                        tabFont,
                        OnAmbienceTabToggled,
                        ambienceTabButtonBounds,
                        AmbienceTabButtonKey)

                    .AddInset(listBounds, 2, 0.85f)
                    .BeginClip(listBounds)
                        .AddConfigList(currentItems, OnListItemClicked, listFont, listInnerBounds, ListKey)
                    .EndClip()
                    .AddVerticalScrollbar(OnListScrollbarChanged, scrollbarBounds, ScrollbarKey)

                    .AddSmallButton(Lang.Get("Preview"), new ActionConsumable(OnPreviewClicked), previewButtonBounds, EnumButtonStyle.Normal)
                    .AddSmallButton(Lang.Get("Stop Preview"), new ActionConsumable(OnStopClicked), stopButtonBounds, EnumButtonStyle.Normal)

                .EndChildElements()
                .Compose(true);

            entranceTabButton = SingleComposer.GetToggleButton(EntranceTabButtonKey);
            ambienceTabButton = SingleComposer.GetToggleButton(AmbienceTabButtonKey);
            configList = SingleComposer.GetConfigList(ListKey);
            listScrollbar = SingleComposer.GetScrollbar(ScrollbarKey);

            // Refresh runs before the inner bounds are read below, so the height and Y values
            // reflect the current items.
            configList.Refresh();

            // The visible height is 382 units.
            listVisibleHeight = (float)listInnerBounds.fixedHeight;

            listInnerBaseFixedY = configList.innerBounds.fixedY;

            // Lights only the entrance tab. The guard flag makes any toggle callback raised by
            // these calls return early.
            isProgrammaticTabChange = true;
            entranceTabButton.SetValue(true);
            ambienceTabButton.SetValue(false);
            isProgrammaticTabChange = false;

            // Sync scrollbar to the initial content height.
            listScrollbar.SetHeights(listVisibleHeight, (float)configList.innerBounds.fixedHeight);
            listScrollbar.CurrentYPosition = 0f;
            // Fires the scroll handler at position 0, so the inner bounds start at their base Y.
            listScrollbar.TriggerChanged();
        }

        private void OnTitleBarClose()
        {
            TryClose();
        }

        /// <summary>
        /// Clicking the tab that is already lit switches it off. The handler forces it back on, so
        /// one tab always stays selected and the pair acts like radio buttons.
        /// </summary>
        private void OnEntranceTabToggled(bool on)
        {
            if (isProgrammaticTabChange) return;

            if (!on)
            {
                isProgrammaticTabChange = true;
                entranceTabButton?.SetValue(true);
                isProgrammaticTabChange = false;
                return;
            }

            SetTab(true);
        }

        /// <summary>
        /// Mirrors OnEntranceTabToggled for the ambience tab.
        /// </summary>
        private void OnAmbienceTabToggled(bool on)
        {
            if (isProgrammaticTabChange) return;

            if (!on)
            {
                isProgrammaticTabChange = true;
                ambienceTabButton?.SetValue(true);
                isProgrammaticTabChange = false;
                return;
            }

            SetTab(false);
        }

        /// <summary>
        /// Does nothing if the requested tab is already active, so the forced re-lighting in the
        /// toggle handlers never rebuilds the list.
        /// </summary>
        private void SetTab(bool entranceTab)
        {
            if (entranceTabSelected == entranceTab) return;

            // The preview belongs to the previous tab's selection, so it stops before the tab
            // changes.
            StopPreviewSound();

            entranceTabSelected = entranceTab;

            isProgrammaticTabChange = true;
            entranceTabButton?.SetValue(entranceTabSelected);
            ambienceTabButton?.SetValue(!entranceTabSelected);
            isProgrammaticTabChange = false;

            // Skips the rebuild if the composed elements are not cached yet.
            if (configList == null || listScrollbar == null) return;

            currentItems = BuildConfigItems(entranceTabSelected);
            configList.items = currentItems;
            configList.Refresh();

            // The base Y is read again because Refresh may reposition the inner bounds.
            listInnerBaseFixedY = configList.innerBounds.fixedY;

            listScrollbar.SetHeights(listVisibleHeight, (float)configList.innerBounds.fixedHeight);
            // A new list always starts scrolled to the top.
            listScrollbar.CurrentYPosition = 0f;
            listScrollbar.TriggerChanged();
        }

        /// <summary>
        /// Row 0 is the "None" row with an empty Code, so clicking it clears that tab's selection
        /// and passes "" to the callback.
        /// </summary>
        private void OnListItemClicked(int index, int indexWithoutTitles)
        {
            if (index < 0 || index >= currentItems.Count) return;

            string selectedCode = currentItems[index].Code ?? "";

            if (entranceTabSelected)
            {
                selectedEntranceSound = selectedCode;
                // Exceptions thrown by the callback are swallowed, so the selection markers still
                // update.
                try { onEntrancePicked(selectedCode); } catch { }
            }
            else
            {
                selectedAmbienceSound = selectedCode;
                try { onAmbiencePicked(selectedCode); } catch { }
            }

            RefreshSelectionMarkersPreserveScroll();
        }

        /// <summary>
        /// Returns true in every case so the button click counts as handled. Any earlier preview is
        /// stopped first, so only one preview plays at a time.
        /// </summary>
        private bool OnPreviewClicked()
        {
            StopPreviewSound();

            string soundCode = GetCurrentSelectedSoundCode();
            // With no selection, clicking Preview only stops any sound already playing.
            if (string.IsNullOrWhiteSpace(soundCode))
            {
                return true;
            }

            if (!TryLoadPreviewSound(soundCode, out previewSound))
            {
                previewSound = null;
                return true;
            }

            try
            {
                previewSound.Start();
            }
            catch
            {
                // If Start throws, the loaded sound is disposed and the field is cleared.
                StopPreviewSound();
            }

            return true;
        }

        private bool OnStopClicked()
        {
            StopPreviewSound();
            return true;
        }

        private string GetCurrentSelectedSoundCode()
        {
            return entranceTabSelected
                ? (selectedEntranceSound ?? "")
                : (selectedAmbienceSound ?? "");
        }

        /// <summary>
        /// Clears the field before touching the sound, so repeated or nested calls do nothing. If
        /// Stop throws, Dispose is still attempted once.
        /// </summary>
        private void StopPreviewSound()
        {
            ILoadedSound sound = previewSound;
            previewSound = null;
            if (sound == null) return;

            try
            {
                if (!sound.IsDisposed)
                {
                    sound.Stop();
                    sound.Dispose();
                }
            }
            catch
            {
                try { sound.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Parses the stored code string back into an AssetLocation and loads it without starting
        /// playback. Parse, validation or load failures all return false with sound set to null.
        /// </summary>
        private bool TryLoadPreviewSound(string soundId, out ILoadedSound sound)
        {
            sound = null;
            if (string.IsNullOrWhiteSpace(soundId)) return false;

            AssetLocation loc;
            try
            {
                loc = new AssetLocation(soundId);
            }
            catch
            {
                return false;
            }

            // Only validated sound paths are passed to LoadSound.
            if (!IsPlayableSoundLocation(loc)) return false;

            try
            {
                // A relative position of (0, 0, 0) places the sound at the listener.
                // DisposeOnFinish is false because StopPreviewSound handles disposal.
                SoundParams sp = new SoundParams(loc)
                {
                    ShouldLoop = false,
                    DisposeOnFinish = false,
                    SoundType = EnumSoundType.Ambient,
                    RelativePosition = true,
                    Position = new Vintagestory.API.MathTools.Vec3f(0f, 0f, 0f),
                    Volume = 0.6f
                };

                sound = capi.World.LoadSound(sp);
                return sound != null;
            }
            catch
            {
                sound = null;
                return false;
            }
        }

        /// <summary>
        /// Accepts only paths under "sounds/", in any case, that end in .ogg, .wav or .mp3. For
        /// example, "sounds/Entrance/Door.OGG" passes, while "music/door.ogg" and
        /// "sounds/entrance/door" fail.
        /// </summary>
        private static bool IsPlayableSoundLocation(AssetLocation loc)
        {
            if (loc == null) return false;

            string path = loc.Path ?? "";
            if (path.Length == 0) return false;

            // Backslashes become forward slashes before the prefix check, so "sounds\x.ogg" still
            // matches.
            if (path.IndexOf('\\') >= 0)
            {
                path = path.Replace('\\', '/');
            }

            if (!path.StartsWith(SoundsPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string p = path.ToLowerInvariant();
            return p.EndsWith(".ogg", StringComparison.Ordinal)
                   || p.EndsWith(".wav", StringComparison.Ordinal)
                   || p.EndsWith(".mp3", StringComparison.Ordinal);
        }

        /// <summary>
        /// Re-marks which row is selected without rebuilding the rows, then restores the previous
        /// scroll offset instead of jumping back to the top.
        /// </summary>
        private void RefreshSelectionMarkersPreserveScroll()
        {
            if (configList == null || listScrollbar == null) return;

            float currentScroll = listScrollbar.CurrentYPosition;

            string selectedCode = entranceTabSelected
                ? (selectedEntranceSound ?? "")
                : (selectedAmbienceSound ?? "");

            for (int i = 0; i < currentItems.Count; i++)
            {
                ConfigItem item = currentItems[i];
                string itemCode = item.Code ?? "";
                // With an empty selection, rows whose code is empty are marked, which includes the
                // "None" row. Otherwise codes must match exactly, including case.
                bool isSelected = string.IsNullOrEmpty(selectedCode) ? string.IsNullOrEmpty(itemCode) : string.Equals(selectedCode, itemCode, StringComparison.Ordinal);
                item.Value = isSelected ? "Selected" : "";
            }

            configList.items = currentItems;
            configList.Refresh();

            listInnerBaseFixedY = configList.innerBounds.fixedY;

            // Only the total height changes here. The visible height set in ComposeDialog stays
            // the same.
            listScrollbar.SetNewTotalHeight((float)configList.innerBounds.fixedHeight);
            listScrollbar.CurrentYPosition = currentScroll;
            listScrollbar.TriggerChanged();
        }

        /// <summary>
        /// For example, with a base Y of 0 and a scroll value of 120, fixedY becomes -120, moving
        /// the rows up inside the clip. CalcWorldBounds then recomputes their screen positions.
        /// </summary>
        private void OnListScrollbarChanged(float value)
        {
            if (configList == null) return;

            configList.innerBounds.fixedY = listInnerBaseFixedY - value;
            configList.innerBounds.CalcWorldBounds();
        }

        /// <summary>
        /// Null entries are dropped, and the rest are sorted by their full string using ordinal
        /// order, so row order does not depend on the input order.
        /// </summary>
        private List<ConfigItem> BuildConfigItems(bool entranceTab)
        {
            IReadOnlyList<AssetLocation> soundsForTab = entranceTab ? entranceSounds : ambienceSounds;
            string selectedSoundCode = entranceTab
                ? (selectedEntranceSound ?? "")
                : (selectedAmbienceSound ?? "");

            List<AssetLocation> cleaned = soundsForTab
                .Where(l => l != null)
                .OrderBy(l => l.ToString(), StringComparer.Ordinal)
                .ToList();

            // The capacity counts one extra slot for the leading "None" row.
            List<ConfigItem> items = new List<ConfigItem>(cleaned.Count + 1);

            items.Add(new ConfigItem
            {
                Type = EnumItemType.Title,
                Key = Lang.Get("None"),
                Value = string.IsNullOrEmpty(selectedSoundCode) ? "Selected" : "",
                Code = ""
            });

            for (int i = 0; i < cleaned.Count; i++)
            {
                AssetLocation loc = cleaned[i];
                // Codes use the same ToString() form that selections store and that
                // TryLoadPreviewSound parses back.
                string code = loc.ToString() ?? "";
                string display = GetDisplayName(loc, entranceTab);

                items.Add(new ConfigItem
                {
                    Type = EnumItemType.Title,
                    Key = display,
                    Value = string.Equals(code, selectedSoundCode, StringComparison.Ordinal) ? "Selected" : "",
                    Code = code
                });
            }

            return items;
        }

        /// <summary>
        /// Strips the tab's prefix, or else the general "sounds/" prefix, then the extension. For
        /// example, "sounds/entrance/cave/drip.ogg" shows as "cave/drip" on the entrance tab and as
        /// "entrance/cave/drip" on the ambience tab.
        /// </summary>
        private static string GetDisplayName(AssetLocation loc, bool entranceTab)
        {
            string path = loc.Path ?? "";
            if (path.Length == 0)
            {
                return loc.ToString() ?? "";
            }

            string prefix = entranceTab ? EntrancePrefix : AmbiencePrefix;

            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(prefix.Length);
            }
            else if (path.StartsWith(SoundsPrefix, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(SoundsPrefix.Length);
            }

            int dotIndex = path.LastIndexOf('.');
            // Requiring dotIndex > 0 keeps a name that starts with a dot, such as ".ogg",
            // unchanged.
            if (dotIndex > 0)
            {
                path = path.Substring(0, dotIndex);
            }

            return path;
        }

        public override void OnGuiClosed()
        {
            // Stops the preview before base cleanup, so no sound keeps playing after the dialog
            // closes.
            StopPreviewSound();
            base.OnGuiClosed();
        }
    }
}
