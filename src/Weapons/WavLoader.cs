/*
 * Turns sound data into Unity AudioClips keyed by lowercase name. LoadFolder first fills a
 * dictionary with five synthesized mono clips. It then scans the top level of a folder for .wav
 * files and adds or replaces an entry for each one that Load can parse. Load reads the file bytes,
 * TryParse walks the RIFF chunks and converts every sample to a float, and CreateClip wraps the
 * float array in a clip that survives unused-asset unloading. Each synthesis method fills a float
 * buffer from fixed-seed noise and decaying sines, then FadeEnds and Normalize shape it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace Weapons
{
    // Loads .wav files and builds AudioClips.
    //
    // If a file can't be parsed correctly it is reported and skipped. Synthesized
    // stand-ins are always generated, so the weapon sounds exist even when the
    // folder has no usable .wav files.
    public static class WavLoader
    {
        /// <summary>
        /// Every synthesis loop turns time into sample index with this rate, and built-in clips are
        /// created at it. The fade lengths passed to FadeEnds are sample counts tuned for this
        /// rate: 1102 samples is about 25 ms here.
        /// </summary>
        private const int SynthSampleRate = 44100;

        /// <summary>
        /// Returns a fresh dictionary on each call; it is never null and always holds whichever
        /// built-ins were created successfully.
        /// </summary>
        public static Dictionary<string, AudioClip> LoadFolder(string folder)
        {
            var dict = new Dictionary<string, AudioClip>();

            // Synthesized stand-ins first: they guarantee every sound exists even
            // when the sounds folder is empty, and a real .wav overrides them.
            AddBuiltIn(dict, "ak47", BuildAk47Samples());
            AddBuiltIn(dict, "shotgun", BuildShotgunSamples());
            AddBuiltIn(dict, "reload", BuildReloadSamples());
            AddBuiltIn(dict, "fuse", BuildFuseSamples());
            AddBuiltIn(dict, "explosion", BuildExplosionSamples());

            // A null, empty or absent folder is not an error: the caller still gets the built-ins.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                MelonLogger.Warning("[WavLoader] Folder not found (using built-in weapon sounds only): " + folder);
                return dict;
            }

            var files = Directory.GetFiles(folder, "*.wav", SearchOption.TopDirectoryOnly);
            for (int i = 0; i < files.Length; i++)
            {
                // Keys are lowercased so that "AK47.wav" replaces the "ak47" built-in. When two
                // file names differ only in case, the one later in GetFiles order wins.
                string key = Path.GetFileNameWithoutExtension(files[i]).ToLowerInvariant();
                // Passing the key makes the clip's own name lowercase too. A file that fails to
                // parse returns null, so any built-in with that key stays in place.
                AudioClip clip = Load(files[i], key);
                if (clip != null)
                {
                    bool replaced = dict.ContainsKey(key);
                    dict[key] = clip;
                    MelonLogger.Msg("[WavLoader] Loaded '" + key + "' (" + clip.channels + "ch, "
                        + clip.frequency + " Hz, " + clip.length.ToString("0.00") + "s)"
                        + (replaced ? " [overrides built-in]" : ""));
                }
            }
            return dict;
        }

        /// <summary>
        /// With no clipName, the clip takes the file name without extension, with its case kept.
        /// Every failure, including exceptions from file access or clip creation, is logged and
        /// yields null rather than throwing.
        /// </summary>
        public static AudioClip Load(string path, string clipName = null)
        {
            try
            {
                if (!File.Exists(path))
                {
                    MelonLogger.Warning("[WavLoader] File not found: " + path);
                    return null;
                }
                float[] samples;
                int channels, sampleRate;
                string err;
                if (!TryParse(File.ReadAllBytes(path), out samples, out channels, out sampleRate, out err))
                {
                    MelonLogger.Error("[WavLoader] " + Path.GetFileName(path) + ": " + err);
                    return null;
                }
                return CreateClip(string.IsNullOrEmpty(clipName)
                                      ? Path.GetFileNameWithoutExtension(path) : clipName,
                                  samples, channels, sampleRate, Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[WavLoader] Failed to load " + path + ": " + ex);
                return null;
            }
        }

        /// <summary>
        /// The clip name gets a prefix, but the dictionary key does not. If synthesis throws, the
        /// key is just left out, unless a .wav of the same name supplies it later.
        /// </summary>
        private static void AddBuiltIn(Dictionary<string, AudioClip> dict, string key, float[] samples)
        {
            try
            {
                AudioClip clip = CreateClip("Weapons_Synth_" + key, samples, 1, SynthSampleRate, key);
                if (clip != null)
                {
                    dict[key] = clip;
                    MelonLogger.Msg("[WavLoader] Built-in sound '" + key + "' ready (" + clip.length.ToString("0.00") + "s).");
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[WavLoader] Failed to build sound '" + key + "': " + ex);
            }
        }

        /// <summary>
        /// channels must be positive, because it is used as a divisor. Callers pass either 1 or a
        /// count that TryParse has already checked is greater than zero.
        /// </summary>
        private static AudioClip CreateClip(string name, float[] samples, int channels,
                                            int sampleRate, string label)
        {
            // Integer division drops a trailing partial frame. For example, 5 samples in stereo
            // give 2 frames.
            int frames = samples.Length / channels;
            if (frames <= 0)
            {
                MelonLogger.Error("[WavLoader] " + label + ": no audio data.");
                return null;
            }
            AudioClip clip = AudioClip.Create(name, frames, channels, sampleRate, false);
            clip.SetData(new Il2CppStructArray<float>(samples), 0);
            // Keep the clip from being unloaded with unused assets.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        // ---- Built-in weapon sound synthesis (all 44.1 kHz mono) ----

        // AK-47 shot: a crack sweeping down in pitch, a powder-burst noise body with
        // an initial sizzle, and a short metallic receiver clatter.
        private static float[] BuildAk47Samples()
        {
            // Fixed seeds make every run produce the same noise, and therefore the same sound.
            int total = (int)(0.26f * SynthSampleRate); // 11466
            var samples = new float[total];
            var rng = new System.Random(1047);
            float phase = 0f, lpBand = 0f, hp = 0f;
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)SynthSampleRate;
                // A linear ramp over 0.7 ms (about 31 samples) removes the click a full-level
                // first sample would cause.
                float attack = Math.Min(1f, t / 0.0007f);

                // Crack: sine sweeping down from 1685 Hz to 135 Hz.
                float cf = 135f + 1550f * (float)Math.Exp(-t * 165.0);
                // The phase is accumulated rather than computed as sin(2πft) because the frequency
                // changes over time. Accumulating keeps the waveform continuous as the pitch
                // slides. At 10 ms, cf is about 135 + 1550·e^-1.65 ≈ 433 Hz.
                phase += 2f * Mathf.PI * cf / SynthSampleRate;
                float crack = (float)Math.Sin(phase) * (float)Math.Exp(-t * 42.0) * 0.75f;

                // Powder burst: noise low-passed for a "burr" body.
                float w = (float)(rng.NextDouble() * 2.0 - 1.0);
                // This is the one-pole low-pass coefficient. It starts near 0.70, which is bright,
                // and settles toward 0.14, which is dark, so the body loses its high end as it
                // decays.
                float band = 0.14f + 0.56f * (float)Math.Exp(-t * 45.0);
                lpBand += band * (w - lpBand);
                // High-passed copy of the same noise sizzles at the start.
                hp += 0.06f * (w - hp);
                // Subtracting the slow low-pass (coefficient 0.06) from the raw noise leaves only
                // the high frequencies.
                float sizzle = (w - hp) * (float)Math.Exp(-t * 62.0) * 0.70f;
                float body = lpBand * ((0.75f * (float)Math.Exp(-t * 28.0)
                                      + 0.25f * (float)Math.Exp(-t * 13.0)));

                // Metallic receiver clatter 16ms in.
                float clatter = 0f;
                float tc = t - 0.016f;
                // The clatter is silent before 16 ms. It starts at phase zero, so there is no step
                // when it switches on.
                if (tc > 0f)
                    clatter = ((float)Math.Sin(2.0 * Math.PI * 2650.0 * tc) * 0.65f
                             + (float)Math.Sin(2.0 * Math.PI * 3900.0 * tc) * 0.35f)
                              * (float)Math.Exp(-tc * 185.0) * 0.16f;

                float v = attack * (crack + sizzle + body + clatter);
                samples[i] = (float)Math.Tanh(v * 1.45); // soft limiter, no harsh clipping
            }
            FadeEnds(samples, 16, 1102);
            // Normalizing after the tanh rescales the limited signal so its loudest sample lands
            // exactly on the target.
            Normalize(samples, 0.92f);
            return samples;
        }

        // Pump shotgun: one large burst with a long tail.
        private static float[] BuildShotgunSamples()
        {
            int total = (int)(0.46f * SynthSampleRate); // 20286
            var samples = new float[total];
            var rng = new System.Random(2048);
            float phase = 0f, lp1 = 0f, lp2 = 0f;
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)SynthSampleRate;
                float attack = Math.Min(1f, t / 0.0010f);

                // Boom: sine sweeping down from 282 Hz to 42 Hz.
                float bf = 42f + 240f * (float)Math.Exp(-t * 48.0);
                // This uses the same phase accumulation as the rifle crack, so the 282-to-42 Hz
                // slide stays continuous.
                phase += 2f * Mathf.PI * bf / SynthSampleRate;
                float boom = (float)Math.Sin(phase) * (float)Math.Exp(-t * 14.0) * 0.95f;

                // Powder charge: low, heavily filtered noise.
                float w = (float)(rng.NextDouble() * 2.0 - 1.0);
                // The filter coefficient falls from 0.82 to 0.08, darkening the charge noise over
                // the first tens of milliseconds.
                float band = 0.08f + 0.74f * (float)Math.Exp(-t * 24.0);
                lp1 += band * (w - lp1);
                lp2 += 0.22f * (lp1 - lp2);           // second low-pass sharpens the thump
                float sizzle = w * (float)Math.Exp(-t * 50.0) * 0.45f;
                float body = lp2 * (0.75f * (float)Math.Exp(-t * 16.0)
                                  + 0.38f * (float)Math.Exp(-t * 7.2)); // chamber tail

                float v = attack * (boom + sizzle + body);
                // The drive is higher than the rifle's 1.45, so the peaks are compressed harder
                // before normalizing.
                samples[i] = (float)Math.Tanh(v * 1.75);
            }
            // The fade-out is 1984 samples, about 45 ms.
            FadeEnds(samples, 20, 1984);
            Normalize(samples, 0.94f);
            return samples;
        }

        // Reload: two short metallic clicks mixed with high-passed noise
        // (mag out at 0.03s, mag seated at 0.20s), 0.42s long.
        private static float[] BuildReloadSamples()
        {
            int total = (int)(0.42f * SynthSampleRate); // 18522
            var samples = new float[total];
            var rng = new System.Random(3072);
            float lp = 0f;
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)SynthSampleRate;
                // Noise is drawn on every sample, even where both clicks are silent, so the random
                // sequence and the filter state stay the same whatever the windows are.
                float w = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp += 0.35f * (w - lp);
                float hp = w - lp;
                float v = 0f;
                // Mag out "clack" at t=0.03s.
                float ta = t - 0.030f;
                // The window closes after 90 ms, when the envelope is e^(-0.09·135) ≈ 5e-6, so
                // cutting it off makes no audible step. It ends at 0.12 s, before the second event
                // starts, so the two never overlap.
                if (ta > 0f && ta < 0.090f)
                {
                    float env = Math.Min(1f, ta / 0.0005f) * (float)Math.Exp(-ta * 135.0);
                    float click = (float)Math.Sin(2.0 * Math.PI * 1850.0 * ta) * 0.55f
                                + (float)Math.Sin(2.0 * Math.PI * 3100.0 * ta) * 0.45f;
                    v += (click * 0.65f + hp * 0.45f) * env;
                }
                // Mag seating + slap at t=0.20s.
                float tb = t - 0.200f;
                // The window lasts 160 ms, and the envelope ends at e^(-13.6) ≈ 1e-6. Outside both
                // windows v stays zero, giving silence.
                if (tb > 0f && tb < 0.160f)
                {
                    float env = Math.Min(1f, tb / 0.0005f) * (float)Math.Exp(-tb * 85.0);
                    float mag = (float)Math.Sin(2.0 * Math.PI * 1150.0 * tb) * 0.5f
                              + (float)Math.Sin(2.0 * Math.PI * 2450.0 * tb) * 0.35f
                              + (float)Math.Sin(2.0 * Math.PI * 4100.0 * tb) * 0.2f;
                    v += (mag * 0.6f + hp * 0.55f) * env * 1.15f;
                }
                // No tanh is applied here. Only Normalize below limits the level.
                samples[i] = v;
            }
            FadeEnds(samples, 16, 882);
            Normalize(samples, 0.85f);
            return samples;
        }

        // Fuse: fast high-passed crackle with occasional sharp snaps, 1.50s long.
        private static float[] BuildFuseSamples()
        {
            int total = (int)(1.50f * SynthSampleRate); // 66150
            var samples = new float[total];
            var rng = new System.Random(4096);
            float pp = 0f, snap = 0f;
            // Snaps decay with a 3ms time constant.
            float sd = (float)Math.Exp(-1.0 / (0.003f * SynthSampleRate));
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)SynthSampleRate;
                float w = (float)(rng.NextDouble() * 2.0 - 1.0);
                // This difference filter keeps the rapid changes between neighbouring noise
                // samples and suppresses slow drift.
                float hp = w - pp * 0.72f;           // high-passed noise crackle
                pp = w;
                // At 0.0009 per sample, a snap starts about 40 times a second on average. It sets
                // the level to between 0.8 and 1.3 rather than adding to it. The extra random draw
                // shifts the whole noise sequence, so moving or removing it changes the entire
                // sound.
                if (rng.NextDouble() < 0.0009) snap = 0.8f + (float)rng.NextDouble() * 0.5f;
                snap *= sd;
                // This is a gentle 7.5 Hz flutter around a base level of 0.25.
                float rapid = 0.25f + 0.07f * (float)Math.Sin(2.0 * Math.PI * 7.5 * t);
                samples[i] = hp * (rapid + snap * 0.75f);
            }
            // The fuse fades in over 20 ms (882 samples) and out over 80 ms (3528 samples).
            FadeEnds(samples, 882, 3528);
            Normalize(samples, 0.80f);
            return samples;
        }

        // Explosion: low boom + noise crack + filtered rumble. Normalized loudest of
        // the set.
        private static float[] BuildExplosionSamples()
        {
            int total = (int)(1.15f * SynthSampleRate); // 50715
            var samples = new float[total];
            var rng = new System.Random(5120);
            float boomPhase = 0f, lp = 0f;
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)SynthSampleRate;
                float attack = Math.Min(1f, t / 0.0015f);
                // Boom: sine sweeping down from 159 Hz to 24 Hz.
                float bf = 24f + 135f * (float)Math.Exp(-t * 18.0);
                boomPhase += 2f * Mathf.PI * bf / SynthSampleRate;
                float boomE = (float)Math.Sin(boomPhase) * (float)Math.Exp(-t * 4.5) * 0.95f;
                float w = (float)(rng.NextDouble() * 2.0 - 1.0);
                // The small coefficient of 0.07 keeps only the low frequencies of the noise for
                // the rumble.
                lp += 0.07f * (w - lp);
                // Crack: short burst of raw noise.
                float crackE = w * (float)Math.Exp(-t * 32.0) * 0.7f;
                // Debris rumble: low-passed noise with a slow decay.
                float rumE = lp * (float)Math.Exp(-t * 3.3) * 1.15f;
                samples[i] = (float)Math.Tanh(attack * (boomE + crackE + rumE) * 1.6);
            }
            // The long 120 ms fade-out (5292 samples) lets the rumble tail reach zero smoothly.
            FadeEnds(samples, 24, 5292);
            Normalize(samples, 0.95f);
            return samples;
        }

        /// <summary>
        /// Both ramps scale from 0 up to just under 1: the first sample and the last sample become
        /// exactly zero. On a buffer shorter than a fade, that ramp spans the whole buffer, and
        /// both ramps can apply to the same samples.
        /// </summary>
        private static void FadeEnds(float[] samples, int fadeInSamples, int fadeOutSamples)
        {
            int n = samples.Length;
            {
                int m = Math.Min(fadeInSamples, n);
                for (int i = 0; i < m; i++) samples[i] *= i / (float)m;
            }
            {
                int m = Math.Min(fadeOutSamples, n);
                for (int i = 0; i < m; i++) samples[n - 1 - i] *= i / (float)m;
            }
        }

        /// <summary>
        /// Scales the whole buffer by a single gain so its largest absolute value equals
        /// targetPeak. For example, a peak of 0.5 with a target of 0.92 gives a gain of 1.84.
        /// </summary>
        private static void Normalize(float[] samples, float targetPeak)
        {
            float peak = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float a = Math.Abs(samples[i]);
                if (a > peak) peak = a;
            }
            // A buffer that is effectively silent is left unchanged, which avoids dividing by
            // zero.
            if (peak < 1e-6f) return;
            float gain = targetPeak / peak;
            for (int i = 0; i < samples.Length; i++) samples[i] *= gain;
        }

        // ---- WAV parsing (PCM 8/16/24/32-bit int, 32/64-bit float) ----

        private static string Ascii(byte[] d, int offset)
        {
            // When fewer than four bytes remain, it returns a value that matches none of the chunk
            // IDs the parser compares against.
            if (offset + 4 > d.Length) return string.Empty;
            return Encoding.ASCII.GetString(d, offset, 4);
        }

        private static bool TryParse(byte[] d, out float[] samples, out int channels,
                                     out int sampleRate, out string error)
        {
            samples = null; channels = 0; sampleRate = 0; error = null;
            // The 12-byte header holds the RIFF tag, the overall size and the WAVE tag. Chunks
            // start after it.
            if (d.Length < 12 || Ascii(d, 0) != "RIFF" || Ascii(d, 8) != "WAVE")
            {
                error = "Not a RIFF/WAVE file."; return false;
            }

            int format = 0, bits = 0, dataPos = -1, dataLen = 0;
            bool hasFmt = false;
            int pos = 12;
            while (pos + 8 <= d.Length)
            {
                string id = Ascii(d, pos);
                // The size is read as a signed int, so a stored size of 2^31 or more comes out
                // negative and is rejected below.
                int size = BitConverter.ToInt32(d, pos + 4);
                int body = pos + 8;
                if (size < 0 || body > d.Length) { error = "Corrupt chunk size."; return false; }

                // The fmt chunk must have at least 16 bytes present. The fields read are the
                // format code (offset 0), channels (2), sample rate (4) and bits per sample (14);
                // byte rate and block align are skipped. A later fmt chunk overwrites an earlier
                // one.
                if (id == "fmt " && body + 16 <= d.Length)
                {
                    format = BitConverter.ToUInt16(d, body);
                    channels = BitConverter.ToUInt16(d, body + 2);
                    sampleRate = BitConverter.ToInt32(d, body + 4);
                    bits = BitConverter.ToUInt16(d, body + 14);
                    // In the extensible format, the actual format code is the first two bytes of
                    // the sub-format GUID at body offset 24.
                    if (format == 0xFFFE && size >= 40 && body + 26 <= d.Length)
                        format = BitConverter.ToUInt16(d, body + 24); // true sub-format
                    hasFmt = true;
                }
                else if (id == "data")
                {
                    dataPos = body;
                    // A data chunk that claims more bytes than the file holds is cut to what is
                    // actually there.
                    dataLen = Math.Min(size, d.Length - body); // tolerate truncated files
                }
                // RIFF pads odd-sized chunks to an even length, hence the extra byte. The position
                // is computed in long so a huge size ends the walk instead of overflowing.
                long next = (long)body + size + (size & 1);
                if (next > int.MaxValue) break;
                pos = (int)next;
            }

            if (!hasFmt) { error = "Missing 'fmt ' chunk."; return false; }
            if (dataPos < 0 || dataLen <= 0) { error = "Missing 'data' chunk."; return false; }
            if (channels <= 0) { error = "Invalid channel count."; return false; }
            if (sampleRate <= 0) { error = "Invalid sample rate."; return false; }

            // Bit depths below 8 give zero here and are rejected. Other depths that are not a
            // whole number of bytes are rejected by the format switches below.
            int bytesPerSample = bits / 8;
            if (bytesPerSample <= 0) { error = "Invalid bit depth: " + bits; return false; }

            int totalSamples = dataLen / bytesPerSample;
            // The count is rounded down to whole frames. For example, 10 bytes of 16-bit stereo
            // give 5 samples, which become 4.
            totalSamples -= totalSamples % channels;
            if (totalSamples <= 0) { error = "No samples."; return false; }
            samples = new float[totalSamples];
            int p = dataPos;

            if (format == 1) // integer PCM
            {
                switch (bits)
                {
                    case 8:
                        // 8-bit PCM is unsigned and centred on 128: byte 0 maps to -1.0 and byte
                        // 255 to about 0.992.
                        for (int i = 0; i < totalSamples; i++, p++) samples[i] = (d[p] - 128) / 128f;
                        break;
                    case 16:
                        for (int i = 0; i < totalSamples; i++, p += 2)
                            samples[i] = BitConverter.ToInt16(d, p) / 32768f;
                        break;
                    case 24:
                        for (int i = 0; i < totalSamples; i++, p += 3)
                        {
                            // The three bytes are placed in the top of an int so the arithmetic
                            // shift below sign-extends them. For example, FF FF FF becomes
                            // 0xFFFFFF00, which is -1 after the shift.
                            int v = (d[p] << 8) | (d[p + 1] << 16) | (d[p + 2] << 24);
                            samples[i] = (v >> 8) / 8388608f;
                        }
                        break;
                    case 32:
                        for (int i = 0; i < totalSamples; i++, p += 4)
                            samples[i] = BitConverter.ToInt32(d, p) / 2147483648f;
                        break;
                    default:
                        error = "Unsupported PCM bit depth: " + bits; return false;
                }
            }
            else if (format == 3) // IEEE float
            {
                switch (bits)
                {
                    case 32:
                        for (int i = 0; i < totalSamples; i++, p += 4)
                            samples[i] = BitConverter.ToSingle(d, p);
                        break;
                    case 64:
                        for (int i = 0; i < totalSamples; i++, p += 8)
                            samples[i] = (float)BitConverter.ToDouble(d, p);
                        break;
                    default:
                        error = "Unsupported float bit depth: " + bits; return false;
                }
            }
            else
            {
                error = "Unsupported WAV format code " + format
                      + " (only PCM=1 and float=3 are supported; re-export as PCM 16-bit).";
                return false;
            }
            return true;
        }
    }
}
