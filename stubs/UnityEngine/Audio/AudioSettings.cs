// Stand-in for the Unity engine, written for this project: AudioSettings (output rate and the speakers' WAV file).
using UnityEngine.Audio;

namespace UnityEngine
{
    public static class AudioSettings
    {
        public static int outputSampleRate => AudioEngine.OutputRate;

        // Stand-in setting: when it names a file, the speakers write the final mix there (16-bit stereo WAV).
        public static string OutputWavPath { get => AudioEngine.OutputPath; set => AudioEngine.OutputPath = value; }
    }
}
