// Stand-in for Unity's clock and audio (UnityEngine): Time, which the host advances each frame, and
// AudioClip / AudioSource, which keep samples and play against unscaled time without a sound.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        /// <summary>One frame of dt real seconds; game time runs at timeScale.</summary>
        public static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // The stream argument is ignored, so the clip always holds all of its samples.
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(Il2CppStructArray<float> values, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length && start + i < data.Length; i++) data[start + i] = values[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private float startedAt, pausedAt;
        public AudioClip clip;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread;
        public bool playOnAwake = true, loop;
        public AudioRolloffMode rolloffMode;
        public int priority = 128;

        /// <summary>The clip of the last PlayOneShot.</summary>
        public AudioClip lastOneShot { get; private set; }

        public bool isPlaying { get { Run(); return playing; } }

        public float time
        {
            get { Run(); return playing ? Time.unscaledTime - startedAt : pausedAt; }
            set { pausedAt = value; startedAt = Time.unscaledTime - value; }
        }

        // Playback follows unscaled time; at the clip's end it stops and rewinds to 0.
        private void Run()
        {
            // The loop flag is not checked here, so a looping clip still stops at its end, unlike
            // Unity, which restarts it.
            if (playing && (clip == null || Time.unscaledTime - startedAt >= clip.length)) { playing = false; pausedAt = 0f; }
        }

        public void Play()
        {
            if (clip == null) return;
            float from = time;
            playing = true;
            startedAt = Time.unscaledTime - from;
        }

        public void Pause() { pausedAt = time; playing = false; }
        public void Stop() { playing = false; pausedAt = 0f; }
        /// <summary>
        /// Only records the clip: volumeScale is ignored and nothing plays, unlike Unity, which
        /// plays the clip over the source.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale) { lastOneShot = c; }
    }
}
