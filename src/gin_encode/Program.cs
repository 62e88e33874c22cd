using System;
using System.IO;

namespace gin_encode
{
    class Program
    {
        static FileStream fs, fsr;
        static BinaryWriter bw;
        static BinaryReader br;
        static int[,] samples = new int[8,128];
        static int channels = 1;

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
            br.ReadUInt32(); br.ReadUInt32(); br.ReadUInt32();
            marker = br.ReadUInt32();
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
            marker = br.ReadUInt32();
            if (marker != 0x61746164) { // 'data'
                Console.WriteLine("Data not found.");
                return;
            }
            int samples = br.ReadInt32() / channels / 2;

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
            int rpmstep = (samples - 480 - 900) / 50;

            int i, j;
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
                bw.Write((int)(Math.Pow(((double)k) / elements, 0.6) * (samples - 1)));
            }

            int isamp = samples / 32;
            int istep = isamp / 8;
            int lastinc = isamp - istep * 8 + 8;
            int l;
            for (l = 0; l < istep - 1; l++) {
                for (int v = 0; v < 8; v++) {
                    for (int w = 0; w < 32; w++) {
                        for (int c = 0; c < channels; c++) {
                            Program.samples[c, w] = br.ReadInt16();
                        }
                    }
                    Encode();
                }
            }
            for (l = 0; l < lastinc; l++) {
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

        static void Encode() {
            int[] prev = new int[4];
            int[] se0 = new int[4] { 0x0, 0xf0, 0x1cc, 0x188 };
            int[] se1 = new int[4] { 0x0, 0x0, -0xd0, -0xdc };
            int opmin, opmax;
            int qual;
            int optmin, optmax;
            int i, j, k, l, m;
            int opt;
            int c1s, c2s, isum;
            int besti = 0, bestj = 0;
            bool retry;
            int[,] ein = new int[8,32];
            byte[] dest = new byte[0x4c];
            int[] ein_work = new int[32];

            for (c1s = 0; c1s < channels; c1s++) {
                for (c2s = 0; c2s < 1; c2s++) {
                    isum = 0x40000000;
                    for (m = 0; m < 1 << 2; m++) {
                        opmax = 12;
                        opt = Program.samples[c1s, c2s * 32 + 0] + 8;
                        if (opt > 0x7fff) {
                            opt = 0x7fff;
                        }
                        opt = opt >> 4;
                        opt = opt << 4;
                        ein[m, 0] = opt;
                        opt = Program.samples[c1s, c2s * 32 + 1] + 8;
                        if (opt > 0x7fff) {
                            opt = 0x7fff;
                        }
                        opt = opt >> 4;
                        opt = opt << 4;
                        ein[m, 1] = opt;
                        ein_work[0] = ein[m, 0];
                        ein_work[1] = ein[m, 1];
                        do {
                            retry = false;
                            for (k = 2; k < 32; k++) {
                                qual = ein_work[k - 1] * se0[m] + ein_work[k - 2] * se1[m];
                                opt = ((1 << 19 - opmax) + (Program.samples[c1s, c2s * 32 + k] << 8) - qual) >> 20 - opmax;
                                if (opt > 7 || opt < -8) {
                                    if (opmax > 0) {
                                        opmax--;
                                        retry = true;
                                        break;
                                    }
                                    if (opt > 7) {
                                        opt = 7;
                                    }
                                    else if (opt < -8) {
                                        opt = -8;
                                    }
                                }
                                ein[m, k] = opt;
                                ein_work[k] = qual + (opt << 20 - opmax) + 0x80 >> 8;
                            }
                        } while (retry);
                        optmax = 0;
                        for (l = 2; l < 32; l++) {
                            optmax += Math.Abs(Program.samples[c1s, c2s * 32 + l] - ein_work[l]);
                        }
                        prev[m] = opmax;
                        opmin = m;
                        if (opmax < 12) {
                            opmax++;
                            for (j = 2; j < 32; j++) {
                                qual = ein_work[j - 1] * se0[m] + ein_work[j - 2] * se1[m];
                                opt = ((1 << 19 - opmax) + (Program.samples[c1s, c2s * 32 + j] << 8) - qual) >> 20 - opmax;
                                if (opt > 7) {
                                    opt = 7;
                                }
                                else if (opt < -8) {
                                    opt = -8;
                                }
                                ein[m + 4, j] = opt;
                                ein_work[j] = (qual + (opt << 20 - opmax) + 0x80) >> 8;
                            }
                            optmin = 0;
                            for (i = 2; i < 32; i++) {
                                optmin += Math.Abs(Program.samples[c1s, c2s * 32 + i] - ein_work[i]);
                            }
                            if (optmin < optmax) {
                                optmax = optmin;
                                prev[m] = opmax;
                                opmin = m + 4;
                            }
                        }
                        if (optmax < isum) {
                            isum = optmax;
                            besti = m;
                            bestj = opmin;
                        }
                    }
                    dest[c2s * 4] = (byte)((ein[besti, 0] & 0xf0) + besti);
                    dest[c2s * 4 + 1] = (byte)(ein[besti, 0] >> 8);
                    dest[c2s * 4 + 2] = (byte)((ein[besti, 1] & 0xf0) + prev[besti]);
                    dest[c2s * 4 + 3] = (byte)(ein[besti, 1] >> 8);
                    for (opmin = 1; opmin < 16; opmin++) {
                        dest[3 + opmin] = (byte)((ein[bestj, opmin * 2] << 4) + (ein[bestj, opmin * 2 + 1] & 0xf));
                    }
                }
                fs.Write(dest, 0, 0x13);
            }
        }
    }
}
