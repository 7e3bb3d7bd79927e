using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace TerraTag
{
    /// <summary>
    /// In-memory catalogue of sound assets grouped by mod domain.
    /// </summary>
    public sealed class TerraTagSoundLibrary
    {
        /// <summary>
        /// Matched ignoring case, after backslashes are turned into '/'.
        /// </summary>
        private const string SoundsPrefix = "sounds/";
        private const string AmbienceFolder = "ambience";
        private const string EntranceFolder = "entrance";

        /// <summary>
        /// Domain keys compare ordinally with case, so "Foo" and "foo" get separate buckets, while
        /// folder names match ignoring case.
        /// </summary>
        private readonly Dictionary<string, List<AssetLocation>> soundsByModDomain = new(StringComparer.Ordinal);
        private readonly List<AssetLocation> allSounds = new();

        // Buckets by subfolder ("ambience/...", "entrance/...").
        private readonly Dictionary<string, List<AssetLocation>> ambienceSoundsByModDomain = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<AssetLocation>> entranceSoundsByModDomain = new(StringComparer.Ordinal);
        private readonly List<AssetLocation> allAmbienceSounds = new();
        private readonly List<AssetLocation> allEntranceSounds = new();

        /// <summary>
        /// AllSounds is exactly the ambience entries plus the entrance entries, in Add order; other
        /// subfolders are never stored.
        /// </summary>
        public IReadOnlyDictionary<string, List<AssetLocation>> SoundsByModDomain => soundsByModDomain;
        public IReadOnlyList<AssetLocation> AllSounds => allSounds;

        public IReadOnlyDictionary<string, List<AssetLocation>> AmbienceSoundsByModDomain => ambienceSoundsByModDomain;
        public IReadOnlyDictionary<string, List<AssetLocation>> EntranceSoundsByModDomain => entranceSoundsByModDomain;
        public IReadOnlyList<AssetLocation> AllAmbienceSounds => allAmbienceSounds;
        public IReadOnlyList<AssetLocation> AllEntranceSounds => allEntranceSounds;

        public void Clear()
        {
            soundsByModDomain.Clear();
            allSounds.Clear();

            ambienceSoundsByModDomain.Clear();
            entranceSoundsByModDomain.Clear();
            allAmbienceSounds.Clear();
            allEntranceSounds.Clear();
        }

        /// <summary>
        /// Appends without removing duplicates: adding the same locations twice stores them twice,
        /// so call Clear before a full rescan.
        /// </summary>
        public void Add(string modDomain, IEnumerable<AssetLocation> soundLocations)
        {
            // A null or empty domain, or a null sequence, is ignored with nothing stored.
            if (string.IsNullOrEmpty(modDomain)) return;
            if (soundLocations == null) return;


            // Split soundLocations into "eligible" (ambience/entrance) versus others.
            // Only eligible sounds are added to the public library buckets.
            var locationsToStore = new List<AssetLocation>();

            var ambienceLocationsForDomain = new List<AssetLocation>();
            var entranceLocationsForDomain = new List<AssetLocation>();

            foreach (var al in soundLocations)
            {
                if (al == null)
                {
                    continue;
                }

                var path = al.Path;
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }

                // Normalize once so later logic can stay Unix-style.
                if (path.IndexOf('\\') >= 0)
                {
                    // Only the local copy is normalized for classification; the stored
                    // AssetLocation keeps its original path.
                    path = path.Replace('\\', '/');
                }

                // Scanner is only called with sounds/ roots, but enforce it anyway.
                if (!StartsWithIgnoreCase(path, SoundsPrefix))
                {
                    continue;
                }

                if (!IsSoundFilePath(path))
                {
                    continue;
                }

                // Find the first folder after "sounds/" e.g. "sounds/ambience/...".
                var afterSounds = SoundsPrefix.Length;
                // Guards the Substring below against a path that is just the prefix.
                if (path.Length <= afterSounds)
                {
                    continue;
                }

                // Only the first folder counts: "sounds/ambience/night/owl.ogg" is ambience, and
                // "sounds/wind.ogg" has no folder and is skipped.
                var nextSlash = path.IndexOf('/', afterSounds);
                if (nextSlash < 0)
                {
                    continue;
                }

                var subfolderLength = nextSlash - afterSounds;
                // "sounds//wind.ogg" gives an empty folder name and is skipped.
                if (subfolderLength <= 0)
                {
                    continue;
                }

                var subfolder = path.Substring(afterSounds, subfolderLength);

                if (EqualsIgnoreCase(subfolder, AmbienceFolder))
                {
                    ambienceLocationsForDomain.Add(al);
                    locationsToStore.Add(al);
                }
                else if (EqualsIgnoreCase(subfolder, EntranceFolder))
                {
                    entranceLocationsForDomain.Add(al);
                    locationsToStore.Add(al);
                }
            }

            // A domain with no eligible sound gets no key in any dictionary, so every listed
            // domain has at least one sound.
            if (ambienceLocationsForDomain.Count == 0 && entranceLocationsForDomain.Count == 0)
            {
                // Nothing eligible for TerraTag playback in this domain/root.
                return;
            }
            // Lists are created on first use and then appended to, so repeated Adds for a domain
            // accumulate.
            if (!soundsByModDomain.TryGetValue(modDomain, out var list))
            {
                list = new List<AssetLocation>();
                soundsByModDomain[modDomain] = list;
            }

            foreach (var al in locationsToStore)
            {
                list.Add(al);
                allSounds.Add(al);
            }

            if (ambienceLocationsForDomain.Count > 0)
            {
                if (!ambienceSoundsByModDomain.TryGetValue(modDomain, out var ambList))
                {
                    ambList = new List<AssetLocation>();
                    ambienceSoundsByModDomain[modDomain] = ambList;
                }

                foreach (var al in ambienceLocationsForDomain)
                {
                    ambList.Add(al);
                    allAmbienceSounds.Add(al);
                }
            }

            if (entranceLocationsForDomain.Count > 0)
            {
                if (!entranceSoundsByModDomain.TryGetValue(modDomain, out var entList))
                {
                    entList = new List<AssetLocation>();
                    entranceSoundsByModDomain[modDomain] = entList;
                }

                foreach (var al in entranceLocationsForDomain)
                {
                    entList.Add(al);
                    allEntranceSounds.Add(al);
                }
            }
        }

        private static bool StartsWithIgnoreCase(string value, string prefix)
        {
            if (value.Length < prefix.Length) return false;
            return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSoundFilePath(string path)
        {
            int dot = path.LastIndexOf('.');
            // A dot at index 0 or at the end is rejected, e.g. "sounds/ambience/wind." fails,
            // while "wind.OGG" gives "ogg" and passes.
            if (dot <= 0 || dot >= path.Length - 1) return false;
            string ext = path.Substring(dot + 1).ToLowerInvariant();
            return ext == "ogg" || ext == "wav" || ext == "mp3";
        }
    }
}
