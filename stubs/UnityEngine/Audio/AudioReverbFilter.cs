// Stand-in for the Unity engine, written for this project: AudioReverbFilter (a small comb/allpass room reverb run by the mixer thread) and AudioReverbPreset.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Only User is defined here, whereas Unity's AudioReverbPreset also names its built-in rooms,
    /// from Off and Generic through the other environment presets.
    /// </summary>
    public enum AudioReverbPreset { User = 27 }

    public sealed class AudioReverbFilter : Behaviour
    {
        /// <summary>
        /// In this stub this is a plain field that Latch never reads, so assigning a preset leaves
        /// the parameters below as they are; in Unity, choosing a preset loads that preset's
        /// parameter values.
        /// </summary>
        public AudioReverbPreset reverbPreset = AudioReverbPreset.User;
        // Levels in millibels, times in seconds, frequencies in Hz, diffusion and density in percent.
        public float dryLevel, room = -1000f, roomHF = -100f, roomLF, decayTime = 1.49f, decayHFRatio = .83f,
            reflectionsLevel = -2602f, reflectionsDelay = .007f, reverbLevel = 200f, reverbDelay = .011f,
            hfReference = 5000f, lfReference = 250f, diffusion = 100f, density = 100f;

        internal sealed class Settings
        {
            internal float Dry, Early, Late, Damp, Diffuse, HighGain, LowGain, HighPole, LowPole;
            internal float[] Feedback = new float[4];
            internal int[] Combs = new int[4];
            internal int EarlyDelay, LateDelay, Rate;
        }

        static readonly int[] CombBase = { 1116, 1188, 1277, 1356 }, AllpassBase = { 556, 441 };
        static float Gain(float millibels) => (float)Math.Pow(10, millibels / 2000.0);

        // Main thread, once a frame: the mixer uses these values until the next frame.
        internal Settings Latch(int rate)
        {
            var s = new Settings { Rate = rate, Dry = Gain(dryLevel), Damp = Mathf.Clamp(1f - decayHFRatio, 0f, .9f) };
            float roomGain = Gain(room);
            s.Early = roomGain * Gain(reflectionsLevel); s.Late = roomGain * Gain(reverbLevel) * .25f;
            s.Diffuse = .7f * Mathf.Clamp01(diffusion / 100f);
            s.HighGain = Gain(roomHF); s.LowGain = Gain(roomLF);
            s.HighPole = (float)Math.Exp(-2 * Math.PI * hfReference / rate); s.LowPole = (float)Math.Exp(-2 * Math.PI * lfReference / rate);
            s.EarlyDelay = (int)(Mathf.Clamp(reflectionsDelay, 0f, .3f) * rate);
            s.LateDelay = s.EarlyDelay + (int)(Mathf.Clamp(reverbDelay, 0f, .1f) * rate);
            float spacing = .5f + .5f * Mathf.Clamp01(density / 100f), decay = Mathf.Max(.1f, decayTime);
            for (int k = 0; k < 4; k++)
            {
                s.Combs[k] = Math.Max(1, (int)(CombBase[k] * spacing * rate / 44100f));
                s.Feedback[k] = (float)Math.Pow(10, -3.0 * s.Combs[k] / rate / decay);
            }
            return s;
        }

        // Mixer thread only.
        sealed class Channel
        {
            internal float[] Pre; internal int PreAt; internal float[][] Comb = new float[4][]; internal int[] CombAt = new int[4];
            internal float[] CombState = new float[4]; internal float[][] Pass = new float[2][]; internal int[] PassAt = new int[2];
            internal float High, Low;
        }
        Channel[] state;
        int stateRate;
        internal override void OnEngineAdded() => state = null;

        internal void Process(float[] data, int channels, Settings s)
        {
            if (state == null || state.Length != channels || stateRate != s.Rate)
            {
                stateRate = s.Rate; state = new Channel[channels];
                for (int c = 0; c < channels; c++)
                {
                    var ch = state[c] = new Channel { Pre = new float[(int)(.41f * s.Rate) + 2] };
                    for (int k = 0; k < 4; k++) ch.Comb[k] = new float[(int)(CombBase[k] * s.Rate / 44100f) + 2];
                    for (int k = 0; k < 2; k++) ch.Pass[k] = new float[Math.Max(1, (int)(AllpassBase[k] * s.Rate / 44100f))];
                }
            }
            for (int c = 0; c < channels; c++)
            {
                var ch = state[c]; int preLength = ch.Pre.Length;
                for (int i = c; i < data.Length; i += channels)
                {
                    float x = data[i];
                    ch.High = x + (ch.High - x) * s.HighPole; ch.Low = x + (ch.Low - x) * s.LowPole;
                    float shaped = ch.Low * s.LowGain + (ch.High - ch.Low) + (x - ch.High) * s.HighGain;
                    ch.Pre[ch.PreAt] = shaped;
                    float early = ch.Pre[(ch.PreAt - s.EarlyDelay + preLength) % preLength];
                    float late = ch.Pre[(ch.PreAt - s.LateDelay + preLength) % preLength], sum = 0f;
                    ch.PreAt = (ch.PreAt + 1) % preLength;
                    for (int k = 0; k < 4; k++)
                    {
                        float[] line = ch.Comb[k]; int length = Math.Min(s.Combs[k], line.Length), at = ch.CombAt[k] % length;
                        float y = line[at];
                        ch.CombState[k] = y * (1f - s.Damp) + ch.CombState[k] * s.Damp;
                        line[at] = late + ch.CombState[k] * s.Feedback[k];
                        ch.CombAt[k] = (at + 1) % length; sum += y;
                    }
                    for (int k = 0; k < 2; k++)
                    {
                        float[] line = ch.Pass[k]; int at = ch.PassAt[k]; float held = line[at];
                        line[at] = sum + held * s.Diffuse; sum = held - sum * s.Diffuse; ch.PassAt[k] = (at + 1) % line.Length;
                    }
                    data[i] = x * s.Dry + early * s.Early + sum * s.Late;
                }
            }
        }
    }
}
