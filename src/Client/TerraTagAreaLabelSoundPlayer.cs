/*
 * Plays per-area sounds on the client as the presence tracker reports the player entering,
 * switching between or leaving labeled areas. On entry it looks up the label among the client map
 * layer's HUD labels and plays an optional one-shot entrance sound, then an optional looping
 * ambience sound. Ambience starts at once when there is no entrance, or later through a 50 ms tick
 * listener that fades the entrance out near its end. A play serial, bumped by each stop and each
 * new start, lets stale tick and fade callbacks see that they belong to an earlier play and do
 * nothing. Override leases are counted: while any is held no new audio starts, and releasing the
 * last one restarts audio for the current label; Start must be called to subscribe, and Dispose
 * unsubscribes and fades everything out.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TerraTag
{
    public sealed class TerraTagAreaLabelSoundPlayer : IDisposable
    {
        /// <summary>
        /// Used when leaving an area, when BeginForLabel fades out the previous label's audio, and
        /// on dispose.
        /// </summary>
        private const float ExitFadeSeconds = 2f;
        /// <summary>
        /// Length of the entrance fade-out. The tick schedules it once the remaining entrance
        /// playback is within this plus 0.05 s.
        /// </summary>
        private const float EntranceToAmbienceFadeSeconds = 0.5f;
        /// <summary>
        /// Poll interval, in milliseconds, of the entrance-to-ambience tick listener.
        /// </summary>
        private const int TransitionTickMs = 50;

        private readonly ICoreClientAPI capi;
        private readonly TerraTagAreaLabelPresenceTracker presenceTracker;

        /// <summary>
        /// Label whose audio is currently set up; empty means none. Matching ids are compared
        /// ordinally so a repeated event for the same label does not restart playback.
        /// </summary>
        private string activeLabelId = "";
        /// <summary>
        /// Set once the entrance fade-out has been scheduled, so later ticks do not schedule it
        /// again.
        /// </summary>
        private bool entranceFadeStarted;
        /// <summary>
        /// Generation counter. The tick closure and the fade callback capture its value and act
        /// only while it still matches.
        /// </summary>
        private int playSerial;
        /// <summary>
        /// Number of outstanding override leases. Audio is stopped only on the change from zero to
        /// one and resumes only on the change back to zero.
        /// </summary>
        private int externalOverrideDepth;

        private ILoadedSound? entranceSound;
        private ILoadedSound? ambienceSound;
        /// <summary>
        /// -1 means no tick listener is registered.
        /// </summary>
        private long transitionTickListenerId = -1;
        /// <summary>
        /// Ambience to start after the entrance ends. StopAll clears it, and StartAmbienceNow
        /// consumes it.
        /// </summary>
        private string pendingAmbienceSoundId = "";

        public TerraTagAreaLabelSoundPlayer(ICoreClientAPI capi, TerraTagAreaLabelPresenceTracker presenceTracker)
        {
            this.capi = capi ?? throw new ArgumentNullException(nameof(capi));
            this.presenceTracker = presenceTracker ?? throw new ArgumentNullException(nameof(presenceTracker));
        }

        /// <summary>
        /// Without this call no presence events reach the player. Calling it twice subscribes each
        /// handler twice.
        /// </summary>
        public void Start()
        {
            presenceTracker.LabelEntered += OnLabelEntered;
            presenceTracker.LabelSwitched += OnLabelSwitched;
            presenceTracker.LabelExited += OnLabelExited;
        }

        /// <summary>
        /// Allows other systems (for example, the real-map look-at preview) to temporarily
        /// stop/suppress area-label audio. While suppressed, area-label audio will not
        /// start for presence transitions until the returned lease is disposed.
        /// </summary>
        public IDisposable AcquireExternalOverride(float fadeSeconds)
        {
            externalOverrideDepth++;
            // Only the first lease fades audio out, so the fadeSeconds passed by nested
            // acquisitions has no effect.
            if (externalOverrideDepth == 1)
            {
                StopAll(fadeSeconds);
            }

            // Each lease releases at most once; see ExternalOverrideLease.Dispose.
            return new ExternalOverrideLease(this);
        }

        private void ReleaseExternalOverride()
        {
            // Clamps the count at zero when more releases arrive than acquisitions, for example
            // for leases still held when Dispose reset the depth.
            if (externalOverrideDepth <= 0)
            {
                externalOverrideDepth = 0;
                return;
            }

            externalOverrideDepth--;
            // Other leases are still outstanding, so audio stays suppressed.
            if (externalOverrideDepth > 0) return;

            // Restore behavior if the player is still inside an area label.
            string currentLabelId = presenceTracker.CurrentLabelId;
            if (!string.IsNullOrEmpty(currentLabelId))
            {
                // StopAll cleared activeLabelId when the override began, so BeginForLabel does not
                // treat this label as already playing.
                BeginForLabel(currentLabelId);
            }
        }

        private void OnLabelEntered(string labelId, string labelName) => BeginForLabel(labelId);
        private void OnLabelSwitched(string labelId, string labelName) => BeginForLabel(labelId);
        /// <summary>
        /// The label arguments are ignored here. Any exit fades all area audio over
        /// ExitFadeSeconds.
        /// </summary>
        private void OnLabelExited(string labelId, string labelName) => StopAll(ExitFadeSeconds);

        private void BeginForLabel(string labelId)
        {
            if (string.IsNullOrEmpty(labelId)) return;
            // While suppressed, activeLabelId is left empty, so the release path can later start
            // this label.
            if (externalOverrideDepth > 0) return;
            // The same label again, such as a switch event with an unchanged id, keeps the current
            // playback untouched.
            if (string.Equals(activeLabelId, labelId, StringComparison.Ordinal)) return;

            // StopAll bumps the serial and clears activeLabelId. Both are set again just below for
            // the new play.
            StopAll(ExitFadeSeconds);
            // A second bump gives this play its own serial, which the tick listener captures.
            playSerial++;
            int serial = playSerial;
            activeLabelId = labelId;

            // Fails when the map layer is not available yet or when no HUD label has this id.
            if (!TryGetLabelById(labelId, out TerraTagLabel? label) || label == null)
            {
                // No resolvable config; nothing plays.
                activeLabelId = "";
                return;
            }

            // Per-field defaults: any field left blank means "no sound for that phase".
            string entranceSoundId = label.EntranceSound ?? "";
            string ambienceSoundId = label.AmbienceSound ?? "";

            // Both sounds are blank. activeLabelId stays set, so further events for the same label
            // are skipped, but nothing plays.
            if (string.IsNullOrWhiteSpace(entranceSoundId) && string.IsNullOrWhiteSpace(ambienceSoundId))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(entranceSoundId))
            {
                // With no ambience to follow, the engine may dispose the entrance on finish. With
                // ambience, the handle must outlive playback so the tick can see that it stopped,
                // and the tick then disposes it.
                bool disposeEntranceOnFinish = string.IsNullOrWhiteSpace(ambienceSoundId);
                if (!TryLoadSound(entranceSoundId, loopingEnabled: false, disposeOnFinish: disposeEntranceOnFinish, out entranceSound))
                {
                    entranceSound = null;
                    // Unplayable entrance: drop into ambience directly rather than staying silent.
                    entranceSoundId = "";
                }
            }

            // Reached when no entrance is configured or when the entrance failed to load.
            if (string.IsNullOrWhiteSpace(entranceSoundId))
            {
                // No entrance audio; play ambience directly (allow ambience without entrance).
                if (!string.IsNullOrWhiteSpace(ambienceSoundId) && TryLoadSound(ambienceSoundId, loopingEnabled: true, disposeOnFinish: false, out ambienceSound))
                {
                    try { ambienceSound?.Start(); } catch { }
                }

                return;
            }

            // Exceptions from Start are swallowed. The tick then finds the sound stopped and moves
            // on to ambience.
            try { entranceSound?.Start(); } catch { }

            // With an entrance but no ambience nothing more is scheduled, and the entrance
            // disposes itself when it finishes.
            if (!string.IsNullOrWhiteSpace(ambienceSoundId))
            {
                pendingAmbienceSoundId = ambienceSoundId;
                entranceFadeStarted = false;
                EnsureTransitionTickListener(serial);
            }
        }

        private void EnsureTransitionTickListener(int serial)
        {
            // Only one listener exists at a time. The StopAll in BeginForLabel has already
            // unregistered any earlier one, so the serial captured here belongs to the current
            // play.
            if (transitionTickListenerId != -1) return;

            transitionTickListenerId = capi.Event.RegisterGameTickListener(_ =>
            {
                // Exceptions are swallowed so that one failing tick does not escape the game loop.
                // The listener stays registered.
                try { OnTransitionTick(serial); } catch { }
            }, TransitionTickMs);
        }

        private void StopTransitionTickListener()
        {
            if (transitionTickListenerId == -1) return;
            try { capi.Event.UnregisterGameTickListener(transitionTickListenerId); } catch { }
            transitionTickListenerId = -1;
        }

        private void OnTransitionTick(int serial)
        {
            // A listener left over from an older play unregisters itself.
            if (serial != playSerial)
            {
                StopTransitionTickListener();
                return;
            }

            if (string.IsNullOrEmpty(activeLabelId))
            {
                StopTransitionTickListener();
                return;
            }

            string pending = pendingAmbienceSoundId;
            if (string.IsNullOrWhiteSpace(pending))
            {
                StopTransitionTickListener();
                return;
            }

            // Defensive: entrance was never started (e.g. silent failure path) -> start ambience immediately.
            if (entranceSound == null)
            {
                StartAmbienceNow(serial);
                StopTransitionTickListener();
                return;
            }

            // The entrance ended before the fade threshold was caught, for example a very short
            // clip, or it was stopped by the fade callback.
            if (entranceSound.IsDisposed || entranceSound.HasStopped)
            {
                // DisposeOnFinish is false, so we own the lifecycle and need to clean up here.
                try { entranceSound.Dispose(); } catch { }
                entranceSound = null;
                StartAmbienceNow(serial);
                StopTransitionTickListener();
                return;
            }

            // Length and position are read only once the sound reports ready.
            if (!entranceFadeStarted && entranceSound.IsReady)
            {
                float length = entranceSound.SoundLengthSeconds;
                // Lengths of 0.05 s or less are never faded. Such sounds end on their own and are
                // handled by the stopped branch above.
                if (length > 0.05f)
                {
                    float remaining = length - entranceSound.PlaybackPosition;
                    // Example: a 4 s entrance at position 3.5 has 0.5 s remaining, which is at
                    // most 0.55, so the 0.5 s fade starts.
                    if (remaining <= EntranceToAmbienceFadeSeconds + 0.05f)
                    {
                        entranceFadeStarted = true;
                        try
                        {
                            entranceSound.FadeOut(EntranceToAmbienceFadeSeconds, s =>
                            {
                                try { s.Stop(); } catch { }
                                try { s.Dispose(); } catch { }
                                try
                                {
                                    // A fade that completes after a stop or a new label has a
                                    // stale serial, so it does not start ambience for the old
                                    // label.
                                    if (serial == playSerial)
                                    {
                                        entranceSound = null;
                                        StartAmbienceNow(serial);
                                    }
                                }
                                catch { }
                            });
                        }
                        catch
                        {
                            // Tick will keep trying until the entrance is cleanly disposed or the ambience starts.
                        }
                    }
                }
            }
        }

        private void StartAmbienceNow(int serial)
        {
            // Stale requests from an earlier play are ignored.
            if (serial != playSerial) return;
            string pending = pendingAmbienceSoundId ?? "";
            // Clearing the id first makes the handoff one-shot. Whichever of the fade callback or
            // the tick's stopped-entrance branch runs second finds it empty and returns.
            pendingAmbienceSoundId = "";
            if (string.IsNullOrWhiteSpace(pending)) return;

            // Ambience is already playing, so a second instance is not layered on top.
            if (ambienceSound != null && !ambienceSound.IsDisposed && ambienceSound.IsPlaying)
            {
                return;
            }

            if (!TryLoadSound(pending, loopingEnabled: true, disposeOnFinish: false, out ambienceSound))
            {
                ambienceSound = null;
                return;
            }

            try { ambienceSound?.Start(); } catch { }
        }

        /// <summary>
        /// Returns false for blank ids, for ids AssetLocation rejects, for locations outside
        /// sounds/ with an .ogg ending, and when loading throws or yields null.
        /// </summary>
        private bool TryLoadSound(string soundId, bool loopingEnabled, bool disposeOnFinish, out ILoadedSound? sound)
        {
            sound = null;
            if (string.IsNullOrWhiteSpace(soundId)) return false;

            AssetLocation assetLocation;
            try
            {
                assetLocation = new AssetLocation(soundId);
            }
            catch
            {
                return false;
            }

            if (!IsPlayableSoundLocation(assetLocation)) return false;

            try
            {
                // Both phases play as non-positional ambient sounds at the listener's position,
                // with a fixed volume of 0.6.
                SoundParams parameters = new(assetLocation)
                {
                    ShouldLoop = loopingEnabled,
                    DisposeOnFinish = disposeOnFinish,
                    SoundType = EnumSoundType.Ambient,
                    RelativePosition = true,
                    Position = new Vec3f(0f, 0f, 0f),
                    Volume = 0.6f
                };
                sound = capi.World.LoadSound(parameters);
                return sound != null;
            }
            catch
            {
                sound = null;
                return false;
            }
        }

        /// <summary>
        /// Backslashes are turned into slashes first. The prefix check ignores case, and the
        /// extension is checked after lowercasing, so sounds/a/b.OGG passes while music/b.ogg and
        /// sounds/b.wav fail.
        /// </summary>
        private static bool IsPlayableSoundLocation(AssetLocation? loc)
        {
            if (loc == null) return false;
            string path = loc.Path ?? "";
            if (path.Length == 0) return false;
            if (path.IndexOf('\\') >= 0) path = path.Replace('\\', '/');
            if (!path.StartsWith("sounds/", StringComparison.OrdinalIgnoreCase)) return false;
            string lower = path.ToLowerInvariant();
            return lower.EndsWith(".ogg", StringComparison.Ordinal);
        }

        /// <summary>
        /// Linear scan for the first label whose Id matches ordinally. Null entries are skipped.
        /// </summary>
        private bool TryGetLabelById(string id, out TerraTagLabel? label)
        {
            label = null;

            TerraTagMapLayer? layer = TerraTagMapLayer.ClientInstance;
            if (layer == null) return false;

            IReadOnlyList<TerraTagLabel> all = layer.HudLabels;
            if (all == null) return false;

            for (int i = 0; i < all.Count; i++)
            {
                TerraTagLabel l = all[i];
                if (l == null) continue;
                if (string.Equals(l.Id, id, StringComparison.Ordinal))
                {
                    label = l;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Bumps the serial so that in-flight tick and fade callbacks become no-ops. It also clears
        /// the active label, so the next BeginForLabel for the same id is not taken as a duplicate.
        /// </summary>
        private void StopAll(float fadeSeconds)
        {
            playSerial++;
            pendingAmbienceSoundId = "";
            entranceFadeStarted = false;
            activeLabelId = "";

            StopTransitionTickListener();

            FadeOutAndDispose(ref entranceSound, fadeSeconds);
            FadeOutAndDispose(ref ambienceSound, fadeSeconds);
        }

        /// <summary>
        /// The field is nulled before fading, so the caller no longer holds the sound even if
        /// fading throws. The fade callback itself stops and disposes the sound.
        /// </summary>
        private static void FadeOutAndDispose(ref ILoadedSound? sound, float seconds)
        {
            ILoadedSound? toDispose = sound;
            sound = null;
            if (toDispose == null) return;

            try
            {
                if (toDispose.IsDisposed)
                {
                    return;
                }

                toDispose.FadeOut(seconds, snd =>
                {
                    try { snd.Stop(); } catch { }
                    try { snd.Dispose(); } catch { }
                });
            }
            catch
            {
                // Best-effort hard cleanup if fading fails.
                try { toDispose.Stop(); } catch { }
                try { toDispose.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Returned by AcquireExternalOverride. Disposing it drops one level of suppression.
        /// </summary>
        private sealed class ExternalOverrideLease : IDisposable
        {
            private TerraTagAreaLabelSoundPlayer? owner;

            public ExternalOverrideLease(TerraTagAreaLabelSoundPlayer owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Idempotent: a second Dispose finds owner null and does nothing.
            /// </summary>
            public void Dispose()
            {
                TerraTagAreaLabelSoundPlayer? localOwner = owner;
                if (localOwner == null) return;
                owner = null;
                localOwner.ReleaseExternalOverride();
            }
        }

        public void Dispose()
        {
            try { presenceTracker.LabelEntered -= OnLabelEntered; } catch { }
            try { presenceTracker.LabelSwitched -= OnLabelSwitched; } catch { }
            try { presenceTracker.LabelExited -= OnLabelExited; } catch { }
            // Depth is zeroed so StopAll runs unconditionally. Leases still held then hit the zero
            // clamp when released.
            externalOverrideDepth = 0;
            StopAll(ExitFadeSeconds);
        }
    }
}
