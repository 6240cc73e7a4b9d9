using System;


/// <summary>
/// Encrypts a span of a byte buffer in place with a 128-bit key, treating the span as little-endian
/// 32-bit words that are mixed together over several rounds. Encrypt checks its arguments, converts
/// the bytes and the key to words, runs EncryptBlock over the whole word array at once, and writes
/// the words back over the same span.
/// </summary>
internal static class XxteaCipher {
    #region Block encryption

    /// <summary>
    /// Mixing function
    /// </summary>
    private static uint Mx(uint z, uint y, uint sum, int p, uint e, uint[] k) => (z >> 5 ^ y << 2) + (y >> 3 ^ z << 4) ^
(sum ^ y) + (k[p & 3 ^ e] ^ z);
    public static void Encrypt(byte[] buffer, int offset, int count, byte[] key) {
        if (buffer.Length == 0) {
            return;
        }

        // The span must be whole words and at least two of them, so EncryptBlock always gets an
        // end of 1 or more.
        if (offset + count > buffer.Length || count % 4 != 0 || count < 8) {
            throw new ArgumentException("Illegal parameter value");
        }

        if (key == null || key.Length > 16) {
            throw new ArgumentNullException("Illegal key");
        }

        uint[] v = new uint[count / 4];
        ToUInt32Array(buffer, offset, count, v, 0);

        uint[] k = new uint[4];
        // Keys shorter than 16 bytes are padded with trailing zero bytes to fill the four key
        // words.
        byte[] paddedKey = new byte[16];
        Array.Copy(key, paddedKey, key.Length);
        ToUInt32Array(paddedKey, 0, paddedKey.Length, k, 0);

        EncryptBlock(v, k);
        ToByteArray(v, 0, v.Length, buffer, offset);
    }
    private static void EncryptBlock(uint[] v, uint[] k) {
        int p;

        int end = v.Length - 1;
        if (end < 1) {
            return;
        }

        // ReSharper disable once InconsistentNaming
        uint z = v[end];

        // ReSharper disable once InconsistentNaming
        uint y = v[0];

        // ReSharper disable once InconsistentNaming
        uint sum = unchecked(0);

        // ReSharper disable once InconsistentNaming
        uint DELTA = 2654435769;

        // The round count falls as the block grows: 2 words give 6 + 52/2 = 32 rounds, and 13
        // words give 10.
        int q = 6 + 52 / (end + 1);
        while (0 < q--) {
            sum += DELTA;
            uint e = sum >> 2 & 3;
            // Each word is updated from its neighbours, with z holding the just-updated previous
            // word. The last word wraps around to use v[0], and p equals end when it is mixed.
            for (p = 0; p < end; p++) {
                y = v[p + 1];
                v[p] = unchecked(v[p] + Mx(z, y, sum, p, e, k));
                z = v[p];
            }
            y = v[0];
            v[end] = unchecked(v[end] + Mx(z, y, sum, p, e, k));
            z = v[end];
        }
    }
    #endregion

    #region Utility Functions
    private static uint[] ToUInt32Array(byte[] buffer, int offset, int count, uint[] v, int v_offset) {
        if (offset + count > buffer.Length) {
            throw new ArgumentException();
        }

        int vLen = count / 4;
        if (v_offset + vLen > v.Length) {
            throw new ArgumentException();
        }

        int end = offset + count;
        // Bytes are read little-endian, so 01 02 03 04 becomes 0x04030201.
        for (int i = offset; i < end; i += 4) {
            v[v_offset + (i - offset) / 4] = (uint)(buffer[i] |
                                                               (buffer[i + 1] << 8) |
                                                               (buffer[i + 2] << 16) |
                                                               (buffer[i + 3] << 24));
        }
        return v;
    }

    private static void ToByteArray(uint[] v, int offset, int count, byte[] buffer, int b_offset) {
        if (offset + count > v.Length) {
            throw new ArgumentException();
        }

        int bLen = count * 4;
        if (b_offset + bLen > buffer.Length) {
            throw new ArgumentException();
        }

        int end = b_offset + bLen;
        // Reverses ToUInt32Array, writing the low byte first.
        for (int i = b_offset; i < end; i += 4) {
            uint d = v[(i - b_offset) / 4 + offset];
            buffer[i] = (byte)(d);
            buffer[i + 1] = (byte)(d >> 8);
            buffer[i + 2] = (byte)(d >> 16);
            buffer[i + 3] = (byte)(d >> 24);
        }
    }
    #endregion
}
