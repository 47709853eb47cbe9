// Stand-in for AudioImportLib, the game's audio import mod: decodes a music file into an AudioClip
// with its real samples. WAV goes through NAudio, MP3 through NLayer and OGG through NVorbis; FLAC
// is not decoded by this stand-in and throws NotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using NAudio.Wave;
using NLayer;
using NVorbis;
using UnityEngine;

namespace AudioImportLib
{
    public static class API
    {
        public static AudioClip LoadAudioClip(string path, bool dontDestroyOnLoad)
        {
            float[] samples;
            int channels, rate;
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".wav":
                    using (var wav = new WaveFileReader(path))
                    {
                        ISampleProvider sp = wav.ToSampleProvider();
                        channels = sp.WaveFormat.Channels;
                        rate = sp.WaveFormat.SampleRate;
                        samples = ReadAll(sp.Read);
                    }
                    break;
                case ".mp3":
                    using (var mp3 = new MpegFile(path))
                    {
                        channels = mp3.Channels;
                        rate = mp3.SampleRate;
                        samples = ReadAll(mp3.ReadSamples);
                    }
                    break;
                case ".ogg":
                    using (var ogg = new VorbisReader(path))
                    {
                        channels = ogg.Channels;
                        rate = ogg.SampleRate;
                        samples = ReadAll(ogg.ReadSamples);
                    }
                    break;
                default:
                    throw new NotSupportedException(Path.GetExtension(path) + " files are not decoded");
            }
            var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples.Length / channels, channels, rate, false);
            clip.SetData(new Il2CppStructArray<float>(samples), 0);
            return clip;
        }

        private static float[] ReadAll(Func<float[], int, int, int> read)
        {
            var all = new List<float>();
            var buf = new float[16384];
            int n;
            while ((n = read(buf, 0, buf.Length)) > 0) all.AddRange(new ArraySegment<float>(buf, 0, n));
            return all.ToArray();
        }
    }
}
