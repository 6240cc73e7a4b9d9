using System;

/// <summary>
/// Encrypts a run of bytes in place with a 128-bit key, treating the run as one block of
/// little-endian 32-bit words.
/// </summary>
internal static class ByteBlockCipher
{
    public static void Encrypt(byte[] data, int offset, int count, byte[] key)
    {
        // Both tests read data.Length, so key length is not checked here; an empty data array
        // returns with nothing changed.
        if (data.Length == 0 || data.Length == 0)
        {
            return;
        }

        // The range must hold whole 32-bit words and at least two of them, since the block mixing
        // needs n >= 1.
        if (offset + count > data.Length || count % 4 != 0 || count < 8)
        {
            throw new ArgumentException(StringTable.att(1043518572));
        }

        // Keys shorter than 16 bytes leave the trailing key words zero; a key length that is not a
        // multiple of 4 drops its last partial word.
        if (key == null || key.Length > 16)
        {
            throw new ArgumentNullException(StringTable.att(1043518489));
        }

        var v = new uint[count / 4];
        ToUInt32Array(data, offset, count, v, 0);

        var k = new uint[4];
        ToUInt32Array(key, 0, key.Length, k, 0);

        EncryptBlock(v, k);
        ToByteArray(v, 0, v.Length, data, offset);
    }

    private static void EncryptBlock(uint[] v, uint[] k)
    {
        int i;

        int n = v.Length - 1;
        if (n < 1)
        {
            return;
        }

        uint z = v[n];
        uint y;
        uint sum = 0;

        // Round count shrinks as the block grows: 2 words give 6 + 52/2 = 32 rounds, 14 words give
        // 6 + 3 = 9.
        int q = 6 + 52 / (n + 1);
        while (0 < q--)
        {
            // sum grows by the same constant every round, so e and the key word picked by Mix
            // change from round to round.
            sum += 0x9e3779b9;
            uint e = sum >> 2 & 3;

            for (i = 0; i < n; i++)
            {
                y = v[i + 1];
                v[i] = z = v[i] + Mix(sum, y, z, i, e, k);
            }

            // The last word wraps round to v[0] as its neighbour; i equals n here, so Mix picks
            // the key word from n & 3.
            y = v[0];
            v[n] = z = v[n] + Mix(sum, y, z, i, e, k);
        }
    }

    private static uint Mix(uint sum, uint y, uint z, int p, uint e, uint[] k)
    {
        return (z >> 5 ^ y << 2) + (y >> 3 ^ z << 4) ^ (sum ^ y) + (k[p & 3 ^ e] ^ z);
    }

    private static uint[] ToUInt32Array(byte[] input, int offset, int count, uint[] output, int offsetOut)
    {
        if (offset + count > input.Length)
        {
            throw new ArgumentException();
        }

        int n = count / 4;

        if (offsetOut + n > output.Length)
        {
            throw new ArgumentException();
        }

        int end = offset + count;

        for (int i = offset; i < end; i += 4)
        {
            // Bytes are read least significant first, so the bytes 01 02 03 04 become 0x04030201.
            output[offsetOut + (i - offset) / 4] =
                (uint)input[i] | (uint)input[i + 1] << 8 | (uint)input[i + 2] << 16 | (uint)input[i + 3] << 24;
        }

        return output;
    }

    private static void ToByteArray(uint[] input, int offset, int count, byte[] output, int offsetOut)
    {
        if (offset + count > input.Length)
        {
            throw new ArgumentException();
        }

        int n = count * 4;

        if (offsetOut + n > output.Length)
        {
            throw new ArgumentException();
        }

        int end = offsetOut + n;

        // Writes each word back least significant byte first, the reverse of ToUInt32Array, so the
        // byte layout round-trips.
        for (int i = offsetOut; i < end; i += 4)
        {
            uint number = input[(i - offsetOut) / 4 + offset];

            output[i] = (byte)number;
            output[i + 1] = (byte)(number >> 8);
            output[i + 2] = (byte)(number >> 16);
            output[i + 3] = (byte)(number >> 24);
        }
    }
}
