// Stand-in for the Unity engine, written for this project: AudioClip (sample data held in memory) and AudioDataLoadState.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public sealed class AudioClip : Object
    {
        internal readonly object Sync = new object();
        internal float[] Data;
        int frames, chans, rate;

        AudioClip() { }

        public int samples => frames;
        public int channels => chans;
        public int frequency => rate;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        /// <summary>
        /// The stream argument is ignored, so every clip holds all its samples in memory; Unity's
        /// stream flag instead makes a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip { frames = lengthSamples, chans = channels, rate = frequency, Data = new float[(long)lengthSamples * channels] };
            clip.name = name;
            return clip;
        }

        // offsetSamples counts frames; reads and writes wrap around the end of the clip.
        public bool GetData(float[] data, int offsetSamples) => Copy(data, offsetSamples, false);
        public bool SetData(float[] data, int offsetSamples) => Copy(data, offsetSamples, true);

        bool Copy(float[] data, int offsetSamples, bool write)
        {
            if (data == null || offsetSamples < 0 || this == null) return false;
            lock (Sync)
            {
                int total = Data.Length, at = (int)((long)offsetSamples % frames * chans), count = Math.Min(data.Length, total), done = 0;
                while (done < count)
                {
                    int n = Math.Min(count - done, total - at);
                    if (write) Array.Copy(data, done, Data, at, n); else Array.Copy(Data, at, data, done, n);
                    done += n; at = 0;
                }
            }
            return true;
        }
    }
}
