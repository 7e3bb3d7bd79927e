// Stand-in for the Vintage Story game: the sound device (a plain stand-in that plays on game time and prints what it does) and the asset manager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Standin
{
    public class Asset : IAsset
    {
        public string FilePath;
        public byte[] Data => File.ReadAllBytes(FilePath);
    }

    // Every file under <data>/assets/<domain>/<path> is the asset domain:path.
    public class AssetManager : IAssetManager
    {
        public Dictionary<AssetLocation, IAsset> AllAssets { get; } = new Dictionary<AssetLocation, IAsset>();

        public AssetManager(string assetsPath)
        {
            if (!Directory.Exists(assetsPath)) return;
            foreach (string domainDir in Directory.GetDirectories(assetsPath))
            {
                foreach (string file in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories))
                {
                    var location = new AssetLocation(Path.GetFileName(domainDir).ToLowerInvariant(), Path.GetRelativePath(domainDir, file).Replace('\\', '/'));
                    AllAssets[location] = new Asset { FilePath = file };
                }
            }
        }

        public List<AssetLocation> GetLocations(string fullPathBeginsWith, string domain = null)
            => AllAssets.Keys.Where(l => l.Path.StartsWith(fullPathBeginsWith, StringComparison.Ordinal) && (domain == null || l.Domain == domain)).OrderBy(l => l.ToString(), StringComparer.Ordinal).ToList();
    }

    public class LoadedSound : ILoadedSound
    {
        private readonly GameSession session;
        private readonly SoundParams param;
        private float fadeLeft = -1;
        private Action<ILoadedSound> onFadedOut;

        public LoadedSound(GameSession session, SoundParams param, byte[] ogg)
        {
            this.session = session;
            this.param = param;
            SoundLengthSeconds = OggLengthSeconds(ogg);
        }

        public float SoundLengthSeconds { get; }
        public float PlaybackPosition { get; private set; }
        public bool IsReady => !IsDisposed;
        public bool IsPlaying { get; private set; }
        public bool HasStopped { get; private set; }
        public bool IsDisposed { get; private set; }

        public void Start()
        {
            if (IsDisposed) return;
            session.Print("[sound] start " + param.Location + (param.ShouldLoop ? " (loop)" : ""));
            PlaybackPosition = 0;
            IsPlaying = true;
            HasStopped = false;
            session.Sounds.Add(this);
        }

        public void Stop()
        {
            if (!IsPlaying) return;
            session.Print("[sound] stop " + param.Location);
            IsPlaying = false;
            HasStopped = true;
        }

        public void FadeOut(float seconds, Action<ILoadedSound> onFadedOut)
        {
            if (IsDisposed) return;
            session.Print("[sound] fade-out " + param.Location + " over " + seconds + "s");
            // This stub never changes the volume: it only counts the given seconds down in Advance
            // and then calls onFadedOut, while sounds in the game lower their volume over those
            // seconds before the callback runs.
            fadeLeft = seconds;
            this.onFadedOut = onFadedOut;
        }

        public void Dispose()
        {
            IsPlaying = false;
            IsDisposed = true;
            session.Sounds.Remove(this);
        }

        internal void Advance(float dt)
        {
            if (fadeLeft >= 0 && (fadeLeft -= dt) < 0)
            {
                fadeLeft = -1;
                onFadedOut?.Invoke(this);
            }
            if (!IsPlaying) return;
            PlaybackPosition += dt;
            if (PlaybackPosition < SoundLengthSeconds) return;
            if (param.ShouldLoop && SoundLengthSeconds > 0) { PlaybackPosition %= SoundLengthSeconds; return; }
            PlaybackPosition = SoundLengthSeconds;
            Stop();
            if (param.DisposeOnFinish) Dispose();
        }

        // Length = the last page's granule position / the sample rate of the Vorbis identification header.
        public static float OggLengthSeconds(byte[] ogg)
        {
            int id = IndexOf(ogg, "\u0001vorbis", 0);
            int last = -1;
            for (int at = IndexOf(ogg, "OggS", 0); at >= 0; at = IndexOf(ogg, "OggS", at + 4)) last = at;
            if (id < 0 || last < 0 || id + 16 > ogg.Length || last + 14 > ogg.Length) return 0;
            uint rate = BitConverter.ToUInt32(ogg, id + 12);
            long granule = BitConverter.ToInt64(ogg, last + 6);
            return rate == 0 || granule <= 0 ? 0 : (float)(granule / (double)rate);
        }

        private static int IndexOf(byte[] data, string pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
