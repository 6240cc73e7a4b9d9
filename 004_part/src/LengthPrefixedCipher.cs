/*
 * Decodes data whose plain form starts with a 4-byte length followed by that many payload bytes.
 * The input comes either as a byte array or read from a stream as one block.
 */
using System;

internal sealed class LengthPrefixedCipher : StreamBase2
{
    public LengthPrefixedCipher(byte[] key, long seed)
        : base(key, seed)
    {
    }

    public byte[] DecryptStream(StreamBase stream, ReadOptions options)
    {
        byte[] header = new byte[4];
        ReadFully(stream, header, 0, header.Length);
        // The header is decoded on its own here and again as part of the full block below, so this
        // relies on Decode giving the same first four bytes in both cases.
        int length = StreamBase2.Decode(this.Decode(header, false), 0);
        int blockLength = StreamBase2.GetBlockLength(length);
        int remaining = blockLength - 4;
        byte[] block = new byte[blockLength];
        ReadFully(stream, block, 4, remaining);
        Buffer.BlockCopy(header, 0, block, 0, 4);
        byte[] plain = this.Decode(block, false);
        byte[] result = new byte[length];
        // For a length of 10, plain bytes 4 to 13 form the result.
        Buffer.BlockCopy(plain, 4, result, 0, length);
        return result;
    }

    public byte[] DecryptBytes(byte[] data)
    {
        byte[] plain = this.Decode(data, false);
        int length = StreamBase2.Decode(plain, 0);
        byte[] result = new byte[length];
        Buffer.BlockCopy(plain, 4, result, 0, length);
        return result;
    }

    private static void ReadFully(StreamBase stream, byte[] buffer, int offset, int? count)
    {
        // A null count reads up to the end of the buffer.
        int remaining = count.HasValue ? count.GetValueOrDefault() : buffer.Length - offset;
        int read;
        while ((read = stream.Read(buffer, offset, remaining)) > 0)
        {
            offset += read;
            remaining -= read;
        }
    }
}
