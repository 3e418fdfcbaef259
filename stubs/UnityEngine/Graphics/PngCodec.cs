// Stand-in for the PNG codec inside Unity's ImageConversion (engine not available here).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static class PngCodec
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] s_Crc;

        static uint Crc(byte[] type, byte[] data)
        {
            if (s_Crc == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                s_Crc = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in type) crc = s_Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            foreach (byte b in data) crc = s_Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
        static void WriteBE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static uint ReadBE(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            WriteBE(s, (uint)data.Length); s.Write(t, 0, 4); s.Write(data, 0, data.Length); WriteBE(s, Crc(t, data));
        }

        // Texture rows run bottom-up, PNG rows top-down.
        public static byte[] Encode(int w, int h, Color32[] px, bool alpha)
        {
            int bpp = alpha ? 4 : 3, stride = w * bpp;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                var row = new byte[stride + 1];
                for (int y = h - 1; y >= 0; y--)
                {
                    row[0] = 0;
                    for (int x = 0; x < w; x++)
                    {
                        Color32 c = px[y * w + x]; int o = 1 + x * bpp;
                        row[o] = c.r; row[o + 1] = c.g; row[o + 2] = c.b; if (alpha) row[o + 3] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var ms = new MemoryStream();
            ms.Write(Signature, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)w); WriteBE(ihdr, (uint)h);
            ihdr.WriteByte(8); ihdr.WriteByte((byte)(alpha ? 6 : 2)); ihdr.WriteByte(0); ihdr.WriteByte(0); ihdr.WriteByte(0);
            Chunk(ms, "IHDR", ihdr.ToArray());
            Chunk(ms, "IDAT", raw.ToArray());
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }

        public static bool TryDecode(byte[] data, out int w, out int h, out Color32[] px)
        {
            w = h = 0; px = null;
            try { return Decode(data, out w, out h, out px); }
            catch (Exception) { return false; }
        }

        static bool Decode(byte[] d, out int w, out int h, out Color32[] px)
        {
            w = h = 0; px = null;
            if (d.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (d[i] != Signature[i]) return false;
            int depth = 0, ctype = 0, interlace = 0;
            byte[] pal = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= d.Length)
            {
                int len = (int)ReadBE(d, p); string type = System.Text.Encoding.ASCII.GetString(d, p + 4, 4); int o = p + 8;
                if (type == "IHDR") { w = (int)ReadBE(d, o); h = (int)ReadBE(d, o + 4); depth = d[o + 8]; ctype = d[o + 9]; interlace = d[o + 12]; }
                else if (type == "PLTE") { pal = new byte[len]; Array.Copy(d, o, pal, 0, len); }
                else if (type == "tRNS") { trns = new byte[len]; Array.Copy(d, o, trns, 0, len); }
                else if (type == "IDAT") idat.Write(d, o, len);
                else if (type == "IEND") break;
                // Each chunk is walked by its length field alone, and the 4-byte CRC after it is
                // skipped without being checked. The PNG format stores that CRC after every chunk
                // so that a decoder can catch a corrupted chunk.
                p = o + len + 4;
            }
            if (w <= 0 || h <= 0) return false;
            int channels = ctype == 0 ? 1 : ctype == 2 ? 3 : ctype == 3 ? 1 : ctype == 4 ? 2 : ctype == 6 ? 4 : 0;
            if (channels == 0) return false;
            byte[] raw;
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) using (var outp = new MemoryStream()) { z.CopyTo(outp); raw = outp.ToArray(); }

            var result = new Color32[w * h];
            int bitsPP = channels * depth, bpp = Math.Max(1, bitsPP / 8), pos = 0;
            int[][] passes = interlace == 1
                ? new[] { new[] { 0, 0, 8, 8 }, new[] { 4, 0, 8, 8 }, new[] { 0, 4, 4, 8 }, new[] { 2, 0, 4, 4 }, new[] { 0, 2, 2, 4 }, new[] { 1, 0, 2, 2 }, new[] { 0, 1, 1, 2 } }
                : new[] { new[] { 0, 0, 1, 1 } };
            foreach (int[] ps in passes)
            {
                int pw = (w - ps[0] + ps[2] - 1) / ps[2], ph = (h - ps[1] + ps[3] - 1) / ps[3];
                if (pw <= 0 || ph <= 0) continue;
                int stride = (pw * bitsPP + 7) / 8;
                var prev = new byte[stride]; var cur = new byte[stride];
                for (int y = 0; y < ph; y++)
                {
                    int f = raw[pos++];
                    Array.Copy(raw, pos, cur, 0, stride); pos += stride;
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        switch (f)
                        {
                            case 1: cur[i] += (byte)a; break;
                            case 2: cur[i] += (byte)b; break;
                            case 3: cur[i] += (byte)((a + b) / 2); break;
                            case 4: { int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c); cur[i] += (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c); break; }
                        }
                    }
                    for (int x = 0; x < pw; x++)
                    {
                        int X = ps[0] + x * ps[2], Y = ps[1] + y * ps[3];
                        result[(h - 1 - Y) * w + X] = Pixel(cur, x, channels, depth, ctype, pal, trns);
                    }
                    var t = prev; prev = cur; cur = t;
                }
            }
            px = result;
            return true;
        }

        static int Sample(byte[] row, int index, int depth)
        {
            if (depth == 8) return row[index];
            if (depth == 16) return row[index * 2];
            int perByte = 8 / depth, b = row[index / perByte], shift = 8 - depth * (index % perByte + 1);
            return (b >> shift) & ((1 << depth) - 1);
        }

        static Color32 Pixel(byte[] row, int x, int ch, int depth, int ctype, byte[] pal, byte[] trns)
        {
            int s0 = Sample(row, x * ch, depth);
            if (ctype == 3)
            {
                byte a = trns != null && s0 < trns.Length ? trns[s0] : (byte)255;
                return new Color32(pal[s0 * 3], pal[s0 * 3 + 1], pal[s0 * 3 + 2], a);
            }
            int scale = depth < 8 ? 255 / ((1 << depth) - 1) : 1;
            if (ctype == 0 || ctype == 4)
            {
                byte g = (byte)(s0 * scale);
                byte a = ctype == 4 ? (byte)Sample(row, x * ch + 1, depth) : (byte)255;
                // At depth 16 only the high byte of the grey key in tRNS is compared with the
                // sample's high byte. As a result, every grey value that shares that byte turns
                // transparent. For example, with key 0x1200, a sample of 0x12FF matches too,
                // whereas the PNG format keys on the full 16-bit value.
                if (ctype == 0 && trns != null && trns.Length >= 2 && (depth == 16 ? trns[0] : (trns[0] << 8 | trns[1])) == s0) a = 0;
                return new Color32(g, g, g, a);
            }
            byte r = (byte)s0, gg = (byte)Sample(row, x * ch + 1, depth), bb = (byte)Sample(row, x * ch + 2, depth);
            byte al = ctype == 6 ? (byte)Sample(row, x * ch + 3, depth) : (byte)255;
            // A truecolour key from tRNS is applied here only at depth 8. The PNG format also
            // defines this key for 16-bit truecolour images, but at that depth it is ignored and
            // such pixels stay opaque.
            if (ctype == 2 && trns != null && trns.Length >= 6 && depth == 8 && trns[1] == r && trns[3] == gg && trns[5] == bb) al = 0;
            return new Color32(r, gg, bb, al);
        }
    }
}
