/*
 * Builds WAV files in memory for the tests: a RIFF header, a 16-byte fmt chunk and a data chunk.
 */
using System;
using System.IO;

namespace Tests
{
    internal static class Wav
    {
        public static byte[] Make(int format, int bits, int channels, byte[] data)
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write("RIFF".ToCharArray()); w.Write(36 + data.Length); w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)format); w.Write((short)channels);
            w.Write(44100); w.Write(44100 * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
            w.Write("data".ToCharArray()); w.Write(data.Length); w.Write(data);
            return ms.ToArray();
        }

        // A sine of the given length in 16-bit PCM at the given rate.
        public static byte[] Pcm16(int rate, int channels, int frames)
        {
            var data = new byte[frames * channels * 2];
            for (int i = 0; i < frames * channels; i++) BitConverter.GetBytes((short)(8000 * Math.Sin(i * 0.05))).CopyTo(data, i * 2);
            var wav = Make(1, 16, channels, data);
            BitConverter.GetBytes(rate).CopyTo(wav, 24);
            return wav;
        }
    }
}
