// Stand-in for Unity's audio (UnityEngine.AudioModule, UnityEngine.Audio): clips hold their sample data,
// sources keep what is playing; nothing reaches a sound device.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency == 0 ? 0f : samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float time { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying { get; private set; }
        public AudioClip lastOneShot { get; private set; }

        public void Play() { isPlaying = clip != null; time = 0f; }

        /// <summary>The engine's frame: a playing source moves on through its clip, then loops or stops at its end.</summary>
        internal void Advance(float seconds)
        {
            if (!isPlaying || !isActiveAndEnabled) return;
            time += seconds * pitch;
            if (clip == null || time < clip.length) return;
            if (loop && clip.length > 0f) time %= clip.length;
            else { isPlaying = false; time = 0f; }
        }
        /// <summary>
        /// The delay is ignored and the clip starts at once, unlike Unity, which waits that many
        /// seconds first.
        /// </summary>
        public void PlayDelayed(float delay) => Play();
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        /// <summary>
        /// This only records the clip and ignores volumeScale; Unity plays the clip once, at that
        /// volume scale, alongside the source's own clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip) => lastOneShot = clip;
        public void PlayOneShot(AudioClip clip, float volumeScale) => lastOneShot = clip;
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AnimationCurve
    {
        private readonly Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AudioListener : Behaviour { }
    public sealed class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; }
}

// src/ opens UnityEngine.Audio but names nothing in it; this keeps the namespace present.
namespace UnityEngine.Audio
{
    internal static class NamespaceMarker { }
}
