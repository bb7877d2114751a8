/*
 * Maps a quality preset to fixed capture rates, texture sizes and a particle limit, with the
 * motion rate taken from the caller for Medium and High.
 */
using System;

namespace RepoReplay
{
    public enum ReplayQuality { Low, Medium, High }

    public sealed class ReplayCaptureQuality
    {
        public readonly ReplayQuality Preset;
        public readonly int MotionRate, EffectRate, SurfaceSize, AtlasSize, ParticleLimit;

        public ReplayCaptureQuality(ReplayQuality preset, int highMotionRate)
        {
            Preset = preset;
            switch (preset)
            {
                case ReplayQuality.Low: MotionRate = 10; EffectRate = 5; SurfaceSize = 128; AtlasSize = 512; ParticleLimit = 128; break;
                // Medium caps the caller's rate at 15, so a highMotionRate of 30 gives 15 and one
                // of 12 stays 12.
                case ReplayQuality.Medium: MotionRate = Math.Min(15, highMotionRate); EffectRate = 8; SurfaceSize = 256; AtlasSize = 1024; ParticleLimit = 512; break;
                // High and any other enum value use the caller's rate unchanged and leave
                // particles effectively unlimited.
                default: MotionRate = highMotionRate; EffectRate = 10; SurfaceSize = 512; AtlasSize = 2048; ParticleLimit = int.MaxValue; break;
            }
        }
    }
}
