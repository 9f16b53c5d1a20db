// Stand-in for Unity's sound: AudioClip (keeps its samples, interleaved by channel) and
// AudioSource.PlayClipAtPoint, which, having no speakers to play on, tells the host through the
// static event ClipPlayedAtPoint what was played, where and how loud.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private readonly float[] m_Data;
        private readonly int m_Channels;

        private AudioClip(string name, int lengthSamples, int channels)
        {
            this.name = name;
            m_Channels = channels;
            m_Data = new float[lengthSamples * channels];
        }

        // Streamed clips fill themselves through a callback the mod never gives, so stream changes nothing here.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip(name, lengthSamples, channels);

        // Writes from frame offsetSamples on; data past the end wraps to the start, as in Unity.
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (m_Data.Length == 0) return false;
            int start = offsetSamples * m_Channels;
            for (int i = 0; i < data.Length; i++)
                m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }
    }

    public class AudioSource : Component
    {
        // Raised for every PlayClipAtPoint: the clip, the world position, the volume.
        public static event Action<AudioClip, Vector3, float>? ClipPlayedAtPoint;

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) =>
            ClipPlayedAtPoint?.Invoke(clip, position, volume);
    }
}
