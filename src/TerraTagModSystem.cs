/*
 * Connects TerraTag to the game's mod lifecycle. Start registers the map layer with
 * WorldMapManager. On the client, a presence tracker is started first, then a sound player that
 * uses it and is registered with TerraTagSoundInterop, then the HUD renderer, and a sound scanner
 * is set up to run when the level finalizes. On the server, the map bridge and commands are set
 * up. Dispose tears down only the sides that started, and swallows exceptions from each disposal
 * step.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;


namespace TerraTag
{
    public sealed class TerraTagModSystem : ModSystem
    {
        /// <summary>
        /// Record which sides started, so Dispose only tears down parts that were created.
        /// </summary>
        private bool clientSideInit;
        private bool serverSideInit;

        private TerraTagAreaLabelPresenceTracker presenceTracker;
        private TerraTagAreaLabelHudRenderer hudRenderer;
        private TerraTagAreaLabelSoundPlayer areaSoundPlayer;

        private TerraTagCommands commands;

        private TerraTagSoundAssetScanner soundAssetScanner;
        private TerraTagSoundLibrary soundLibrary;
        private ICoreClientAPI clientApi;

        /// <summary>
        /// Null until StartClientSide runs and again after Dispose.
        /// </summary>
        public TerraTagSoundLibrary SoundLibrary => soundLibrary;
        public override void Start(ICoreAPI api)
        {
            base.Start(api);

            //Register our minimap layer (only ever instantiated on client).
            api.ModLoader.GetModSystem<WorldMapManager>(true)
                .RegisterMapLayer<TerraTagMapLayer>("terratag", 1.0);

        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            base.StartClientSide(api);
            clientSideInit = true;
            TerraTagHarmony.Init(api);

            presenceTracker = new TerraTagAreaLabelPresenceTracker(api);
            presenceTracker.Start();

            // The sound player is given the tracker, so the tracker is created and started before
            // it.
            areaSoundPlayer = new TerraTagAreaLabelSoundPlayer(api, presenceTracker);
            TerraTagSoundInterop.RegisterClientSoundPlayer(areaSoundPlayer);
            areaSoundPlayer.Start();

            hudRenderer = new TerraTagAreaLabelHudRenderer(api);
            hudRenderer.Start();

            this.clientApi = api;
            this.soundLibrary = new TerraTagSoundLibrary();
            this.soundAssetScanner = new TerraTagSoundAssetScanner(api, soundLibrary);

            // The sound scan waits until LevelFinalize instead of running during startup.
            api.Event.LevelFinalize += OnClientLevelFinalize;
        }
        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);
       
            serverSideInit = true;
            TerraTagWorldMapServerBridge.Init(api);

            commands = new TerraTagCommands();
            commands.Init(api);
        }

        /// <summary>
        /// Runs only when the client side has started and a scanner exists. Scan failures become a
        /// chat message and do not reach the game.
        /// </summary>
        private void OnClientLevelFinalize()
        {
            if (!clientSideInit) return;
            if (soundAssetScanner == null) return;

            try { soundAssetScanner.Scan(); }
            catch
            {
                //Player-facing: concise message.
                clientApi?.ShowChatMessage("[TerraTag] Sound scan failed (exception).");
            }
        }

        public override void Dispose()
        {
            if (clientSideInit)
            {
                TerraTagHarmony.Dispose();
                if (clientApi != null)
                {
                    try { clientApi.Event.LevelFinalize -= OnClientLevelFinalize; } catch { }
                    clientApi = null;
                }

                if (soundAssetScanner != null)
                {
                    try { soundAssetScanner.Dispose(); } catch { }
                    soundAssetScanner = null;
                }

                soundLibrary = null;

                // The sound player is unregistered from TerraTagSoundInterop before it is
                // disposed. The presence tracker is disposed last, after the sound player that
                // holds it.
                TerraTagSoundInterop.RegisterClientSoundPlayer(null);

                if (areaSoundPlayer != null)
                {
                    try { areaSoundPlayer.Dispose(); } catch { }
                    areaSoundPlayer = null;
                }

                if (hudRenderer != null)
                {
                    try { hudRenderer.Dispose(); } catch { }
                    hudRenderer = null;
                }

                if (presenceTracker != null)
                {
                    try { presenceTracker.Dispose(); } catch { }
                    presenceTracker = null;
                }
            }

            if (serverSideInit)
            {
                if (commands != null)
                {
                    try { commands.Dispose(); } catch { }
                    commands = null;
                }
                TerraTagWorldMapServerBridge.Dispose();
            }

            base.Dispose();
        }
    }
}
