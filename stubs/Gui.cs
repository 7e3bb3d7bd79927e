// Stand-in for the Vintage Story game: dialogs, composer, layout bounds and GUI elements (Vintagestory.API.Client) that TerraTag calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public enum EnumDialogArea { None, LeftTop, LeftFixed, CenterMiddle, CenterFixed, RightTop, RightMiddle, RightFixed }

    public enum EnumDialogType { Dialog, HUD }

    public enum EnumButtonStyle { Normal }

    public enum EnumMouseButton { Left = 0, Right = 2, None = 255 }

    public enum EnumItemType { Title }

    public delegate void SelectionChangedDelegate(string code, bool selected);

    public delegate void ConfigItemClickDelegate(int index, int indexWithoutTitles);

    public class MouseEvent
    {
        public int X, Y;
        public EnumMouseButton Button;
        public bool Handled;
        public MouseEvent(int x, int y, EnumMouseButton button) { X = x; Y = y; Button = button; }
    }

    public class MouseWheelEventArgs
    {
        public int delta;
        public bool IsHandled { get; private set; }
        public void SetHandled(bool value = true) => IsHandled = value;
    }

    public static class GuiStyle
    {
        public const double ElementToDialogPadding = 20;
        public const double DialogToScreenPadding = 10;
    }

    public class CairoFont
    {
        public string Fontname = "sans-serif";
        public double UnscaledFontsize = 14;
        public FontWeight FontWeight = FontWeight.Normal;
        public double LineHeightMultiplier = 1;

        public static CairoFont WhiteDetailText() => new CairoFont();
        public static CairoFont TextInput() => new CairoFont { UnscaledFontsize = 18 };
        public CairoFont WithFontSize(float size) { UnscaledFontsize = size; return this; }
        public CairoFont WithFont(string fontname) { if (fontname != null) Fontname = fontname; return this; }
        public CairoFont WithWeight(FontWeight weight) { FontWeight = weight; return this; }
        public CairoFont Clone() => (CairoFont)MemberwiseClone();

        public double TextWidth(string text)
        {
            using var surface = new ImageSurface(Format.Argb32, 1, 1);
            using var ctx = new Context(surface);
            ctx.SelectFontFace(Fontname, FontSlant.Normal, FontWeight);
            ctx.SetFontSize(UnscaledFontsize * Vintagestory.API.Config.RuntimeEnv.GUIScale);
            return ctx.TextExtents(text ?? "").XAdvance;
        }
    }

    // Plain layout: fixed position and size, padding, alignment within the parent (or the screen), auto-size to children.
    public class ElementBounds
    {
        /// <summary>
        /// Bounds without a parent are placed within this fixed 1280 by 800 area, whereas the game
        /// uses the actual window size.
        /// </summary>
        public const double ScreenWidth = 1280, ScreenHeight = 800;

        public ElementBounds ParentBounds;
        public List<ElementBounds> ChildBounds = new List<ElementBounds>();
        public EnumDialogArea Alignment;
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPaddingX, fixedPaddingY, fixedAlignmentOffsetX, fixedAlignmentOffsetY;
        public bool SizeToChildren;
        public bool FullWidth;
        public double absX, absY;

        /// <summary>
        /// Sizes and absolute positions here are the fixed values unscaled, whereas the game
        /// multiplies fixed positions and sizes by its GUI scale. CairoFont.TextWidth does scale by
        /// GUIScale, so a button auto-sized from its text and the layout around it use different
        /// units once the scale is not 1.
        /// </summary>
        public double OuterWidth => fixedWidth + 2 * fixedPaddingX;
        public double OuterHeight => fixedHeight + 2 * fixedPaddingY;
        public double InnerWidth => fixedWidth;
        public double InnerHeight => fixedHeight;
        public double absInnerX => absX + fixedPaddingX;
        public double absInnerY => absY + fixedPaddingY;
        public double renderX => absX;
        public double renderY => absY;

        public static ElementBounds Fixed(double x, double y, double width, double height) => new ElementBounds { fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };
        public static ElementBounds FixedSize(double width, double height) => Fixed(0, 0, width, height);

        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        public ElementBounds WithFixedPadding(double padding) => WithFixedPadding(padding, padding);
        public ElementBounds WithFixedPadding(double x, double y) { fixedPaddingX = x; fixedPaddingY = y; return this; }
        public ElementBounds WithFixedAlignmentOffset(double x, double y) { fixedAlignmentOffsetX = x; fixedAlignmentOffsetY = y; return this; }
        public ElementBounds WithFixedPosition(double x, double y) { fixedX = x; fixedY = y; return this; }
        public ElementBounds WithFixedWidth(double width) { fixedWidth = width; return this; }
        public ElementBounds FixedUnder(ElementBounds bounds, double spacing = 0) { fixedY = bounds.fixedY + bounds.OuterHeight + spacing; return this; }

        public ElementBounds WithParent(ElementBounds parent)
        {
            ParentBounds?.ChildBounds.Remove(this);
            ParentBounds = parent;
            parent?.ChildBounds.Add(this);
            return this;
        }

        public ElementBounds ForkBoundingParent()
        {
            var parent = Fixed(0, 0, fixedX + OuterWidth, fixedY + OuterHeight);
            WithParent(parent);
            return parent;
        }

        public ElementBounds CopyOffsetedSibling(double dx, double dy, double dwidth, double dheight)
        {
            var copy = (ElementBounds)MemberwiseClone();
            copy.ChildBounds = new List<ElementBounds>();
            copy.fixedX += dx; copy.fixedY += dy; copy.fixedWidth += dwidth; copy.fixedHeight += dheight;
            copy.ParentBounds = null;
            return copy.WithParent(ParentBounds);
        }

        public bool PointInside(double x, double y) => x >= absX && x < absX + OuterWidth && y >= absY && y < absY + OuterHeight;

        public void CalcWorldBounds()
        {
            if (SizeToChildren)
            {
                fixedWidth = ChildBounds.Where(c => !c.FullWidth).Select(c => c.fixedX + c.OuterWidth).DefaultIfEmpty(0).Max();
                fixedHeight = ChildBounds.Select(c => c.fixedY + c.OuterHeight).DefaultIfEmpty(0).Max();
            }
            if (FullWidth && ParentBounds != null) fixedWidth = ParentBounds.InnerWidth;

            double parentW = ParentBounds?.InnerWidth ?? ScreenWidth, parentH = ParentBounds?.InnerHeight ?? ScreenHeight;
            string area = Alignment.ToString();
            double baseX = area.StartsWith("Center") ? (parentW - OuterWidth) / 2 : area.StartsWith("Right") ? parentW - OuterWidth : 0;
            double baseY = area.EndsWith("Middle") ? (parentH - OuterHeight) / 2 : area.EndsWith("Bottom") ? parentH - OuterHeight : 0;
            absX = (ParentBounds?.absInnerX ?? 0) + baseX + fixedX + fixedAlignmentOffsetX;
            absY = (ParentBounds?.absInnerY ?? 0) + baseY + fixedY + fixedAlignmentOffsetY;

            foreach (var child in ChildBounds.ToArray()) child.CalcWorldBounds();
        }
    }

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new ElementBounds { SizeToChildren = true };
    }

    public abstract class GuiElement
    {
        public ICoreClientAPI Api;
        public ElementBounds Bounds;
        public int TabIndex;

        protected GuiElement(ICoreClientAPI capi, ElementBounds bounds) { Api = capi; Bounds = bounds; }

        // The text the element shows: printed when its dialog opens and matched by the host's `click TEXT`.
        public virtual string Text => "";

        // Where each shown text can be clicked (screen pixels).
        public virtual IEnumerable<(string text, double x, double y)> ClickTargets()
        {
            if (Text.Length > 0) yield return (Text, Bounds.absX + Bounds.OuterWidth / 2, Bounds.absY + Bounds.OuterHeight / 2);
        }

        public virtual bool IsPositionInside(int x, int y) => Bounds.PointInside(x, y);
        public virtual void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { }
        public virtual void OnMouseUp(ICoreClientAPI api, MouseEvent args) { }
        public virtual void OnMouseMove(ICoreClientAPI api, MouseEvent args) { }
        public virtual void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args) { }
        public virtual void RenderInteractiveElements(float deltaTime) { }

        // Plain drawing for a captured frame: a box with the element's text.
        public virtual void Draw(Context ctx)
        {
            ctx.Rectangle(Bounds.absX + 0.5, Bounds.absY + 0.5, Bounds.OuterWidth - 1, Bounds.OuterHeight - 1);
            ctx.SetSourceRGBA(0.25, 0.2, 0.15, 0.9);
            ctx.FillPreserve();
            ctx.SetSourceRGBA(0.8, 0.75, 0.6, 1);
            ctx.LineWidth = 1;
            ctx.Stroke();
            DrawText(ctx, Text, Bounds.absX + 4, Bounds.absY + Bounds.OuterHeight / 2 + 5);
        }

        protected static void DrawText(Context ctx, string text, double x, double y)
        {
            if (string.IsNullOrEmpty(text)) return;
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(14);
            ctx.SetSourceRGBA(1, 1, 1, 1);
            ctx.MoveTo(x, y);
            ctx.ShowText(text);
        }
    }

    public class GuiElementStatic : GuiElement
    {
        private readonly double brightness;
        public GuiElementStatic(ICoreClientAPI capi, ElementBounds bounds, double brightness) : base(capi, bounds) { this.brightness = brightness; }

        public override void Draw(Context ctx)
        {
            ctx.Rectangle(Bounds.absX, Bounds.absY, Bounds.OuterWidth, Bounds.OuterHeight);
            ctx.SetSourceRGBA(brightness * 0.3, brightness * 0.25, brightness * 0.2, 0.95);
            ctx.Fill();
        }
    }

    public class GuiElementDialogTitleBar : GuiElement
    {
        private readonly string title;
        private readonly Action onClose;
        public GuiElementDialogTitleBar(ICoreClientAPI capi, string title, Action onClose, ElementBounds bounds) : base(capi, bounds) { this.title = title; this.onClose = onClose; }

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            if (args.X >= Bounds.absX + Bounds.OuterWidth - 30) onClose?.Invoke();
            args.Handled = true;
        }

        public override void Draw(Context ctx)
        {
            base.Draw(ctx);
            DrawText(ctx, title, Bounds.absX + 8, Bounds.absY + 20);
            DrawText(ctx, "x", Bounds.absX + Bounds.OuterWidth - 18, Bounds.absY + 20);
        }
    }

    public class GuiElementTextButton : GuiElement
    {
        private readonly string text;
        private readonly ActionConsumable onClick;
        private bool pressed;

        public GuiElementTextButton(ICoreClientAPI capi, string text, CairoFont font, CairoFont hoverFont, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style) : base(capi, bounds)
        {
            this.text = text;
            this.onClick = onClick;
            if (bounds.fixedWidth <= 0) { bounds.fixedWidth = font.TextWidth(text); bounds.fixedHeight = font.UnscaledFontsize + 6; }
        }

        public override string Text => text;

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            pressed = true;
            args.Handled = true;
        }

        public override void OnMouseUp(ICoreClientAPI api, MouseEvent args)
        {
            if (!pressed) return;
            pressed = false;
            if (Bounds.PointInside(args.X, args.Y)) { onClick?.Invoke(); args.Handled = true; }
        }
    }

    public class GuiElementToggleButton : GuiElement
    {
        private readonly string text;
        private readonly Action<bool> onToggle;
        public bool On;

        public GuiElementToggleButton(ICoreClientAPI capi, string text, Action<bool> onToggle, ElementBounds bounds) : base(capi, bounds) { this.text = text; this.onToggle = onToggle; }

        public override string Text => text + (On ? " [on]" : " [off]");
        public override IEnumerable<(string text, double x, double y)> ClickTargets() => base.ClickTargets().Append((text, Bounds.absX + Bounds.OuterWidth / 2, Bounds.absY + Bounds.OuterHeight / 2));
        public void SetValue(bool on) => On = on;

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            On = !On;
            onToggle?.Invoke(On);
            args.Handled = true;
        }
    }

    public class GuiElementTextArea : GuiElement
    {
        private readonly Action<string> onTextChanged;
        private string text = "";
        public CairoFont Font;

        public GuiElementTextArea(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged, CairoFont font) : base(capi, bounds) { this.onTextChanged = onTextChanged; Font = font; }

        public override string Text => text;
        public override IEnumerable<(string text, double x, double y)> ClickTargets() => Enumerable.Empty<(string, double, double)>();
        public string GetText() => text;
        /// <summary>
        /// This does nothing in the stub, unlike the game, which caps the text area's height at the
        /// given value.
        /// </summary>
        public void SetMaxHeight(int maxHeight) { }
        public void SetFont(CairoFont font) => Font = font;

        /// <summary>
        /// setCaretPosToEnd is ignored because the stub keeps no caret; the game moves the caret to
        /// the end when it is true.
        /// </summary>
        public void SetValue(string value, bool setCaretPosToEnd = true)
        {
            text = value ?? "";
            onTextChanged?.Invoke(text);
        }

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) => args.Handled = true;
    }

    public class GuiElementScrollbar : GuiElement
    {
        private readonly Action<float> onNewScrollbarValue;
        private float visibleHeight, totalHeight;
        public float CurrentYPosition;

        public GuiElementScrollbar(ICoreClientAPI capi, Action<float> onNewScrollbarValue, ElementBounds bounds) : base(capi, bounds) { this.onNewScrollbarValue = onNewScrollbarValue; }

        public void SetHeights(float visibleHeight, float totalHeight) { this.visibleHeight = visibleHeight; this.totalHeight = totalHeight; }
        public void SetNewTotalHeight(float totalHeight) => this.totalHeight = totalHeight;
        public void TriggerChanged() => onNewScrollbarValue?.Invoke(CurrentYPosition);

        public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args)
        {
            CurrentYPosition = Math.Clamp(CurrentYPosition - args.delta * 20, 0, Math.Max(0, totalHeight - visibleHeight));
            TriggerChanged();
            args.SetHandled(true);
        }
    }

    public class GuiElementDropDown : GuiElement
    {
        private readonly string[] values, names;
        private readonly SelectionChangedDelegate onSelectionChanged;
        private int selectedIndex;
        private bool expanded;

        public GuiElementDropDown(ICoreClientAPI capi, string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged, ElementBounds bounds) : base(capi, bounds)
        {
            this.values = values;
            this.names = names;
            this.selectedIndex = selectedIndex;
            this.onSelectionChanged = onSelectionChanged;
        }

        public override string Text => selectedIndex >= 0 && selectedIndex < names.Length ? names[selectedIndex] : "";

        // While expanded, the values are listed one row each under the box.
        public override IEnumerable<(string text, double x, double y)> ClickTargets()
        {
            if (!expanded) return base.ClickTargets();
            return names.Select((name, i) => (name, Bounds.absX + Bounds.OuterWidth / 2, Bounds.absY + Bounds.OuterHeight * (i + 1.5)));
        }

        public override bool IsPositionInside(int x, int y) => base.IsPositionInside(x, y) || (expanded && x >= Bounds.absX && x < Bounds.absX + Bounds.OuterWidth && y >= Bounds.absY && y < Bounds.absY + Bounds.OuterHeight * (names.Length + 1));

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            args.Handled = true;
            int row = (int)Math.Floor((args.Y - Bounds.absY) / Bounds.OuterHeight) - 1;
            if (expanded && row >= 0 && row < values.Length)
            {
                selectedIndex = row;
                onSelectionChanged?.Invoke(values[row], true);
            }
            expanded = !expanded;
        }

        public override void Draw(Context ctx)
        {
            base.Draw(ctx);
            if (!expanded) return;
            for (int i = 0; i < names.Length; i++)
            {
                ctx.Rectangle(Bounds.absX, Bounds.absY + Bounds.OuterHeight * (i + 1), Bounds.OuterWidth, Bounds.OuterHeight);
                ctx.SetSourceRGBA(0.15, 0.12, 0.1, 1);
                ctx.Fill();
                DrawText(ctx, names[i], Bounds.absX + 4, Bounds.absY + Bounds.OuterHeight * (i + 1.5) + 5);
            }
        }
    }

    public class GuiElementColorListPicker : GuiElement
    {
        private readonly int color;
        private readonly Action<int> onToggle;
        private readonly int index;
        public bool On;

        public GuiElementColorListPicker(ICoreClientAPI capi, int color, int index, Action<int> onToggle, ElementBounds bounds) : base(capi, bounds) { this.color = color; this.index = index; this.onToggle = onToggle; }

        public override IEnumerable<(string text, double x, double y)> ClickTargets() => Enumerable.Empty<(string, double, double)>();

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            args.Handled = true;
            onToggle?.Invoke(index);
        }

        public override void Draw(Context ctx)
        {
            ctx.Rectangle(Bounds.absX, Bounds.absY, Bounds.OuterWidth, Bounds.OuterHeight);
            ctx.SetSourceRGBA(((color >> 16) & 0xFF) / 255.0, ((color >> 8) & 0xFF) / 255.0, (color & 0xFF) / 255.0, 1);
            ctx.FillPreserve();
            ctx.SetSourceRGBA(1, 1, 1, On ? 1 : 0.2);
            ctx.LineWidth = On ? 3 : 1;
            ctx.Stroke();
        }
    }

    public class ConfigItem
    {
        public EnumItemType Type;
        public string Key;
        public string Value;
        public string Code;
    }

    public class GuiElementConfigList : GuiElement
    {
        private const double RowHeight = 26;
        private readonly ConfigItemClickDelegate onItemClick;
        public List<ConfigItem> items;
        public ElementBounds innerBounds;

        public GuiElementConfigList(ICoreClientAPI capi, List<ConfigItem> items, ConfigItemClickDelegate onItemClick, CairoFont font, ElementBounds bounds) : base(capi, bounds)
        {
            this.items = items;
            this.onItemClick = onItemClick;
            innerBounds = bounds;
        }

        public void Refresh()
        {
            innerBounds.fixedHeight = items.Count * RowHeight;
            innerBounds.CalcWorldBounds();
        }

        private string RowText(ConfigItem item) => string.IsNullOrEmpty(item.Value) ? item.Key : item.Key + " (" + item.Value + ")";
        public override string Text => string.Join(" | ", items.Select(RowText));
        public override IEnumerable<(string text, double x, double y)> ClickTargets() => items.Select((item, i) => (item.Key, Bounds.absX + Bounds.OuterWidth / 2, Bounds.absY + RowHeight * (i + 0.5)));

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            args.Handled = true;
            int index = (int)Math.Floor((args.Y - Bounds.absY) / RowHeight);
            // Both arguments get the same row index here, so title rows are counted in the second
            // one too. The game leaves titles out of indexWithoutTitles.
            if (index >= 0 && index < items.Count) onItemClick?.Invoke(index, index);
        }

        public override void Draw(Context ctx)
        {
            for (int i = 0; i < items.Count; i++) DrawText(ctx, RowText(items[i]), Bounds.absX + 4, Bounds.absY + RowHeight * (i + 0.5) + 5);
        }
    }

    public class GuiComposer
    {
        public ICoreClientAPI Api;
        public ElementBounds Bounds;
        public string DialogName;
        private Dictionary<string, GuiElement> interactiveElements = new Dictionary<string, GuiElement>();
        private Dictionary<string, GuiElement> staticElements = new Dictionary<string, GuiElement>();
        private readonly Stack<ElementBounds> parents = new Stack<ElementBounds>();
        private int skipDepth;
        private int nextKey;
        private GuiElement focused;

        public GuiComposer(ICoreClientAPI api, string dialogName, ElementBounds bounds)
        {
            Api = api;
            DialogName = dialogName;
            Bounds = bounds;
            parents.Push(bounds);
        }

        public IEnumerable<GuiElement> Elements => staticElements.Values.Concat(interactiveElements.Values);
        public GuiElement FocusedElement => focused;

        // Drawn bottom up: what takes input first is drawn last.
        public IEnumerable<GuiElement> DrawOrderElements => staticElements.Values.Concat(interactiveElements.Values.Reverse());

        public GuiElement GetElement(string key) => interactiveElements.TryGetValue(key, out var el) || staticElements.TryGetValue(key, out el) ? el : null;

        private void Attach(GuiElement element)
        {
            if (element.Bounds.ParentBounds == null && element.Bounds != Bounds) element.Bounds.WithParent(parents.Peek());
        }

        public void AddInteractiveElement(GuiElement element, string key = null)
        {
            Attach(element);
            element.TabIndex = interactiveElements.Count;
            interactiveElements[key ?? "element-" + nextKey++] = element;
        }

        public void AddStaticElement(GuiElement element, string key = null)
        {
            Attach(element);
            staticElements[key ?? "element-" + nextKey++] = element;
        }

        private GuiComposer Add(GuiElement element, string key, bool interactive = true)
        {
            if (skipDepth > 0) return this;
            if (interactive) AddInteractiveElement(element, key); else AddStaticElement(element, key);
            return this;
        }

        public GuiComposer AddIf(bool condition) { if (skipDepth > 0 || !condition) skipDepth++; return this; }
        public GuiComposer EndIf() { if (skipDepth > 0) skipDepth--; return this; }

        public GuiComposer BeginChildElements(ElementBounds bounds)
        {
            if (skipDepth > 0) return this;
            if (bounds.ParentBounds == null && bounds != Bounds) bounds.WithParent(parents.Peek());
            parents.Push(bounds);
            return this;
        }

        public GuiComposer EndChildElements() { if (skipDepth == 0) parents.Pop(); return this; }
        public GuiComposer BeginClip(ElementBounds bounds) => BeginChildElements(bounds);
        public GuiComposer EndClip() => EndChildElements();

        /// <summary>
        /// withTitleBar is ignored and a flat rectangle is filled, whereas the game draws a shaded
        /// background that leaves room for a title bar when withTitleBar is true.
        /// </summary>
        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true) => Add(new GuiElementStatic(Api, bounds, 1), null, false);
        /// <summary>
        /// depth is ignored and brightness only tints a flat fill, whereas the game draws the inset
        /// with shading to that depth.
        /// </summary>
        public GuiComposer AddInset(ElementBounds bounds, int depth = 4, float brightness = 0.85f) => Add(new GuiElementStatic(Api, bounds, brightness * 0.6), null, false);

        public GuiComposer AddDialogTitleBar(string text, Action onClose = null)
        {
            var bounds = ElementBounds.Fixed(0, 0, 0, 30);
            bounds.FullWidth = true;
            return Add(new GuiElementDialogTitleBar(Api, text, onClose, bounds), null);
        }

        public GuiComposer AddSmallButton(string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
            => Add(new GuiElementTextButton(Api, text, CairoFont.WhiteDetailText(), CairoFont.WhiteDetailText(), onClick, bounds, style), key);

        /// <summary>
        /// font is ignored here, unlike the game, where it sets how the button text is drawn; the
        /// stub always draws text with DrawText's fixed 14-point sans-serif face.
        /// </summary>
        public GuiComposer AddToggleButton(string text, CairoFont font, Action<bool> onToggle, ElementBounds bounds, string key = null)
            => Add(new GuiElementToggleButton(Api, text, onToggle, bounds), key);

        public GuiComposer AddTextArea(ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null)
            => Add(new GuiElementTextArea(Api, bounds, onTextChanged, font ?? CairoFont.TextInput()), key);

        public GuiComposer AddVerticalScrollbar(Action<float> onNewScrollbarValue, ElementBounds bounds, string key = null)
            => Add(new GuiElementScrollbar(Api, onNewScrollbarValue, bounds), key);

        public GuiComposer AddDropDown(string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged, ElementBounds bounds, string key = null)
            => Add(new GuiElementDropDown(Api, values, names, selectedIndex, onSelectionChanged, bounds), key);

        /// <summary>
        /// font is ignored here as well; rows are drawn with DrawText's fixed face instead of the
        /// given font.
        /// </summary>
        public GuiComposer AddConfigList(List<ConfigItem> items, ConfigItemClickDelegate onItemClick, CairoFont font, ElementBounds bounds, string key = null)
            => Add(new GuiElementConfigList(Api, items, onItemClick, font, bounds), key);

        // One swatch a colour, wrapping at maxLineWidth; keys are key-0, key-1, ...
        public GuiComposer AddColorListPicker(int[] colors, Action<int> onToggle, ElementBounds startBounds, int maxLineWidth, string key = null)
        {
            if (skipDepth > 0) return this;
            double x = 0, y = 0;
            for (int i = 0; i < colors.Length; i++)
            {
                if (x > 0 && x + startBounds.fixedWidth > maxLineWidth) { x = 0; y += startBounds.fixedHeight + 5; }
                var bounds = startBounds.CopyOffsetedSibling(x, y, 0, 0);
                x += startBounds.fixedWidth + 5;
                Add(new GuiElementColorListPicker(Api, colors[i], i, idx => { GuiComposerHelpers.ColorListPickerSetValue(this, key, idx); onToggle?.Invoke(idx); }, bounds), key + "-" + i);
            }
            return this;
        }

        public GuiComposer Compose(bool focusFirstElement = true)
        {
            Bounds.CalcWorldBounds();
            if (focusFirstElement) focused = interactiveElements.Values.OfType<GuiElementTextArea>().FirstOrDefault();
            return this;
        }

        public void ReCompose() => Bounds.CalcWorldBounds();

        public void FocusElement(int tabIndex) => focused = interactiveElements.Values.FirstOrDefault(e => e.TabIndex == tabIndex);

        public void OnMouseDown(MouseEvent args)
        {
            foreach (var element in interactiveElements.Values.ToArray())
            {
                if (!element.IsPositionInside(args.X, args.Y)) continue;
                element.OnMouseDownOnElement(Api, args);
                return;
            }
        }

        public void OnMouseUp(MouseEvent args)
        {
            foreach (var element in interactiveElements.Values.ToArray()) element.OnMouseUp(Api, args);
        }

        public void OnMouseMove(MouseEvent args)
        {
            foreach (var element in interactiveElements.Values.ToArray()) element.OnMouseMove(Api, args);
        }

        public void OnMouseWheel(MouseWheelEventArgs args, int mouseX, int mouseY)
        {
            interactiveElements.Values.FirstOrDefault(e => e.IsPositionInside(mouseX, mouseY))?.OnMouseWheel(Api, args);
        }
    }

    public static class GuiComposerHelpers
    {
        public static GuiElementTextArea GetTextArea(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementTextArea;
        public static GuiElementScrollbar GetScrollbar(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementScrollbar;
        public static GuiElementToggleButton GetToggleButton(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementToggleButton;
        public static GuiElementConfigList GetConfigList(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementConfigList;

        public static void ColorListPickerSetValue(this GuiComposer composer, string key, int selectedIndex)
        {
            for (int i = 0; composer.GetElement(key + "-" + i) is GuiElementColorListPicker picker; i++) picker.On = i == selectedIndex;
        }
    }

    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        private bool opened;

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public GuiComposer SingleComposer { get; set; }
        public virtual EnumDialogType DialogType => EnumDialogType.Dialog;
        public virtual double DrawOrder => 0.1;
        public virtual string DebugName => GetType().Name;

        public bool IsOpened() => opened;

        public virtual bool TryOpen()
        {
            if (opened) return false;
            opened = true;
            (capi.Gui as Vintagestory.Standin.ClientGui)?.Opened(this);
            OnGuiOpened();
            (capi.Gui as Vintagestory.Standin.ClientGui)?.PrintOpened(this);
            return true;
        }

        public virtual bool TryClose()
        {
            if (!opened) return false;
            opened = false;
            (capi.Gui as Vintagestory.Standin.ClientGui)?.Closed(this);
            OnGuiClosed();
            return true;
        }

        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }

        public virtual void OnMouseDown(MouseEvent args)
        {
            SingleComposer?.OnMouseDown(args);
            if (SingleComposer != null && SingleComposer.Bounds.PointInside(args.X, args.Y)) args.Handled = true;
        }

        public virtual void OnMouseUp(MouseEvent args)
        {
            SingleComposer?.OnMouseUp(args);
            if (SingleComposer != null && SingleComposer.Bounds.PointInside(args.X, args.Y)) args.Handled = true;
        }

        public virtual void OnMouseMove(MouseEvent args) => SingleComposer?.OnMouseMove(args);

        public virtual void OnMouseWheel(MouseWheelEventArgs args, int mouseX, int mouseY) => SingleComposer?.OnMouseWheel(args, mouseX, mouseY);
    }

    public abstract class GuiDialogGeneric : GuiDialog
    {
        public string DialogTitle;

        protected GuiDialogGeneric(string dialogTitle, ICoreClientAPI capi) : base(capi) { DialogTitle = dialogTitle; }

        public override string DebugName => DialogTitle;
    }
}

namespace Vintagestory.GameContent
{
    public class TextAreaConfig
    {
        public int MaxWidth = 160;
        public int MaxHeight = 40;
        public bool WithScrollbar;
        public float FontSize = 20;
        public string FontName = "sans-serif";
        public bool BoldFont;
    }
}
