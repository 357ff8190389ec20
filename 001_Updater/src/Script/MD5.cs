/*
 * Computes MD5 digests without a framework hasher. The byte overload pads the input into 64-byte
 * blocks as it goes and runs the four 16-step rounds over each block. The string overload hashes
 * the UTF-8 bytes and formats the 16-byte result as 32 lowercase hex digits.
 */
namespace Updater.Script
{
    public static class MD5
    {
        /// <summary>
        /// Rotation amounts, four per round, chosen by the index (i &amp; 3) | ((i &gt;&gt; 2)
        /// &amp; -4). For example, i = 20 gives 0 | 4 = 4, which selects the value 5.
        /// </summary>
        private static readonly int[] m_shifts = new[] {
            7, 12, 17, 22,  5,  9, 14, 20,  4, 11, 16, 23,  6, 10, 15,
            21};

        private static readonly uint[] m_sines = new uint[] {
            0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee, 0xf57c0faf,
            0x4787c62a, 0xa8304613, 0xfd469501, 0x698098d8, 0x8b44f7af,
            0xffff5bb1, 0x895cd7be, 0x6b901122, 0xfd987193, 0xa679438e,
            0x49b40821, 0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa,
            0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8, 0x21e1cde6,
            0xc33707d6, 0xf4d50d87, 0x455a14ed, 0xa9e3e905, 0xfcefa3f8,
            0x676f02d9, 0x8d2a4c8a, 0xfffa3942, 0x8771f681, 0x6d9d6122,
            0xfde5380c, 0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
            0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x04881d05, 0xd9d4d039,
            0xe6db99e5, 0x1fa27cf8, 0xc4ac5665, 0xf4292244, 0x432aff97,
            0xab9423a7, 0xfc93a039, 0x655b59c3, 0x8f0ccc92, 0xffeff47d,
            0x85845dd1, 0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1,
            0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391};

        public static string ComputeHash(string input)
        {
            byte[] buffer = ComputeHash(new System.Text.UTF8Encoding().GetBytes(input));
            System.Text.StringBuilder hash = new System.Text.StringBuilder(32);
            for (int i = 0; i < buffer.Length; i++)
            {
                // PadLeft keeps single-digit bytes two characters wide, so 0x0a becomes "0a".
                hash.Append(buffer[i].ToString("x").PadLeft(2, '0'));
            }
            return hash.ToString();
        }

        public static byte[] ComputeHash(byte[] buffer)
        {
            // Gives enough blocks for the data, the 0x80 marker and the 8-byte length. 55 bytes
            // fit in one pass, while 56 bytes give (56 + 8) / 64 + 1 = 2 passes, because the
            // length would otherwise overwrite the marker.
            int passes = (buffer.Length + 8) / 64 + 1;
            uint a = 0x67452301;
            uint b = 0xefcdab89;
            uint c = 0x98badcfe;
            uint d = 0x10325476;
            for (int pass = 0; pass < passes; pass++)
            {
                // Prepare block
                byte[] block = buffer;
                int offset = pass * 64;
                // Full blocks are read straight from the input. The block holding the end of the
                // data, and any block after it, are copied into a zeroed 64-byte buffer instead.
                if (offset + 64 > buffer.Length)
                {
                    block = new byte[64];
                    for (int i = offset; i < buffer.Length; i++)
                        block[i - offset] = buffer[i];
                    // The marker goes only in the block where the data ends. For a 64-byte input
                    // the second block gets it at position 0; for 56 bytes the second block starts
                    // past the data and gets none.
                    if (offset <= buffer.Length) // <= because offset != buffer.Length
                        block[buffer.Length - offset] = 0x80;
                    if (pass == passes - 1)
                    {
                        // Low 64-bits for buffer length in bits
                        block[56] = (byte)(buffer.Length << 3);
                        // Only the low 32 bits of the bit count are written, and bytes 60 to 63
                        // stay zero from the fresh buffer. A 3-byte input puts 24 in block[56].
                        block[57] = (byte)(buffer.Length >> 5);
                        block[58] = (byte)(buffer.Length >> 13);
                        block[59] = (byte)(buffer.Length >> 21);
                    }
                    // A copied block is indexed from its own start, whereas a block read in place
                    // keeps offset pass * 64 into the input.
                    offset = 0;
                }
                // Main computation. Modulo-32 additions are implicit
                uint aa = a;
                uint bb = b;
                uint cc = c;
                uint dd = d;
                for (int i = 0; i < 64; i++)
                {
                    uint temp;
                    int index;
                    if (i < 16)
                    {
                        temp = (bb & cc) | ((~bb) & dd);
                        index = i;
                    }
                    else if (i < 32)
                    {
                        temp = (bb & dd) | (cc & (~dd));
                        // Each round reads the words in its own order. Round 2 takes (1 + 5i) mod
                        // 16, so i = 16 reads word 1; round 3 uses 5 + 3i and round 4 uses 7i.
                        index = 1 + 5 * i;
                    }
                    else if (i < 48)
                    {
                        temp = (bb ^ cc) ^ dd;
                        index = 5 + 3 * i;
                    }
                    else
                    {
                        temp = cc ^ (bb | (~dd));
                        index = 7 * i;
                    }
                    // Masking to 0..15 picks the word, and multiplying by 4 gives its byte
                    // position, which the next lines read little-endian.
                    index = (index & 0xf) * 4 + offset;
                    uint t = dd;
                    dd = cc;
                    cc = bb;
                    bb = aa + temp + m_sines[i] + (block[index] | ((uint)block[index + 1] << 8) | ((uint)block[index + 2] << 16) | ((uint)block[index + 3] << 24));
                    // Rotates left by the shift amount for this step.
                    bb = (bb << m_shifts[(i & 3) | ((i >> 2) & -4)]) | (bb >> (32 - m_shifts[(i & 3) | ((i >> 2) & -4)]));
                    bb += cc;
                    aa = t;
                }
                a += aa;
                b += bb;
                c += cc;
                d += dd;
            }
            // The four state words are emitted low byte first, a through d.
            return new byte[] { (byte)a, (byte)(a >> 8), (byte)(a >> 16), (byte)(a >> 24),
                                (byte)b, (byte)(b >> 8), (byte)(b >> 16), (byte)(b >> 24),
                                (byte)c, (byte)(c >> 8), (byte)(c >> 16), (byte)(c >> 24),
                                (byte)d, (byte)(d >> 8), (byte)(d >> 16), (byte)(d >> 24)};
        }
    }
}
