// Stand-in for the game, written for this project: the Photon networking and voice classes the plug-in reaches by name (offline game).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>
        /// Never assigned in this stub, so InRoom and IsConnected always read false, whereas Photon
        /// PUN reports the client's live connection and room state.
        /// </summary>
        public static bool InRoom { get; private set; }
        public static bool IsConnected { get; private set; }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        /// <summary>
        /// A plain field that stays false unless set, unlike PUN, where IsMine is worked out from
        /// the view's owner and the local player.
        /// </summary>
        public bool IsMine;
    }
}

namespace Photon.Voice
{
    public class FrameOut<T>
    {
        public T[] Buf { get; private set; }
        public bool EndOfStream { get; private set; }
        public FrameOut(T[] buf, bool endOfStream) { Buf = buf; EndOfStream = endOfStream; }
    }

    public class VoiceInfo
    {
        public int SamplingRate;
        public int Channels;
    }
}

namespace Photon.Voice.Unity
{
    public class RemoteVoiceLink
    {
        public Photon.Voice.VoiceInfo VoiceInfo;
        public RemoteVoiceLink(Photon.Voice.VoiceInfo info) { VoiceInfo = info; }
    }

    public class Speaker : MonoBehaviour
    {
        public RemoteVoiceLink RemoteVoice;
        public int PlayDelay = 200;
        AudioSource output;
        AudioClip ring;
        long written;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAudioFrame(Photon.Voice.FrameOut<float> frame)
        {
            var info = RemoteVoice?.VoiceInfo;
            if (info == null || info.Channels < 1) return;
            if (ring == null)
            {
                output = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
                ring = AudioClip.Create("Speaker", info.SamplingRate * 2, info.Channels, info.SamplingRate, false);
                output.clip = ring;
                output.loop = true;
            }
            if (frame.Buf != null && frame.Buf.Length > 0)
            {
                if (!output.isPlaying)
                {
                    ring.SetData(new float[ring.samples * ring.channels], 0);
                    written = output.timeSamples + (long)PlayDelay * info.SamplingRate / 1000;
                    output.Play();
                }
                ring.SetData(frame.Buf, (int)(written % ring.samples));
                written += frame.Buf.Length / info.Channels;
            }
            if (frame.EndOfStream) output.Stop();
        }
    }
}
