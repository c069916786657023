// Stand-in for Mono.Android (Android.*/Java.*) (not served): the PNG reading and writing behind BitmapFactory and Bitmap.Compress.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Android.Graphics
{
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly uint[] CrcTable = BuildCrcTable();

        /// <summary>Writes 8-bit RGBA, unfiltered rows, and each text as a tEXt "Comment" chunk.</summary>
        public static void Write(Stream stream, int width, int height, int[] pixels, IList<string> texts)
        {
            stream.Write(Signature, 0, Signature.Length);

            byte[] header = new byte[13];
            PutInt(header, 0, width);
            PutInt(header, 4, height);
            header[8] = 8;
            header[9] = 6;
            WriteChunk(stream, "IHDR", header);

            using (MemoryStream compressed = new MemoryStream())
            {
                using (ZLibStream zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                {
                    byte[] row = new byte[1 + width * 4];
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            int argb = pixels[y * width + x];
                            row[1 + x * 4] = (byte)(argb >> 16);
                            row[2 + x * 4] = (byte)(argb >> 8);
                            row[3 + x * 4] = (byte)argb;
                            row[4 + x * 4] = (byte)(argb >> 24);
                        }
                        zlib.Write(row, 0, row.Length);
                    }
                }
                WriteChunk(stream, "IDAT", compressed.ToArray());
            }

            foreach (string text in texts)
            {
                WriteChunk(stream, "tEXt", Encoding.Latin1.GetBytes("Comment\0" + text));
            }
            WriteChunk(stream, "IEND", new byte[0]);
        }

        /// <summary>Reads a non-interlaced PNG of any colour type and bit depth into ARGB pixels; null if the data is no such PNG.</summary>
        public static int[] Read(byte[] data, int offset, int length, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (length < Signature.Length || !new ReadOnlySpan<byte>(data, offset, Signature.Length).SequenceEqual(Signature))
            {
                return null;
            }

            int depth = 0;
            int colorType = 0;
            int interlace = 0;
            byte[] palette = new byte[0];
            byte[] transparency = new byte[0];
            MemoryStream idat = new MemoryStream();
            int pos = offset + Signature.Length;
            int end = offset + length;
            while (pos + 8 <= end)
            {
                int size = GetInt(data, pos);
                string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (size < 0 || body + size > end)
                {
                    return null;
                }
                if (type == "IHDR")
                {
                    width = GetInt(data, body);
                    height = GetInt(data, body + 4);
                    depth = data[body + 8];
                    colorType = data[body + 9];
                    interlace = data[body + 12];
                }
                else if (type == "PLTE")
                {
                    palette = new byte[size];
                    Array.Copy(data, body, palette, 0, size);
                }
                else if (type == "tRNS")
                {
                    transparency = new byte[size];
                    Array.Copy(data, body, transparency, 0, size);
                }
                else if (type == "IDAT")
                {
                    idat.Write(data, body, size);
                }
                else if (type == "IEND")
                {
                    break;
                }
                pos = body + size + 4;
            }

            int channels = colorType == 2 ? 3 : colorType == 4 ? 2 : colorType == 6 ? 4 : 1;
            if (width <= 0 || height <= 0 || interlace != 0 || (depth != 1 && depth != 2 && depth != 4 && depth != 8 && depth != 16))
            {
                return null;
            }

            int bitsPerPixel = channels * depth;
            int stride = (width * bitsPerPixel + 7) / 8;
            int filterStep = Math.Max(1, bitsPerPixel / 8);
            byte[] raw = new byte[height * (stride + 1)];
            idat.Position = 0;
            try
            {
                using (ZLibStream zlib = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    zlib.ReadExactly(raw, 0, raw.Length);
                }
            }
            catch (Exception e) when (e is InvalidDataException || e is EndOfStreamException)
            {
                return null;
            }

            int[] pixels = new int[width * height];
            byte[] previous = new byte[stride];
            byte[] row = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
                Unfilter(filter, row, previous, filterStep);
                for (int x = 0; x < width; x++)
                {
                    pixels[y * width + x] = ToArgb(row, x, channels, depth, colorType, palette, transparency);
                }
                byte[] swap = previous;
                previous = row;
                row = swap;
            }
            return pixels;
        }

        private static void Unfilter(int filter, byte[] row, byte[] previous, int step)
        {
            for (int i = 0; i < row.Length; i++)
            {
                int left = i >= step ? row[i - step] : 0;
                int up = previous[i];
                int upLeft = i >= step ? previous[i - step] : 0;
                int add = 0;
                if (filter == 1)
                {
                    add = left;
                }
                else if (filter == 2)
                {
                    add = up;
                }
                else if (filter == 3)
                {
                    add = (left + up) / 2;
                }
                else if (filter == 4)
                {
                    int p = left + up - upLeft;
                    int pa = Math.Abs(p - left);
                    int pb = Math.Abs(p - up);
                    int pc = Math.Abs(p - upLeft);
                    add = pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft;
                }
                row[i] = (byte)(row[i] + add);
            }
        }

        private static int ToArgb(byte[] row, int x, int channels, int depth, int colorType, byte[] palette, byte[] transparency)
        {
            int[] sample = new int[channels];
            for (int c = 0; c < channels; c++)
            {
                int index = x * channels + c;
                if (depth == 16)
                {
                    sample[c] = row[index * 2];
                }
                else if (depth == 8)
                {
                    sample[c] = row[index];
                }
                else
                {
                    int bit = index * depth;
                    int value = (row[bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
                    sample[c] = colorType == 3 ? value : value * 255 / ((1 << depth) - 1);
                }
            }

            int alpha = 255;
            int red;
            int green;
            int blue;
            if (colorType == 3)
            {
                int entry = sample[0];
                if (entry * 3 + 2 >= palette.Length)
                {
                    return 0;
                }
                red = palette[entry * 3];
                green = palette[entry * 3 + 1];
                blue = palette[entry * 3 + 2];
                if (entry < transparency.Length)
                {
                    alpha = transparency[entry];
                }
            }
            else if (colorType == 2 || colorType == 6)
            {
                red = sample[0];
                green = sample[1];
                blue = sample[2];
                if (colorType == 6)
                {
                    alpha = sample[3];
                }
            }
            else
            {
                red = green = blue = sample[0];
                if (colorType == 4)
                {
                    alpha = sample[1];
                }
            }
            return (alpha << 24) | (red << 16) | (green << 8) | blue;
        }

        private static void WriteChunk(Stream stream, string type, byte[] body)
        {
            byte[] head = new byte[8];
            PutInt(head, 0, body.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            uint crc = Crc(0xFFFFFFFFu, head, 4, 4);
            crc = Crc(crc, body, 0, body.Length) ^ 0xFFFFFFFFu;
            byte[] tail = new byte[4];
            PutInt(tail, 0, (int)crc);
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Write(tail, 0, tail.Length);
        }

        private static uint Crc(uint crc, byte[] data, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }

        private static void PutInt(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static int GetInt(byte[] buffer, int offset)
        {
            return (buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3];
        }
    }
}
