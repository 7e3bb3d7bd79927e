using System;

namespace TerraTag
{
    /// <summary>
    /// Public interop surface for other Vintage Story mods.
    /// 
    /// Contract:
    /// - Call AcquireExternalOverride to request that TerraTag stop (fade) its own ambience/entrance
    ///   playback while your external sound is active.
    /// - Dispose the returned lease to release the override and allow TerraTag playback again.
    /// </summary>
    public static class TerraTagSoundInterop
    {
        /// <summary>
        /// Stays null until RegisterClientSoundPlayer runs; until then every override request gets
        /// the no-op lease.
        /// </summary>
        private static TerraTagAreaLabelSoundPlayer clientSoundPlayer;

        /// <summary>
        /// Called by TerraTag client init to make the interop surface functional.
        /// This is internal so other mods only consume the public interop API.
        /// </summary>
        internal static void RegisterClientSoundPlayer(TerraTagAreaLabelSoundPlayer soundPlayer)
        {
            clientSoundPlayer = soundPlayer;
        }

        /// <summary>
        /// Requests an external-sound override.
        ///
        /// Dispose the returned IDisposable to release the override.
        /// </summary>
        public static IDisposable AcquireExternalOverride(float fadeSeconds)
        {
            // Read the field once so the null check and the call use the same player even if
            // registration happens in between.
            var player = clientSoundPlayer;
            // A lease handed out here stays a no-op; it does not start overriding once a player is
            // registered later.
            if (player == null)
            {
                // Defensive: avoid NREs if a consumer calls this too early.
                // Returning a no-op lease keeps the interop surface safe.
                return NoopLease.Instance;
            }

            return player.AcquireExternalOverride(fadeSeconds);
        }

        /// <summary>
        /// Shared no-op IDisposable used by AcquireExternalOverride when TerraTag sound
        /// infrastructure is not ready.
        /// </summary>
        private sealed class NoopLease : IDisposable
        {
            /// <summary>
            /// One shared instance is enough because Dispose holds no state; disposing it any
            /// number of times does nothing.
            /// </summary>
            public static readonly NoopLease Instance = new();
            public void Dispose()
            {
            }
        }
    }
}
