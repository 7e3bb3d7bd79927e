using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace TerraTag
{
    /// <summary>
    /// Client-side asset scan that enumerates every mod domain whose id contains "terratag",
    /// then collects every asset under "sounds/" in that domain.
    /// </summary>
    public sealed class TerraTagSoundAssetScanner : IDisposable
    {
        private const string TerraTagNeedle = "terratag";
        private const string SoundsPathPrefix = "sounds/";

        private readonly ICoreClientAPI capi;
        private readonly TerraTagSoundLibrary library;

        public TerraTagSoundAssetScanner(ICoreClientAPI capi, TerraTagSoundLibrary library)
        {
            this.capi = capi ?? throw new ArgumentNullException(nameof(capi));
            this.library = library ?? throw new ArgumentNullException(nameof(library));
        }

        public void Scan()
        {
            var assetManager = capi.Assets;
            if (assetManager == null)
            {
                return;
            }

            // Clearing first means a re-scan replaces entries rather than adding to them. The
            // missing-asset-manager return above leaves the previous contents untouched.
            library.Clear();

            // Walk all loaded asset locations and collect the matching domains.
            var matchingDomains = new HashSet<string>(StringComparer.Ordinal);
            foreach (AssetLocation asset in assetManager.AllAssets.Keys)
            {
                var domain = asset?.Domain;
                if (domain == null)
                {
                    continue;
                }

                // This is an ordinal, case-sensitive substring match, so any domain containing
                // "terratag", such as "myterratagpack", is included.
                if (domain.Contains(TerraTagNeedle))
                {
                    matchingDomains.Add(domain);
                }
            }

            // Ordinal ordering makes the order in which domains are added the same on every run.
            foreach (var modDomain in matchingDomains.OrderBy(d => d, StringComparer.Ordinal))
            {
                // getLocations expects paths relative to the "assets" folder.
                // Sound files live at "<domain>/sounds/ambience", "<domain>/sounds/entrance", etc.
                var locs = assetManager.GetLocations(SoundsPathPrefix, modDomain);

                if (locs == null || locs.Count == 0)
                {
                    continue;
                }

                var soundLocations = new List<AssetLocation>(locs.Count);
                foreach (var al in locs)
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

                    // Paths are relative to the domain root (e.g. "sounds/ambience/foo.ogg").
                    if (!IsSoundFilePath(path))
                    {
                        continue;
                    }

                    soundLocations.Add(al);
                }

                // Domains without a single sound file are never added to the library.
                if (soundLocations.Count == 0)
                {
                    continue;
                }

                library.Add(modDomain, soundLocations);
            }
        }

        /// <summary>
        /// Accepts .ogg, .wav and .mp3 file paths.
        /// </summary>
        private static bool IsSoundFilePath(string path)
        {
            // The extension is taken after the last dot anywhere in the path. "sounds/a.OGG"
            // passes, while "sounds/x." and "sounds/v1.2/file" (extension "2/file") are rejected.
            int dot = path.LastIndexOf('.');
            if (dot <= 0 || dot >= path.Length - 1) return false;
            string ext = path.Substring(dot + 1).ToLowerInvariant();
            return ext == "ogg" || ext == "wav" || ext == "mp3";
        }

        public void Dispose()
        {
        }
    }
}
