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
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".wav":
                    using (var wav = new WaveFileReader(path))
                    {
                        ISampleProvider sp = wav.ToSampleProvider();
                        return Clip(path, sp.WaveFormat.Channels, sp.WaveFormat.SampleRate, sp.Read);
                    }
                case ".mp3":
                    using (var mp3 = new MpegFile(path)) return Clip(path, mp3.Channels, mp3.SampleRate, mp3.ReadSamples);
                case ".ogg":
                    using (var ogg = new VorbisReader(path)) return Clip(path, ogg.Channels, ogg.SampleRate, ogg.ReadSamples);
                default:
                    throw new NotSupportedException(Path.GetExtension(path) + " files are not decoded");
            }
        }

        /// <summary>Reads every interleaved sample into a clip named after the file.</summary>
        private static AudioClip Clip(string path, int channels, int rate, Func<float[], int, int, int> read)
        {
            var all = new List<float>();
            var buf = new float[16384];
            int n;
            while ((n = read(buf, 0, buf.Length)) > 0) all.AddRange(new ArraySegment<float>(buf, 0, n));
            var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), all.Count / channels, channels, rate, false);
            clip.SetData(new Il2CppStructArray<float>(all.ToArray()), 0);
            return clip;
        }
    }
}
