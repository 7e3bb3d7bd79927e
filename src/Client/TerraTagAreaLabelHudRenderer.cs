/*
 * Turns area-tracker events into one title texture that fades over a fixed timeline. Start reads
 * TerraTagAreaLabelPresenceTracker.ClientInstance once, so the tracker must already be started; if
 * it is null, no events arrive and the renderer draws nothing. On entering or switching, any old
 * title is dropped, and the label is looked up by id in the map layer's HudLabels. If that label
 * allows a title, its name is drawn with Cairo into a texture and the timer restarts.
 * OnRenderFrame then advances the timer, works out the alpha and frees the texture once the
 * fade-out ends; leaving an area or Dispose frees it at once.
 */
using System;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace TerraTag
{
    /// <summary>
    /// Client HUD: shows the name of the area tag the player walks into near the top centre,
    /// fading in and out (only for tags whose ShowTitleOnEnter is on).
    /// </summary>
    public sealed class TerraTagAreaLabelHudRenderer : IRenderer
    {
        /// <summary>
        /// The timeline is 0.5 s fading in, 2.5 s at full alpha and 1 s fading out, so a title
        /// lasts 4 s in all.
        /// </summary>
        private const float FadeInSeconds = 0.5f;
        private const float HoldSeconds = 2.5f;
        private const float FadeOutSeconds = 1f;
        private const double TitleFontSize = 36;

        private readonly ICoreClientAPI capi;
        /// <summary>
        /// Kept only so Dispose can unsubscribe from the same instance that Start subscribed to.
        /// </summary>
        private TerraTagAreaLabelPresenceTracker tracker;
        /// <summary>
        /// Null means no title is showing. This class owns the texture and frees it in ClearTitle
        /// before replacing or dropping it.
        /// </summary>
        private LoadedTexture titleTexture;
        /// <summary>
        /// Seconds since the current title was created; OnLabelEntered resets it to 0 for each new
        /// title.
        /// </summary>
        private float shownSeconds;

        public double RenderOrder => 0.9;

        public TerraTagAreaLabelHudRenderer(ICoreClientAPI capi)
        {
            this.capi = capi ?? throw new ArgumentNullException(nameof(capi));
        }

        public void Start()
        {
            tracker = TerraTagAreaLabelPresenceTracker.ClientInstance;
            if (tracker != null)
            {
                tracker.LabelEntered += OnLabelEntered;
                // Moving straight from one area into another goes to the same handler, so the new
                // area's title replaces the old one and its fade starts again.
                tracker.LabelSwitched += OnLabelEntered;
                tracker.LabelExited += OnLabelExited;
            }
            capi.Event.RegisterRenderer(this, EnumRenderStage.Ortho, "terratag-areatitle");
        }

        private void OnLabelEntered(string labelId, string labelName)
        {
            // Clearing first means entering an area that shows no title, or one not found in
            // HudLabels, still removes the previous area's title.
            ClearTitle();

            var labels = TerraTagMapLayer.ClientInstance?.HudLabels;
            if (labels == null) return;
            for (int i = 0; i < labels.Count; i++)
            {
                if (labels[i].Id != labelId) continue;
                // Only the first label with a matching id is used. If that label has
                // ShowTitleOnEnter off or a blank name, the method stops with no title.
                if (!labels[i].ShowTitleOnEnter || string.IsNullOrWhiteSpace(labelName)) return;

                // If drawing or uploading the text throws, the title stays null, so OnRenderFrame
                // draws nothing for this area.
                try { titleTexture = CreateTitleTexture(labelName); } catch { titleTexture = null; }
                shownSeconds = 0f;
                return;
            }
        }

        /// <summary>
        /// Any exit clears the title, whichever label id is passed.
        /// </summary>
        private void OnLabelExited(string labelId, string labelName) => ClearTitle();

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (titleTexture == null) return;

            shownSeconds += deltaTime;
            // With hold ending at 3 s, this gives for example: 0.25 s is alpha 0.5, 2 s is 1, 3.5
            // s is 1 - 0.5 / 1 = 0.5, and 4 s is 0.
            float alpha = shownSeconds < FadeInSeconds ? shownSeconds / FadeInSeconds
                : shownSeconds < FadeInSeconds + HoldSeconds ? 1f
                : 1f - (shownSeconds - FadeInSeconds - HoldSeconds) / FadeOutSeconds;
            // The elapsed-time test keeps a first frame with deltaTime 0 from clearing the title,
            // since alpha is also 0 at the very start of the fade-in.
            if (alpha <= 0f && shownSeconds > FadeInSeconds)
            {
                ClearTitle();
                return;
            }

            // Centred horizontally, with the top edge at 12% of the frame height. For example, a
            // 1920 px frame and a 400 px texture give x = 760.
            float x = (capi.Render.FrameWidth - titleTexture.Width) / 2f;
            float y = capi.Render.FrameHeight * 0.12f;
            // The colour is white, so only the alpha channel of the tint changes how the texture
            // looks.
            capi.Render.Render2DTexture(titleTexture.TextureId, x, y, titleTexture.Width, titleTexture.Height, 50, new Vec4f(1f, 1f, 1f, alpha));
        }

        private LoadedTexture CreateTitleTexture(string text)
        {
            // The font size follows the GUI scale; at scale 1.5 the 36 pt base becomes 54.
            double fontSize = TitleFontSize * RuntimeEnv.GUIScale;
            string font = CairoFont.WhiteDetailText().Fontname;

            using var probe = new ImageSurface(Format.Argb32, 1, 1);
            using var probeCtx = new Context(probe);
            probeCtx.SelectFontFace(font, FontSlant.Normal, FontWeight.Bold);
            probeCtx.SetFontSize(fontSize);
            // The text is measured on a throwaway 1×1 surface only to size the real surface;
            // XAdvance serves as the text width.
            double textWidth = probeCtx.TextExtents(text).XAdvance;

            // Half a font size of margin on each side, since drawing starts at fontSize / 2. For
            // example, a 300 px advance at size 36 gives width 336 and height ceil(57.6) = 58.
            int width = (int)Math.Ceiling(textWidth + fontSize);
            int height = (int)Math.Ceiling(fontSize * 1.6);
            using var surface = new ImageSurface(Format.Argb32, width, height);
            using (var ctx = new Context(surface))
            {
                ctx.SelectFontFace(font, FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(fontSize);
                ctx.SetSourceRGBA(0, 0, 0, 0.6);
                // The shadow is 60% black, offset 2 px right and down, and drawn first so the main
                // text covers it. The baseline sits at 1.15 × font size.
                ctx.MoveTo(fontSize / 2 + 2, fontSize * 1.15 + 2);
                ctx.ShowText(text);
                ctx.SetSourceRGBA(1, 0.95, 0.8, 1);
                ctx.MoveTo(fontSize / 2, fontSize * 1.15);
                ctx.ShowText(text);
            }
            // The surface is disposed when the method returns, after LoadCairoTexture has given
            // the texture id; the LoadedTexture takes the unpadded width and height.
            return new LoadedTexture(capi, capi.Gui.LoadCairoTexture(surface, true), width, height);
        }

        private void ClearTitle()
        {
            // This may be called when no title exists; a freed texture is never kept.
            titleTexture?.Dispose();
            titleTexture = null;
        }

        public void Dispose()
        {
            // The tracker is only non-null if Start found one, so unsubscribing matches what Start
            // did.
            if (tracker != null)
            {
                tracker.LabelEntered -= OnLabelEntered;
                tracker.LabelSwitched -= OnLabelEntered;
                tracker.LabelExited -= OnLabelExited;
                tracker = null;
            }
            // An unregister failure is swallowed so that the title texture is still freed.
            try { capi.Event.UnregisterRenderer(this, EnumRenderStage.Ortho); } catch { }
            ClearTitle();
        }
    }
}
