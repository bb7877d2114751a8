/*
 * Unity audio-thread filter hooks: AudioTap passes each mixed buffer to the owner's CaptureMix,
 * and AudioOutput lets the owner's Render fill its buffer, or zeroes it when no owner is set.
 */
using UnityEngine;

namespace RepoReplay;

public sealed class AudioTap : MonoBehaviour
{
    internal ReplayAudio Owner;
    internal AudioListener Listener;
    void OnAudioFilterRead(float[] samples, int channels) => Owner?.CaptureMix(samples, channels);
}

public sealed class AudioOutput : MonoBehaviour
{
    internal ReplayAudio Owner;
    void OnAudioFilterRead(float[] samples, int channels)
    {
        if (Owner == null)
        {
            System.Array.Clear(samples, 0, samples.Length);
            return;
        }
        Owner.Render(samples, channels);
    }
}
