/*
 * A small popup menu, placed at a given screen position, with a title bar and three stacked
 * buttons: Edit, Sounds and Delete. Each constructor cleans the title, stores the callbacks (a
 * null one becomes a no-op), records the position and builds the layout at once. A button click
 * runs its callback, discards any exception it throws, then closes the menu. The five-argument
 * constructor leaves the Sounds callback as its default no-op.
 */
using System;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace TerraTag
{
    public sealed class GuiDialogTerraTagContextMenu : GuiDialogGeneric
    {
        private const string DefaultTitle = "TerraTag";
        /// <summary>
        /// Longer titles are cut to this many characters, not wrapped.
        /// </summary>
        private const int MaxTitleLength = 80;

        private readonly Action onEdit;
        private readonly Action onDelete;
        private readonly double screenX;
        private readonly double screenY;

        public override double DrawOrder => 0.21;

        public GuiDialogTerraTagContextMenu(
            ICoreClientAPI capi,
            double screenX,
            double screenY,
            Action onEdit,
            Action onDelete) : this(capi, screenX, screenY, onEdit, onDelete, DefaultTitle)
        {
        }

        /// <summary>
        /// This initializer runs before every constructor body, so a constructor that never assigns
        /// onSounds keeps this no-op.
        /// </summary>
        private readonly Action onSounds = () => { };

        public GuiDialogTerraTagContextMenu(
            ICoreClientAPI capi,
            double screenX,
            double screenY,
            Action onEdit,
            Action onDelete,
            string title) : base(SanitizeTitle(title), capi)
        {
            // Null callbacks are replaced here so the click handlers can call them without
            // checking for null.
            this.onEdit = onEdit ?? (() => { });
            this.onDelete = onDelete ?? (() => { });
            this.screenX = screenX;
            this.screenY = screenY;
            ComposeDialog();
        }

        public GuiDialogTerraTagContextMenu(
            ICoreClientAPI capi,
            double screenX,
            double screenY,
            Action onEdit,
            Action onSounds,
            Action onDelete,
            string title) : base(SanitizeTitle(title), capi)
        {
            this.onEdit = onEdit ?? (() => { });
            this.onDelete = onDelete ?? (() => { });
            this.onSounds = onSounds ?? (() => { });
            this.screenX = screenX;
            this.screenY = screenY;
            ComposeDialog();
        }

        /// <summary>
        /// Trims first, then turns each CR and LF into a space, so "  A\r\nB " becomes "A  B". Null
        /// or blank input falls back to DefaultTitle. The 80-character cut comes last.
        /// </summary>
        private static string SanitizeTitle(string title)
        {
            string value = (title ?? "").Trim();
            if (value.IndexOf('\r') >= 0) value = value.Replace("\r", " ");
            if (value.IndexOf('\n') >= 0) value = value.Replace("\n", " ");
            if (string.IsNullOrEmpty(value)) value = DefaultTitle;
            if (value.Length > MaxTitleLength) value = value.Substring(0, MaxTitleLength);
            return value;
        }

        // Layout (mouse-anchored): title + 3 small buttons.
        private void ComposeDialog()
        {
            // Rows start at Y 40, 94 and 148, 44 high each, so the last ends at 192, inside the
            // 202 height. A width of 240 at X 10 leaves a 10-unit margin on both sides.
            double dialogWidth = 260;
            double dialogHeight = 202;
            double contentWidth = dialogWidth - 20;
            double rowHeight = 44;
            double rowX = 10;
            double titleHeight = 30;

            double row1Y = titleHeight + 10;
            double row2Y = row1Y + rowHeight + 10;
            double row3Y = row2Y + rowHeight + 10;

            ElementBounds dialogBounds = ElementBounds.FixedSize(dialogWidth, dialogHeight)
                .WithFixedPadding(GuiStyle.ElementToDialogPadding);
            // Left-top alignment with a fixed offset puts the menu's top-left corner at screenX,
            // screenY.
            ElementBounds bounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.LeftTop)
                .WithFixedAlignmentOffset(screenX, screenY);

            ElementBounds editButtonBounds = ElementBounds.Fixed(rowX, row1Y, contentWidth, rowHeight);
            ElementBounds soundsButtonBounds = ElementBounds.Fixed(rowX, row2Y, contentWidth, rowHeight);
            ElementBounds deleteButtonBounds = ElementBounds.Fixed(rowX, row3Y, contentWidth, rowHeight);

            SingleComposer = capi.Gui.CreateCompo("terratagcontextmenu", bounds)
                .AddShadedDialogBG(dialogBounds)
                .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
                .BeginChildElements(dialogBounds)
                    .AddSmallButton(Lang.Get("Edit"), new ActionConsumable(OnEditClicked), editButtonBounds, EnumButtonStyle.Normal)
                    .AddSmallButton(Lang.Get("Sounds"), new ActionConsumable(OnSoundsClicked), soundsButtonBounds, EnumButtonStyle.Normal)
                    .AddSmallButton(Lang.Get("Delete"), new ActionConsumable(OnDeleteClicked), deleteButtonBounds, EnumButtonStyle.Normal)
                .EndChildElements()
                .Compose(true);
        }

        private void OnTitleBarClose()
        {
            TryClose();
        }

        private bool OnEditClicked()
        {
            // A throwing callback is discarded so the menu still closes. Returning true marks the
            // click as handled.
            try { onEdit(); } catch { }
            TryClose();
            return true;
        }

        private bool OnSoundsClicked()
        {
            // Calls the no-op default unless the seven-argument constructor supplied a callback.
            try { onSounds(); } catch { }
            TryClose();
            return true;
        }

        private bool OnDeleteClicked()
        {
            // Delete works the same way as the other buttons: it runs once, and any exception it
            // throws is not passed on.
            try { onDelete(); } catch { }
            TryClose();
            return true;
        }
    }
}
