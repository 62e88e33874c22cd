/*
 * Converts a 16-bit PCM WAV file into a .gin file. Main checks the RIFF header and writes a header
 * of the two rpm values, a 51-entry position table and an element-position table. It then reads
 * the audio in 32-sample frames, interleaved by channel, into the shared samples field and calls
 * Encode once per frame. Encode compresses each channel of that frame into a 19-byte block and
 * writes it straight to the output stream, so Main must set channels and fill samples before every
 * call.
 */
using System;
using System.IO;

namespace gin_encode
{
    class Program
    {
        static FileStream fs, fsr;
        static BinaryWriter bw;
        static BinaryReader br;
        /// <summary>
        /// One frame of input: the first index is the channel and the second is the position; Main
        /// fills positions 0..31 for each channel before calling Encode.
        /// </summary>
        static int[,] samples = new int[8,128];
        static int channels = 1;

        /// <summary>
        /// Reverses byte order, e.g. 0x11223344 becomes 0x44332211.
        /// </summary>
        static uint swap(uint le) {
            uint b0 = (le & 0xff);
            uint b1 = ((le >> 8) & 0xff);
            uint b2 = ((le >> 16) & 0xff);
            uint b3 = ((le >> 24) & 0xff);
            return b0 * 0x1000000 + b1 * 0x10000 + b2 * 0x100 + b3;
        }

        static void Main(string[] args) {
            if (args.Length != 4) {
                Console.WriteLine("Usage:");
                Console.WriteLine("GIN_encode [wav file] [rpm1] [rpm2] [elements]");
                return;
            }
            float rpm1 = Convert.ToSingle(args[1]);
            float rpm2 = Convert.ToSingle(args[2]);
            // Kept as the last index, so an argument of 5 gives indices 0..4 and five
            // element-table entries.
            int elements = Convert.ToInt32(args[3]) - 1;

            fs = new FileStream(Path.GetFileNameWithoutExtension(args[0]) + ".gin", FileMode.Create);
            bw = new BinaryWriter(fs);

            fsr = new FileStream(args[0], FileMode.Open);
            br = new BinaryReader(fsr);
            uint marker;
            int samprate;
            marker = br.ReadUInt32();
            if (marker != 0x46464952) { // 'RIFF'
                Console.WriteLine("I need WAV file.");
                return;
            }
            // Skips the RIFF size, the WAVE id and the fmt chunk id.
            br.ReadUInt32(); br.ReadUInt32(); br.ReadUInt32();
            marker = br.ReadUInt32();
            // A fmt size of 16 is plain PCM with format tag 1; a size of 40 is the extensible
            // layout with tag 0xfffe, whose 24 trailing bytes are skipped below.
            if (marker == 0x10) { // PCM fmt chunk
                marker = br.ReadUInt16();
                if (marker != 1) {
                    Console.WriteLine("Unknown WAV format.");
                    return;
                }
                channels = br.ReadUInt16();
                samprate = br.ReadInt32(); br.ReadUInt32(); br.ReadUInt16();
                marker = br.ReadUInt16();
                if (marker != 16) {
                    Console.WriteLine("Only 16 bit WAV supported.");
                    return;
                }
            } else if (marker == 0x28) {
                marker = br.ReadUInt16();
                if (marker != 0xfffe) {
                    Console.WriteLine("Unknown WAV format.");
                    return;
                }
                channels = br.ReadUInt16();
                samprate = br.ReadInt32(); br.ReadUInt32(); br.ReadUInt16();
                marker = br.ReadUInt16();
                if (marker != 16) {
                    Console.WriteLine("Only 16 bit WAV supported.");
                    return;
                }
                br.ReadUInt32(); br.ReadUInt32(); br.ReadUInt32();
                br.ReadUInt32(); br.ReadUInt32(); br.ReadUInt32();
            } else {
                Console.WriteLine("Unknown WAV format.");
                return;
            }
            // The data chunk must directly follow fmt; any other chunk in between ends the run
            // here.
            marker = br.ReadUInt32();
            if (marker != 0x61746164) { // 'data'
                Console.WriteLine("Data not found.");
                return;
            }
            // Byte size divided by channels and by 2 bytes per sample gives samples per channel;
            // this local hides the field, hence Program.samples below.
            int samples = br.ReadInt32() / channels / 2;

            // The literal is a long, so 8 bytes are written. The smaller rpm always comes first,
            // then 50, the last element index, the sample count and the rate.
            bw.Write(0x303275736e47); // 'Gnsu20'
            if (rpm1 < rpm2) {
                bw.Write(rpm1); bw.Write(rpm2);
            } else {
                bw.Write(rpm2); bw.Write(rpm1);
            }
            bw.Write(50);
            bw.Write(elements);
            bw.Write(samples);
            bw.Write(samprate);
            // E.g. 10000 samples give (10000 - 1380) / 50 = 172, so the table runs from 480 to 480
            // + 50 * 172 = 9080.
            int rpmstep = (samples - 480 - 900) / 50;

            int i, j;
            // Ascending rpm writes the 51 positions low to high; otherwise the same values are
            // written high to low.
            if (rpm1 < rpm2) {
                for (i = 0; i <= 50; i++) {
                    bw.Write(480 + i * rpmstep);
                }
            } else {
                for (j = 50; j >= 0; j--) {
                    bw.Write(480 + j * rpmstep);
                }
            }
            for (int k = 0; k <= elements; k++) {
                // Positions grow as (k / elements)^0.6, so they crowd toward the end. With
                // elements 4 and 10000 samples, k = 2 maps to about 0.66 * 9999 ≈ 6597.
                bw.Write((int)(Math.Pow(((double)k) / elements, 0.6) * (samples - 1)));
            }

            // Samples past the last whole 32-sample frame are never read.
            int frames = samples / 32;
            int groups = frames / 8;
            // The loop below runs groups - 1 full groups of 8, then this many frames. With 100
            // frames: groups 12, lastFrames 12, and 88 + 12 = 100.
            int lastFrames = frames - groups * 8 + 8;
            int l;
            for (l = 0; l < groups - 1; l++) {
                for (int v = 0; v < 8; v++) {
                    for (int w = 0; w < 32; w++) {
                        for (int c = 0; c < channels; c++) {
                            Program.samples[c, w] = br.ReadInt16();
                        }
                    }
                    Encode();
                }
            }
            for (l = 0; l < lastFrames; l++) {
                for (int w = 0; w < 32; w++) {
                    for (int c = 0; c < channels; c++) {
                        Program.samples[c, w] = br.ReadInt16();
                    }
                }
                Encode();
            }

            bw.Close();
            fs.Close();

            br.Close();
            fsr.Close();
        }

        /// <summary>
        /// Tries four predictor filters on each channel of the current frame. Each trial picks the
        /// largest shift whose 4-bit residuals fit. It also tries one step finer with clamping and
        /// keeps whichever trial has the lowest absolute error.
        /// </summary>
        static void Encode() {
            int[] shifts = new int[4];
            // Each pair of predictor weights is scaled by 256, matching the samples shifted left
            // by 8 below.
            int[] coef0 = new int[4] { 0x0, 0xf0, 0x1cc, 0x188 };
            int[] coef1 = new int[4] { 0x0, 0x0, -0xd0, -0xdc };
            int row, shift;
            int prediction;
            int finerError, error;
            int i, j, k, l, m;
            int value;
            int c, block, bestError;
            int bestFilter = 0, bestRow = 0;
            bool retry;
            int[,] codes = new int[8,32];
            byte[] dest = new byte[0x4c];
            int[] decoded = new int[32];

            for (c = 0; c < channels; c++) {
                for (block = 0; block < 1; block++) {
                    bestError = 0x40000000;
                    for (m = 0; m < 1 << 2; m++) {
                        shift = 12;
                        // The first two samples are stored whole: +8 rounds, the value is capped
                        // at 0x7fff, and the low nibble is cleared, e.g. 1000 becomes 1008.
                        value = Program.samples[c, block * 32 + 0] + 8;
                        if (value > 0x7fff) {
                            value = 0x7fff;
                        }
                        value = value >> 4;
                        value = value << 4;
                        codes[m, 0] = value;
                        value = Program.samples[c, block * 32 + 1] + 8;
                        if (value > 0x7fff) {
                            value = 0x7fff;
                        }
                        value = value >> 4;
                        value = value << 4;
                        codes[m, 1] = value;
                        decoded[0] = codes[m, 0];
                        decoded[1] = codes[m, 1];
                        do {
                            retry = false;
                            for (k = 2; k < 32; k++) {
                                prediction = decoded[k - 1] * coef0[m] + decoded[k - 2] * coef1[m];
                                // The residual is rounded and divided by 2^(20 - shift), so a
                                // smaller shift means a coarser step. At shift 12, (s << 8) -
                                // prediction + 256 is shifted right by 8.
                                value = ((1 << 19 - shift) + (Program.samples[c, block * 32 + k] << 8) - prediction) >> 20 - shift;
                                if (value > 7 || value < -8) {
                                    // An out-of-range residual lowers shift and restarts the frame
                                    // from k = 2. Only at shift 0 are values clamped to -8..7.
                                    if (shift > 0) {
                                        shift--;
                                        retry = true;
                                        break;
                                    }
                                    if (value > 7) {
                                        value = 7;
                                    }
                                    else if (value < -8) {
                                        value = -8;
                                    }
                                }
                                codes[m, k] = value;
                                // This rebuilds the sample exactly as a decoder would, so later
                                // predictions follow decoded values, not the input.
                                decoded[k] = prediction + (value << 20 - shift) + 0x80 >> 8;
                            }
                        } while (retry);
                        error = 0;
                        for (l = 2; l < 32; l++) {
                            error += Math.Abs(Program.samples[c, block * 32 + l] - decoded[l]);
                        }
                        shifts[m] = shift;
                        row = m;
                        // This retries with shift + 1, a finer step, clamping overflows. Its codes
                        // go to row m + 4 so the coarser row m survives.
                        if (shift < 12) {
                            shift++;
                            for (j = 2; j < 32; j++) {
                                prediction = decoded[j - 1] * coef0[m] + decoded[j - 2] * coef1[m];
                                value = ((1 << 19 - shift) + (Program.samples[c, block * 32 + j] << 8) - prediction) >> 20 - shift;
                                if (value > 7) {
                                    value = 7;
                                }
                                else if (value < -8) {
                                    value = -8;
                                }
                                codes[m + 4, j] = value;
                                decoded[j] = (prediction + (value << 20 - shift) + 0x80) >> 8;
                            }
                            finerError = 0;
                            for (i = 2; i < 32; i++) {
                                finerError += Math.Abs(Program.samples[c, block * 32 + i] - decoded[i]);
                            }
                            if (finerError < error) {
                                error = finerError;
                                shifts[m] = shift;
                                row = m + 4;
                            }
                        }
                        if (error < bestError) {
                            bestError = error;
                            bestFilter = m;
                            bestRow = row;
                        }
                    }
                    // The header holds sample 0 with the filter index in its low nibble, then
                    // sample 1 with the shift in its low nibble. E.g. 1008 with filter 2 gives
                    // bytes 0xF2 and 0x03.
                    dest[block * 4] = (byte)((codes[bestFilter, 0] & 0xf0) + bestFilter);
                    dest[block * 4 + 1] = (byte)(codes[bestFilter, 0] >> 8);
                    dest[block * 4 + 2] = (byte)((codes[bestFilter, 1] & 0xf0) + shifts[bestFilter]);
                    dest[block * 4 + 3] = (byte)(codes[bestFilter, 1] >> 8);
                    // Residuals 2..31 are packed two per byte into dest[4..18], the high nibble
                    // first.
                    for (i = 1; i < 16; i++) {
                        dest[3 + i] = (byte)((codes[bestRow, i * 2] << 4) + (codes[bestRow, i * 2 + 1] & 0xf));
                    }
                }
                // Only the 4 header bytes and 15 packed bytes, 19 in all, are written per channel.
                fs.Write(dest, 0, 0x13);
            }
        }
    }
}
