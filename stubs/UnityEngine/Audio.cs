// A plain stand-in for Unity's engine audio (AudioClip, AudioSource, AudioType,
// UnityEngine.Audio.AudioMixerGroup), written from the plug-in's callers. Nothing is heard: each
// sound started is recorded, and a source plays for its clip's length.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.Audio
{
    /// <summary>A mixer group a source can be routed to.</summary>
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioType
    {
        MPEG
    }

    /// <summary>A sound; its length comes from the MPEG audio frames it was decoded from.</summary>
    public sealed class AudioClip : Object
    {
        private static readonly int[] Mpeg1Layer3Kbps = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
        private static readonly int[] Mpeg2Layer3Kbps = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
        private static readonly int[] Mpeg1Rates = { 44100, 48000, 32000 };

        private AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        /// <summary>The sound's length in seconds.</summary>
        public float length { get; }

        /// <summary>
        /// Reads an MP3 (Layer III) stream: skips an ID3v2 tag, then walks the frame headers to
        /// count samples. Throws when no audio frame is found.
        /// </summary>
        internal static AudioClip DecodeMpeg(string name, byte[] data)
        {
            int at = 0;
            if (data.Length >= 10 && data[0] == 'I' && data[1] == 'D' && data[2] == '3')
            {
                at = 10 + ((data[6] & 0x7f) << 21 | (data[7] & 0x7f) << 14 | (data[8] & 0x7f) << 7 | (data[9] & 0x7f));
            }
            int samples = 0;
            double seconds = 0;
            while (at + 4 <= data.Length)
            {
                int version = (data[at + 1] >> 3) & 3, layer = (data[at + 1] >> 1) & 3;
                int bitrateIndex = data[at + 2] >> 4, rateIndex = (data[at + 2] >> 2) & 3;
                bool sync = data[at] == 0xff && (data[at + 1] & 0xe0) == 0xe0;
                if (!sync || version == 1 || layer != 1 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3)
                {
                    if (samples > 0) { break; }
                    at++;
                    continue;
                }
                bool mpeg1 = version == 3;
                int rate = Mpeg1Rates[rateIndex] >> (mpeg1 ? 0 : version == 2 ? 1 : 2);
                int kbps = (mpeg1 ? Mpeg1Layer3Kbps : Mpeg2Layer3Kbps)[bitrateIndex];
                int perFrame = mpeg1 ? 1152 : 576;
                int frameBytes = perFrame / 8 * kbps * 1000 / rate + ((data[at + 2] >> 1) & 1);
                samples += perFrame;
                seconds += (double)perFrame / rate;
                at += frameBytes;
            }
            if (samples == 0) { throw new InvalidOperationException("No MPEG audio frames in " + name); }
            return new AudioClip(name, (float)seconds);
        }
    }

    /// <summary>
    /// Plays clips. Play and PlayOneShot add to the Started record; a source is playing while a
    /// looped clip has not been stopped or a clip has not run its length (at its pitch).
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        /// <summary>One sound started.</summary>
        public struct Record
        {
            public string clip;
            public float volume;
            public float pitch;
            public bool loop;

            public override string ToString()
            {
                IFormatProvider inv = CultureInfo.InvariantCulture;
                return clip + " v" + volume.ToString("0.##", inv) + " p" + pitch.ToString("0.##", inv) + (loop ? " loop" : "");
            }
        }

        /// <summary>Every sound started since the host last cleared it.</summary>
        public static readonly List<Record> Started = new List<Record>();

        private float _volume = 1f;
        private bool _looping;
        private double _endTime;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float pitch { get; set; } = 1f;
        public float volume { get { return _volume; } set { _volume = Mathf.Clamp01(value); } }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying => isActiveAndEnabled && (_looping || Time.timeAsDouble < _endTime);

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) { return; }
            _looping = loop;
            _endTime = Math.Max(_endTime, Time.timeAsDouble + Duration(clip));
            Started.Add(new Record { clip = clip.name, volume = volume, pitch = pitch, loop = loop });
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale)
        {
            if (oneShot == null || !isActiveAndEnabled) { return; }
            _endTime = Math.Max(_endTime, Time.timeAsDouble + Duration(oneShot));
            Started.Add(new Record { clip = oneShot.name, volume = volume * volumeScale, pitch = pitch, loop = false });
        }

        public void Stop()
        {
            _looping = false;
            _endTime = Time.timeAsDouble;
        }

        private double Duration(AudioClip c) { return c.length / Math.Max(0.01f, Math.Abs(pitch)); }
    }
}
