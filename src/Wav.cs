/*
 * Parses a RIFF WAVE byte array for its format fields and sample data, and converts one stored
 * sample to a float. Header walks chunks from offset 12 and returns at the first "data" chunk, so
 * defaults stand unless a "fmt " chunk precedes it. Callers pass its bits and fmt to Sample at
 * positions inside the data range.
 */
using System;

namespace VelraNia {
    public static class Wav {
        public static void Header(byte[] b, out int channels, out int rate, out int bits, out int fmt, out int dataPos, out int dataLen) {
            channels = 1; rate = 44100; bits = 16; fmt = 1; dataPos = -1; dataLen = 0;
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') throw new Exception("not a WAV file");
            int p = 12;
            while (p + 8 <= b.Length) {
                string id = "" + (char)b[p] + (char)b[p + 1] + (char)b[p + 2] + (char)b[p + 3];
                int size = BitConverter.ToInt32(b, p + 4), d = p + 8;
                if (id == "fmt ") {
                    if (d + 16 > b.Length) throw new Exception("bad fmt chunk");
                    fmt = BitConverter.ToInt16(b, d); channels = BitConverter.ToInt16(b, d + 2);
                    rate = BitConverter.ToInt32(b, d + 4); bits = BitConverter.ToInt16(b, d + 14);
                    // For the extensible format code, the real format comes from the subformat
                    // field at chunk offset 24.
                    if (fmt == unchecked((short)0xFFFE)) {
                        if (d + 26 > b.Length) throw new Exception("bad fmt chunk");
                        fmt = BitConverter.ToInt16(b, d + 24);
                    }
                } else if (id == "data") {
                    // A negative size is treated as unbounded, and the length is clipped to the
                    // bytes actually present.
                    dataPos = d; dataLen = Math.Min(size < 0 ? int.MaxValue : size, b.Length - d);
                    // Trims to whole frames: with 16-bit stereo, a frame is 4 bytes, so 1027
                    // becomes 1024.
                    dataLen -= dataLen % Math.Max(1, bits / 8 * channels);
                    if (bits != 8 && bits != 16 && bits != 24 && bits != 32) throw new Exception("unsupported bit depth " + bits);
                    return;
                }
                if (size < 0 || size > b.Length - d) break;
                // Chunks are padded to an even length.
                p = d + size + (size & 1);
            }
            throw new Exception("no audio data");
        }
        public static float Sample(byte[] b, int p, int bits, int fmt) {
            switch (bits) {
                case 16: return (short)(b[p] | b[p + 1] << 8) / 32768f;
                // Placing the bytes in the top of an int and arithmetic-shifting right 8
                // sign-extends the value.
                case 24: return ((b[p] << 8 | b[p + 1] << 16 | b[p + 2] << 24) >> 8) / 8388608f;
                case 32: return fmt == 3 ? BitConverter.ToSingle(b, p) : BitConverter.ToInt32(b, p) / 2147483648f;
                // 8-bit samples are unsigned and centred on 128.
                default: return (b[p] - 128) / 128f;
            }
        }
    }
}
