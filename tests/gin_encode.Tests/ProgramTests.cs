/*
 * Runs the built GIN_encode.dll as a child process on synthetic WAV files and checks what it
 * produces. A valid 16-bit PCM chirp must become a .gin file whose header, tables and 4-bit frames
 * decode back at better than 40 dB SNR. A wrong argument count or an unreadable header must print
 * a specific message. Sweep makes samples, Wav wraps them with selectable header faults, Run
 * invokes the encoder and Decode reverses one frame.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace gin_encode.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh temporary directory
        /// where relative names like engine.wav resolve.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        string Run(params string[] args) {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GIN_encode.dll"));
            foreach (string arg in args) {
                info.ArgumentList.Add(arg);
            }
            using var process = Process.Start(info);
            // Output is read to the end before WaitForExit so a full pipe cannot stall the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Builds a phase-continuous chirp: channel c sweeps from 50(c+1) Hz toward 750(c+1) Hz at
        /// 22050 Hz with peak 12000/(c+1), so channel 1 spans 100 to about 1500 Hz at 6000.
        /// </summary>
        static short[,] Sweep(int channels, int count) {
            var x = new short[channels, count];
            for (int c = 0; c < channels; c++) {
                double phase = 0;
                for (int i = 0; i < count; i++) {
                    phase += 2 * Math.PI * (50 + 700.0 * i / count) * (c + 1) / 22050;
                    x[c, i] = (short)(12000 * Math.Sin(phase) / (c + 1));
                }
            }
            return x;
        }

        /// <summary>
        /// Only header fields follow riff, tag and bits; samples are always written as 16-bit,
        /// letting tests present headers the encoder must refuse.
        /// </summary>
        static byte[] Wav(short[,] x, bool extensible = false, string riff = "RIFF", ushort tag = 1, ushort bits = 16, bool list = false) {
            int channels = x.GetLength(0), count = x.GetLength(1);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The RIFF size starts as 0 and is patched at offset 4 once the total length is known.
            w.Write(Encoding.ASCII.GetBytes(riff)); w.Write(0); w.Write("WAVEfmt "u8);
            w.Write(extensible ? 40 : 16); w.Write(extensible ? (ushort)0xfffe : tag); w.Write((ushort)channels);
            w.Write(22050); w.Write(22050 * channels * 2); w.Write((ushort)(channels * 2)); w.Write(bits);
            if (extensible) {
                w.Write((ushort)22); w.Write(bits); w.Write(3);
                w.Write(new Guid("00000001-0000-0010-8000-00aa00389b71").ToByteArray());
            }
            if (list) {
                // An empty LIST INFO chunk between fmt and data, for which the tests expect the
                // encoder to report missing data.
                w.Write("LIST"u8); w.Write(4); w.Write("INFO"u8);
            }
            w.Write("data"u8); w.Write(count * channels * 2);
            for (int i = 0; i < count; i++) {
                for (int c = 0; c < channels; c++) {
                    w.Write(x[c, i]);
                }
            }
            w.Seek(4, SeekOrigin.Begin); w.Write((int)ms.Length - 8);
            return ms.ToArray();
        }

        // One EA-XAS frame: 4 header bytes, then 15 bytes of 4-bit nibbles, high nibble first.
        static void Decode(BinaryReader r, short[,] y, int c, int start) {
            int[] c1 = { 0, 240, 460, 392 }, c2 = { 0, 0, -208, -220 };
            uint head = r.ReadUInt32();
            // The low nibbles of each half word give the coefficient pair and shift; masking them
            // leaves the first two samples as sign-extended 16-bit values.
            int pair = (int)(head & 0xf), shift = (int)(head >> 16 & 0xf);
            int h2 = (short)(head & 0xfff0), h1 = (short)(head >> 16 & 0xfff0);
            y[c, start] = (short)h2; y[c, start + 1] = (short)h1;
            byte b = 0;
            for (int k = 2; k < 32; k++) {
                if (k % 2 == 0) {
                    b = r.ReadByte();
                }
                // Even k takes the high nibble, odd k the low one, both sign-extended to -8..7.
                int n = k % 2 == 0 ? (sbyte)b >> 4 : (sbyte)(b << 4) >> 4;
                // This parses as n << (20 - shift); with pair 0 and shift 12, n = 1 gives (256 +
                // 128) >> 8 = 1, the 0x80 rounding before scaling down.
                int s = Math.Clamp(((n << 20 - shift) + h1 * c1[pair] + h2 * c2[pair] + 0x80) >> 8, -32768, 32767);
                y[c, start + k] = (short)s;
                h2 = h1; h1 = s;
            }
        }

        [Theory]
        [InlineData(1, false, 900, 7000)]
        [InlineData(2, true, 7000, 900)]
        public void EncodesWavToGin(int channels, bool extensible, int rpm1, int rpm2) {
            // 4000 is a multiple of 32, giving exactly 125 frames per channel.
            const int count = 4000, elements = 20;
            short[,] x = Sweep(channels, count);
            File.WriteAllBytes(Path.Combine(dir, "engine.wav"), Wav(x, extensible));
            Run("engine.wav", rpm1.ToString(), rpm2.ToString(), elements.ToString());

            byte[] gin = File.ReadAllBytes(Path.Combine(dir, "engine.gin"));
            var r = new BinaryReader(new MemoryStream(gin));
            Assert.Equal("Gnsu20\0\0"u8.ToArray(), r.ReadBytes(8));
            // Rpm bounds are stored sorted whatever the argument order.
            Assert.Equal(Math.Min(rpm1, rpm2), r.ReadSingle());
            Assert.Equal(Math.Max(rpm1, rpm2), r.ReadSingle());
            Assert.Equal(new[] { 50, elements - 1, count, 22050 }, new[] { r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32() });
            for (int i = 0; i <= 50; i++) {
                // 51 offsets from 480 in steps of (4000 - 1380) / 50 = 52, reversed when rpm1
                // exceeds rpm2.
                Assert.Equal(480 + (rpm1 < rpm2 ? i : 50 - i) * ((count - 1380) / 50), r.ReadInt32());
            }
            int grain = r.ReadInt32();
            Assert.Equal(0, grain);
            for (int k = 1; k < elements; k++) {
                int next = r.ReadInt32();
                Assert.True(next > grain);
                grain = next;
            }
            Assert.Equal(count - 1, grain);

            var y = new short[channels, count];
            for (int f = 0; f < count / 32; f++) {
                for (int c = 0; c < channels; c++) {
                    Decode(r, y, c, f * 32);
                }
            }
            // Ending exactly here proves no bytes follow the last frame.
            Assert.Equal(gin.Length, r.BaseStream.Position);
            for (int c = 0; c < channels; c++) {
                double signal = 0, noise = 0;
                for (int i = 0; i < count / 32 * 32; i++) {
                    signal += x[c, i] * (double)x[c, i];
                    noise += (x[c, i] - y[c, i]) * (double)(x[c, i] - y[c, i]);
                }
                // Above 40 dB, error energy stays below a ten-thousandth of the signal energy.
                double snr = 10 * Math.Log10(signal / noise);
                Assert.True(snr > 40, $"channel {c}: {snr:F1} dB");
            }
        }

        [Fact]
        public void WrongArgumentCountPrintsUsage() {
            // Three arguments instead of four must print usage and write no .gin.
            Assert.Equal("Usage:\nGIN_encode [wav file] [rpm1] [rpm2] [elements]\n", Run("engine.wav", "900", "7000"));
            Assert.Empty(Directory.GetFiles(dir, "*.gin"));
        }

        [Theory]
        [InlineData("RIFX", 1, 16, false, "I need WAV file.")]
        [InlineData("RIFF", 3, 16, false, "Unknown WAV format.")]
        [InlineData("RIFF", 1, 24, false, "Only 16 bit WAV supported.")]
        [InlineData("RIFF", 1, 16, true, "Data not found.")]
        public void RefusesWavItCannotRead(string riff, ushort tag, ushort bits, bool list, string message) {
            File.WriteAllBytes(Path.Combine(dir, "engine.wav"), Wav(Sweep(1, 2000), riff: riff, tag: tag, bits: bits, list: list));
            // Trim drops the trailing newline so only the message text is compared.
            Assert.Equal(message, Run("engine.wav", "900", "7000", "20").Trim());
        }
    }
}
