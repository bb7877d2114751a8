using UnityEngine;

namespace RepoReplay;

/// <summary>Forwards AudioListener filter callback samples to the owning spatial audio recorder.</summary>
public sealed class SpatialAudioTap : MonoBehaviour
{
    internal ReplaySpatialAudio Owner;
    internal ReplaySpatialAudio.Track Track;
    void OnAudioFilterRead(float[] samples, int channels)
    {
        // Read once, so a concurrent clear of Owner cannot fall between the null check and the
        // call.
        ReplaySpatialAudio owner = Owner;
        if (!ReferenceEquals(owner, null)) owner.Capture(Track, samples, channels);
    }
}
