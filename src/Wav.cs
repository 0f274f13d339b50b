/*
 * Builds an AudioClip from an embedded 16-bit PCM WAV by reading the header fields, walking the
 * RIFF chunks to find the sample data, and converting the samples to floats.
 */
using System;
using UnityEngine;

namespace Mannequin
{
    static class Wav
    {
        /// <summary>Builds an AudioClip from embedded 16-bit PCM WAV data</summary>
        public static AudioClip Load(string resource, string clipName)
        {
            var data = Resource.Embedded(resource);
            // These are fixed header offsets: channels at 22, sample rate at 24 and bits per
            // sample at 34.
            int ch = BitConverter.ToInt16(data, 22);
            int rate = BitConverter.ToInt32(data, 24);
            int bits = BitConverter.ToInt16(data, 34);
            if (bits != 16) throw new Exception("only 16-bit PCM");
            // find the data chunk
            int p = 12, dataStart = -1, dataLen = 0;
            while (p + 8 <= data.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(data, p, 4);
                int len = BitConverter.ToInt32(data, p + 4);
                if (id == "data") { dataStart = p + 8; dataLen = len; break; }
                // Skips the 8-byte chunk header, the chunk body and, for odd lengths, one pad
                // byte.
                p += 8 + len + (len & 1);
            }
            if (dataStart < 0) throw new Exception("no data chunk");
            int samples = dataLen / 2;
            var floats = new float[samples];
            for (int i = 0; i < samples; i++)
                floats[i] = BitConverter.ToInt16(data, dataStart + i * 2) / 32768f;
            // The clip length is in frames, so 1000 stereo samples make 500 frames.
            var clip = AudioClip.Create(clipName, samples / ch, ch, rate, false);
            clip.SetData(floats, 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }
    }
}
