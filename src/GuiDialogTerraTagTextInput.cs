/*
 * Provides the label editing dialog: a text area with an optional scrollbar, a font size dropdown,
 * a line colour picker, Cancel and Save, and buttons that cycle outline thickness, name visibility
 * and title-on-enter, plus optional edit-tool buttons that call actions supplied by the caller.
 * The constructor normalizes its arguments into the public fields, then ComposeDialog builds the
 * layout from those fields, so a rebuild keeps the current choices. Each edit is passed to
 * OnTextChanged, and Save passes text, font size, colour and name visibility to OnSave. When the
 * dialog closes, OnCloseCancel runs unless Save or one of the outline, title or edit-tool buttons
 * was used.
 */
using System;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace TerraTag
{
    public sealed class GuiDialogTerraTagTextInput : GuiDialogGeneric
    {
        /// <summary>
        /// Key passed to CreateCompo, and reused each time ComposeDialog rebuilds SingleComposer.
        /// </summary>
        private const string DialogComposerKey = "terratagtextinputdialog";

        /// <summary>
        /// Fixed Y of the text area, stored by ComposeDialog; OnNewScrollbarvalue offsets the text
        /// area from it. The bounds are created at Y 0, so this is 0.
        /// </summary>
        private double textareaFixedY;

        //Used by the calling code to receive updated text as it is typed
        public Action<string> OnTextChanged;

        //Called when the dialog is closed by any means other than Save.
        //Used to clean up temporary preview-only markers.
        public Action OnCloseCancel;

        //Called when the user clicks Save
        public Action<string, int,int, TerraTagLabel.NameVisibilityMode> OnSave;

        //Current font size selection
        public float FontSize;

        //Current line colour selection
        public int LineColor;

        //Legacy boolean retained for compatibility.
        public bool HideName;
        /// <summary>
        /// This start value is replaced in the constructor by the clamped startNameVisibility.
        /// </summary>
        public TerraTagLabel.NameVisibilityMode NameVisibility = TerraTagLabel.NameVisibilityMode.ShowEverywhere;
        public TerraTagLabel.OutlineThicknessMode OutlineThickness = TerraTagLabel.OutlineThicknessMode.Medium;
        public bool ShowTitleOnEnter = true;

        /// <summary>
        /// Set by OnButtonSave before TryClose so that OnGuiClosed can see that the close came from
        /// Save.
        /// </summary>
        protected bool didSave;
        protected TextAreaConfig textAreaConfig;

        /// <summary>
        /// Palette for the colour picker. The constructor ensures it has at least one entry, so the
        /// index clamps in this class always land on a valid element.
        /// </summary>
        private readonly int[] lineColors;

        private readonly bool showEditTools;
        private readonly Action onRedrawOutline;
        private readonly Action onToggleDotted;
        private readonly Action onToggleFill;
        private readonly Action<TerraTagLabel.NameVisibilityMode> onNameVisibilityChanged;
        private readonly Action<TerraTagLabel.OutlineThicknessMode> onOutlineThicknessChanged;
        private readonly Action<bool> onShowTitleOnEnterChanged;
        /// <summary>
        /// Set by the outline thickness, title, redraw, dotted and fill buttons, and it stops
        /// OnCloseCancel from running. The name visibility button does not set it.
        /// </summary>
        private bool didToolAction;

        public GuiDialogTerraTagTextInput(
            string DialogTitle,
            string text,
            ICoreClientAPI capi,
            TextAreaConfig textAreaConfig,
            int[] lineColors,
            int startLineColor,
            bool showEditTools = false,
            Action onRedrawOutline = null,
            Action onToggleDotted = null,
            Action onToggleFill = null,
            Action<TerraTagLabel.NameVisibilityMode> onNameVisibilityChanged = null,
            TerraTagLabel.NameVisibilityMode startNameVisibility = TerraTagLabel.NameVisibilityMode.ShowEverywhere,
            TerraTagLabel.OutlineThicknessMode startOutlineThickness = TerraTagLabel.OutlineThicknessMode.Medium,
            Action<TerraTagLabel.OutlineThicknessMode> onOutlineThicknessChanged = null,
            bool startShowTitleOnEnter = true,
            Action<bool> onShowTitleOnEnterChanged = null) : base(DialogTitle, capi)
        {
            // A null config is replaced with a default TextAreaConfig, so the code below can read
            // it without null checks.
            if (textAreaConfig == null)
            {
                textAreaConfig = new TextAreaConfig();
            }

            // A missing or empty palette becomes a one-entry palette that holds the start colour,
            // so lookups at index 0 succeed.
            if (lineColors == null || lineColors.Length == 0)
            {
                lineColors = new int[] { startLineColor };
            }

            // Sets the minimum height to two 40-pixel lines (80). A smaller MaxHeight is raised to
            // 80 on the config object that was passed in.
            int lineHeight = 40;
            int minAllowedHeight = lineHeight * 2;
            if (textAreaConfig.MaxHeight < minAllowedHeight)
            {
                textAreaConfig.MaxHeight = minAllowedHeight;
            }

            this.textAreaConfig = textAreaConfig;
            this.lineColors = lineColors;

            this.showEditTools = showEditTools;
            this.onRedrawOutline = onRedrawOutline;
            this.onToggleDotted = onToggleDotted;
            this.onToggleFill = onToggleFill;
            this.onNameVisibilityChanged = onNameVisibilityChanged;
            this.onOutlineThicknessChanged = onOutlineThicknessChanged;
            this.onShowTitleOnEnterChanged = onShowTitleOnEnterChanged;

            // FontSize may be 0 or negative here; ComposeDialog falls back to another size in that
            // case.
            FontSize = textAreaConfig.FontSize;

            // A start colour that is not in the palette falls back to the first entry. For
            // example, palette {A, B} with start C gives index -1, which becomes 0, so LineColor
            // is A.
            int idx = Array.IndexOf(lineColors, startLineColor);
            if (idx < 0) idx = 0;
            LineColor = lineColors[idx];

            // Values above 2 reset to mode 0. HideName is then derived from the clamped mode.
            byte nvMode = (byte)startNameVisibility;
            if (nvMode > 2) nvMode = 0;
            NameVisibility = (TerraTagLabel.NameVisibilityMode)nvMode;
            HideName = NameVisibility == TerraTagLabel.NameVisibilityMode.HideEverywhere;

            // Outline thickness values above 3 reset to mode 0.
            byte otMode = (byte)startOutlineThickness;
            if (otMode > 3) otMode = 0;
            OutlineThickness = (TerraTagLabel.OutlineThicknessMode)otMode;
            ShowTitleOnEnter = startShowTitleOnEnter;
            // Null text becomes "", so the Length check in ComposeDialog cannot fail.
            ComposeDialog(text ?? "");
        }


        /// <summary>
        /// Builds the whole composer from the current fields, then restores the text and the colour
        /// selection. It is called by the constructor and again by RecomposeDialogPreservingText.
        /// </summary>
        private void ComposeDialog(string text)
        {
            int idx = Array.IndexOf(lineColors, LineColor);
            if (idx < 0) idx = 0;

            // The font size falls back in this order: FontSize, then the config size, then 18.
            // This keeps a zero or negative size off the text area.
            float fontSize = FontSize;
            if (fontSize <= 0f)
            {
                fontSize = textAreaConfig.FontSize;
                if (fontSize <= 0f)
                {
                    fontSize = 18f;
                }
            }

            // The text area sits at the origin of its own parent. That parent is placed 30 units
            // down, and the scrollbar goes 3 units to the right of the text area's width.
            ElementBounds textAreaBounds = ElementBounds.Fixed(
                0.0,
                0.0,
                textAreaConfig.MaxWidth + 4,
                textAreaConfig.MaxHeight - 2
            );
            textareaFixedY = textAreaBounds.fixedY;

            ElementBounds textAreaWithScrollBarArea = textAreaBounds.ForkBoundingParent().WithFixedPosition(0.0, 30.0);
            ElementBounds scrollbarBounds = textAreaWithScrollBarArea.CopyOffsetedSibling(textAreaBounds.fixedWidth + 3.0, 0.0, 0.0, 0.0).WithFixedWidth(20.0);

            // Cancel (left), the font size dropdown (centre) and Save (right) share one row, 10
            // units below the text area.
            ElementBounds buttonCancelBounds = ElementBounds.FixedSize(0.0, 0.0)
                .FixedUnder(textAreaWithScrollBarArea, 10.0)
                .WithAlignment(EnumDialogArea.LeftFixed)
                .WithFixedPadding(8.0, 2.0)
                .WithFixedAlignmentOffset(-1.0, 0.0);

            ElementBounds fontSizeDropdownBounds = ElementBounds.FixedSize(45.0, 22.0)
                .FixedUnder(textAreaWithScrollBarArea, 10.0)
                .WithAlignment(EnumDialogArea.CenterFixed)
                .WithFixedAlignmentOffset(3.0, 0.0);

            ElementBounds buttonSaveBounds = ElementBounds.FixedSize(0.0, 0.0)
                .FixedUnder(textAreaWithScrollBarArea, 10.0)
                .WithAlignment(EnumDialogArea.RightFixed)
                .WithFixedPadding(8.0, 2.0);

            // Y of the colour picker row: text area height (MaxHeight - 2), plus the 30 offset, a
            // 10 gap, the 22-unit button row and another 10 gap. For example, MaxHeight 80 gives
            // 78 + 30 + 10 + 22 + 10 = 150.
            double row1Y = textAreaConfig.MaxHeight - 2.0 + 30.0 + 10.0 + 22.0 + 10.0;
            double colorPickerWidth = 180;
            // Centres the 180-wide picker in the panel width MaxWidth + 32. For example, MaxWidth
            // 300 gives (332 - 180) / 2 = 76.
            double colorLeft = (textAreaConfig.MaxWidth + 32f - colorPickerWidth) * 0.5f;
            ElementBounds lineColorBounds = ElementBounds
                .Fixed(colorLeft, row1Y + 2.0, 22, 22)
                .WithAlignment(EnumDialogArea.LeftFixed)
                .WithFixedAlignmentOffset(-1, 0)
            ;


            double row3Y = row1Y + 22.0 + 90.0;
            // Each edit-tool button appears only when showEditTools is on and its callback is not
            // null. The row layout below changes depending on whether any of them is present.
            bool hasRedrawButton = showEditTools && onRedrawOutline != null;
            bool hasSwapDottedButton = showEditTools && onToggleDotted != null;
            bool hasFillToggleButton = showEditTools && onToggleFill != null;
            bool hasCompactEditToolsRow = hasRedrawButton || hasFillToggleButton || hasSwapDottedButton;

            double panelContentWidth = textAreaConfig.MaxWidth + 32.0;
            double paddingX = 8.0;
            double editGap = 10.0;
            // Splits the panel into two columns with 8 units of padding and a 10 gap. For example,
            // MaxWidth 300 gives (332 - 16 - 10) / 2 = 153 per column, and the right column starts
            // at 8 + 153 + 10 = 171.
            double compactEditWidth = (panelContentWidth - (paddingX * 2.0) - editGap) * 0.5;
            double leftColumnX = paddingX;
            double rightColumnX = paddingX + compactEditWidth + editGap;
            // With edit tools, row2 sits 32 above row3 and name visibility shares row4 with the
            // fill button. Without them, row2 follows the colour row and name visibility sits 32
            // below row2. For example, row1Y 150 gives row2Y 230 with tools (row3Y 262) and 182
            // without.
            double row2Y = hasCompactEditToolsRow ? row3Y - 22.0 - 10.0 : row1Y + 22.0 + 10.0;
            double row4Y = row3Y + 22.0 + 10.0;

            double nameVisibilityRowY = hasCompactEditToolsRow ? row4Y : row2Y + 22.0 + 10.0;

            ElementBounds outlineThicknessBounds = ElementBounds
                .Fixed(leftColumnX, row2Y, compactEditWidth, 22.0)
                .WithAlignment(EnumDialogArea.LeftFixed)
                .WithFixedAlignmentOffset(-1.0, 0.0);

            ElementBounds showTitleOnEnterBounds = ElementBounds
                .Fixed(rightColumnX, row2Y, compactEditWidth, 22.0)
                .WithAlignment(EnumDialogArea.LeftFixed)
                .WithFixedAlignmentOffset(-1.0, 0.0);

            ElementBounds redrawBounds = ElementBounds
                .Fixed(leftColumnX, row3Y, compactEditWidth, 22.0)
                .WithAlignment(EnumDialogArea.LeftFixed)
                .WithFixedAlignmentOffset(-1.0, 0.0);

            ElementBounds swapDottedBounds = ElementBounds
                .Fixed(rightColumnX, row3Y, compactEditWidth, 22.0)
                .WithAlignment(EnumDialogArea.LeftFixed)
                .WithFixedAlignmentOffset(-1.0, 0.0);

            ElementBounds fillToggleBounds = ElementBounds
                .Fixed(leftColumnX, row4Y, compactEditWidth, 22.0)
                .WithAlignment(EnumDialogArea.LeftFixed)
                .WithFixedAlignmentOffset(-1.0, 0.0);

            ElementBounds nameVisibilityBounds = ElementBounds
                .Fixed(rightColumnX, nameVisibilityRowY, compactEditWidth, 22.0)
                .WithAlignment(EnumDialogArea.LeftFixed)
                .WithFixedAlignmentOffset(-1.0, 0.0);

            // Dialog height is the larger of 220 and the last row's bottom + 10 + 1. Continuing
            // the example: with tools, row4Y 294 gives 327; without them, the name row at 214
            // gives 247.
            double dialogMinHeight = 220.0;
            double dialogNeededHeight = (hasCompactEditToolsRow ? row4Y + 22.0 + 10.0 : nameVisibilityRowY + 22.0 + 10.0);
            if (dialogNeededHeight + 1.0 > dialogMinHeight)
            {
                dialogMinHeight = dialogNeededHeight + 1.0;
            }

            ElementBounds dialogBounds = ElementBounds.FixedSize(textAreaConfig.MaxWidth + 32, dialogMinHeight)
                .WithFixedPadding(GuiStyle.ElementToDialogPadding);

            // Anchors the dialog to the middle of the screen's right edge, pulled inward by the
            // standard screen padding.
            ElementBounds bgBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.RightMiddle)
                .WithFixedAlignmentOffset(-GuiStyle.DialogToScreenPadding, 0.0);

            CairoFont inputFont = CairoFont.TextInput()
                .WithFontSize(fontSize)
                .WithFont(textAreaConfig.FontName);

            if (textAreaConfig.BoldFont)
            {
                inputFont.WithWeight(FontWeight.Bold);
            }

            inputFont.LineHeightMultiplier = 0.9;

            // If the current rounded size is not one of the preset options, it is added to the
            // end. This lets IndexOf find a selected entry for the dropdown; for example, size
            // 22.4 adds "22".
            string[] fontSizeValues = new string[]
            {
                "14",
                "18",
                "20",
                "24",
                "28",
                "32",
                "36",
                "40"
            };

            string currentFontSizeText = ((int)Math.Round(fontSize)).ToString();
            if (!fontSizeValues.Contains(currentFontSizeText))
            {
                fontSizeValues = fontSizeValues.Append(currentFontSizeText).ToArray();
            }

            // Replaces SingleComposer with a new composition under the same key. The text area is
            // clipped to its parent bounds, and the scrollbar and edit-tool buttons are added only
            // when their conditions hold. The title button's label is read here, which is why
            // toggling it calls for a rebuild.
            SingleComposer = capi.Gui
                .CreateCompo(DialogComposerKey, bgBounds)
                .AddShadedDialogBG(dialogBounds)
                .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
                .BeginChildElements(dialogBounds)
                .BeginClip(textAreaWithScrollBarArea)
                .AddTextArea(textAreaBounds, OnTextAreaChanged, inputFont, "text")
                .EndClip()
                .AddIf(textAreaConfig.WithScrollbar)
                .AddVerticalScrollbar(OnNewScrollbarvalue, scrollbarBounds, "scrollbar")
                .EndIf()

                .AddSmallButton(
                    Lang.Get("Cancel"),
                    new ActionConsumable(OnButtonCancel),
                    buttonCancelBounds,
                    EnumButtonStyle.Normal
                )

                .AddDropDown(
                    fontSizeValues,
                    fontSizeValues,
                    fontSizeValues.IndexOf(currentFontSizeText),
                    onfontsizechanged,
                    fontSizeDropdownBounds
                )

                .AddSmallButton(
                    Lang.Get("Save"),
                    new ActionConsumable(OnButtonSave),
                    buttonSaveBounds,
                    EnumButtonStyle.Normal
                )


                .AddColorListPicker(
                    lineColors,
                    onLineColorChanged,
                    lineColorBounds,
                    (int) colorPickerWidth,
                    "linecolor"
                )

                .AddSmallButton(
                    Lang.Get("Outline thickness"),
                    new ActionConsumable(OnButtonCycleOutlineThickness),
                    outlineThicknessBounds,
                    EnumButtonStyle.Normal
                )

                .AddSmallButton(
                    GetShowTitleOnEnterButtonText(),
                    new ActionConsumable(OnButtonToggleShowTitleOnEnter),
                    showTitleOnEnterBounds,
                    EnumButtonStyle.Normal
                )


                .AddSmallButton(
                    Lang.Get("Name visibility"),
                    new ActionConsumable(OnButtonToggleHideName),
                    nameVisibilityBounds,
                    EnumButtonStyle.Normal
                )

                .AddIf(hasRedrawButton)
                .AddSmallButton(
                    Lang.Get("Redraw"),
                    new ActionConsumable(OnButtonRedrawOutline),
                    redrawBounds,
                    EnumButtonStyle.Normal
                )
                .EndIf()

                .AddIf(hasFillToggleButton)
                .AddSmallButton(
                    Lang.Get("Hide Area"),
                    new ActionConsumable(OnButtonToggleFill),
                    fillToggleBounds,
                    EnumButtonStyle.Normal
                )
                .EndIf()

                .AddIf(hasSwapDottedButton)
                .AddSmallButton(
                    Lang.Get("Swap Outline"),
                    new ActionConsumable(OnButtonToggleDotted),
                    swapDottedBounds,
                    EnumButtonStyle.Normal
                )
                .EndIf()

                .EndChildElements()
                .Compose(true);

            // The text area's maximum height is MaxHeight times RuntimeEnv.GUIScale. For example,
            // 80 at scale 1.5 gives 120.
            SingleComposer.GetTextArea("text")
                .SetMaxHeight((int)(textAreaConfig.MaxHeight * RuntimeEnv.GUIScale));

            if (textAreaConfig.WithScrollbar)
            {
                // The visible height and the total height both start at the text area height, so
                // there is nothing to scroll yet. OnTextAreaChanged updates the total as the
                // content grows.
                SingleComposer.GetScrollbar("scrollbar")
                    .SetHeights(
                        (float)textAreaBounds.fixedHeight,
                        (float)textAreaBounds.fixedHeight
                    );
            }

            if (text.Length > 0)
            {
                SingleComposer.GetTextArea("text")
                    .SetValue(text, true);
            }

            // Selects the colour picker entry that matches LineColor, or the first entry if
            // LineColor is not in the palette.
            SingleComposer.ColorListPickerSetValue("linecolor", idx);
        }

        /// <summary>
        /// The label offers the opposite of the current setting, so "Don't show title" appears
        /// while ShowTitleOnEnter is true.
        /// </summary>
        private string GetShowTitleOnEnterButtonText()
        {
            return ShowTitleOnEnter ? "Don't show title" : "Show title";
        }

        /// <summary>
        /// Rebuilds the dialog and keeps the typed text. If reading the text fails, the dialog is
        /// rebuilt with empty text, and a failed focus call is ignored.
        /// </summary>
        private void RecomposeDialogPreservingText()
        {
            string existingText = "";
            try
            {
                existingText = SingleComposer.GetTextArea("text").GetText() ?? "";
            }
            catch
            {
                existingText = "";
            }

            ComposeDialog(existingText);

            try
            {
                SingleComposer.FocusElement(SingleComposer.GetTextArea("text").TabIndex);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// The dropdown code is parsed to an int (0 if it is not numeric) and stored in FontSize.
        /// The text area then gets a font with that size, its max height is set again, and its text
        /// is set again so it is laid out with the new size.
        /// </summary>
        private void onfontsizechanged(string code, bool selected)
        {
            GuiElementTextArea textArea = SingleComposer.GetTextArea("text");
            string text = textArea.GetText();

            textArea.SetFont(textArea.Font.Clone().WithFontSize(FontSize = StringUtil.ToInt(code, 0)));
            textArea.Font.WithFontSize(FontSize = StringUtil.ToInt(code, 0));
            textArea.SetMaxHeight((int)(textAreaConfig.MaxHeight * RuntimeEnv.GUIScale));
            textArea.SetValue(text, true);
        }

        /// <summary>
        /// Clamps the picker index into the palette range before reading the colour.
        /// </summary>
        private void onLineColorChanged(int index)
        {
            if (index < 0) index = 0;
            if (index >= lineColors.Length) index = lineColors.Length - 1;

            LineColor = lineColors[index];
        }

        /// <summary>
        /// Puts keyboard focus in the text area as soon as the dialog opens.
        /// </summary>
        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            SingleComposer.FocusElement(SingleComposer.GetTextArea("text").TabIndex);
        }

        /// <summary>
        /// After each edit, the scrollbar's total height is set to the text area's current height
        /// so the scroll range follows the content. The caller then receives the full text.
        /// </summary>
        private void OnTextAreaChanged(string value)
        {
            GuiElementTextArea textArea = SingleComposer.GetTextArea("text");

            if (textAreaConfig.WithScrollbar)
            {
                SingleComposer.GetScrollbar("scrollbar")
                    .SetNewTotalHeight((float)textArea.Bounds.fixedHeight);
            }

            OnTextChanged?.Invoke(textArea.GetText());
        }

        /// <summary>
        /// Moves the text area up by the scroll value: fixedY = 3 + textareaFixedY - value, so a
        /// value of 40 gives -37. CalcWorldBounds applies the new position.
        /// </summary>
        private void OnNewScrollbarvalue(float value)
        {
            GuiElementTextArea textArea = SingleComposer.GetTextArea("text");
            textArea.Bounds.fixedY = 3.0 + textareaFixedY - value;
            textArea.Bounds.CalcWorldBounds();
        }

        /// <summary>
        /// Closing from the title bar goes through Cancel, so the same OnCloseCancel rule applies.
        /// </summary>
        private void OnTitleBarClose()
        {
            OnButtonCancel();
        }

        /// <summary>
        /// FontSize is truncated to an int, so 18.7 is saved as 18. Outline thickness and the title
        /// setting are not passed here; they reach the caller through their own callbacks.
        /// </summary>
        private bool OnButtonSave()
        {
            string text = SingleComposer.GetTextArea("text").GetText();

            OnSave?.Invoke(text, (int)FontSize, LineColor, NameVisibility);
            didSave = true;
            TryClose();
            return true;
        }

        /// <summary>
        /// Only closes the dialog; OnGuiClosed decides whether OnCloseCancel runs.
        /// </summary>
        private bool OnButtonCancel()
        {
            TryClose();
            return true;
        }

        /// <summary>
        /// Cycles ShowEverywhere, then HideOnMinimapOnly, then HideEverywhere, then back to
        /// ShowEverywhere; any other value goes to ShowEverywhere. Exceptions from the callback are
        /// swallowed.
        /// </summary>
        private bool OnButtonToggleHideName()
        {
            switch (NameVisibility)
            {
                case TerraTagLabel.NameVisibilityMode.ShowEverywhere:
                    NameVisibility = TerraTagLabel.NameVisibilityMode.HideOnMinimapOnly;
                    break;
                case TerraTagLabel.NameVisibilityMode.HideOnMinimapOnly:
                    NameVisibility = TerraTagLabel.NameVisibilityMode.HideEverywhere;
                    break;
                default:
                    NameVisibility = TerraTagLabel.NameVisibilityMode.ShowEverywhere;
                    break;
            }

            HideName = NameVisibility == TerraTagLabel.NameVisibilityMode.HideEverywhere;

            try { onNameVisibilityChanged?.Invoke(NameVisibility); } catch { }
            return true;
        } 

        /// <summary>
        /// TerraTagLabel.NextOutlineThickness picks the next mode; exceptions from the callback are
        /// swallowed.
        /// </summary>
        private bool OnButtonCycleOutlineThickness()
        {
            didToolAction = true;
            OutlineThickness = TerraTagLabel.NextOutlineThickness(OutlineThickness);
            try { onOutlineThicknessChanged?.Invoke(OutlineThickness); } catch { }
            return true;
        }

        /// <summary>
        /// After the caller is notified, the dialog is rebuilt so the button label matches the new
        /// value.
        /// </summary>
        private bool OnButtonToggleShowTitleOnEnter()
        {
            didToolAction = true;
            ShowTitleOnEnter = !ShowTitleOnEnter;
            try { onShowTitleOnEnterChanged?.Invoke(ShowTitleOnEnter); } catch { }
            RecomposeDialogPreservingText();
            return true;
        }

        /// <summary>
        /// Marks a tool action first, so the close below does not trigger OnCloseCancel.
        /// </summary>
        private bool OnButtonRedrawOutline()
        {
            didToolAction = true;
            try { onRedrawOutline?.Invoke(); } catch { }
            // Close the dialog immediately so the outline can be redrawn in the world behind it.
            TryClose();
            return true;
        }

        /// <summary>
        /// The dialog stays open after toggling.
        /// </summary>
        private bool OnButtonToggleDotted()
        {
            didToolAction = true;
            try { onToggleDotted?.Invoke(); } catch { }
            return true;
        }

        /// <summary>
        /// The dialog stays open after toggling.
        /// </summary>
        private bool OnButtonToggleFill()
        {
            didToolAction = true;
            try { onToggleFill?.Invoke(); } catch { }
            return true;
        }

        /// <summary>
        /// Runs OnCloseCancel, if needed, before the base class handles the close.
        /// </summary>
        public override void OnGuiClosed()
        {
            // The preview marker should only remain when the user explicitly saves.
            if (!didSave && !didToolAction)
            {
                OnCloseCancel?.Invoke();
            }

            base.OnGuiClosed();
        }
    }
}
