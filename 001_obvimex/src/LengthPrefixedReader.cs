/*
 * Reads frames whose first four bytes give the payload length once they pass through the inherited
 * cipher layers, and returns the payload without its header or padding. ReadFrame pulls a frame
 * from a stream, and ExtractPayload does the same for a frame already in memory. Both share the
 * bounds check in CheckPayloadLength. ReadFrame relies on ReadFully to fill each buffer
 * completely.
 */
using System;
using System.IO;

internal sealed class LengthPrefixedReader : LayeredCipher
{
    public LengthPrefixedReader(byte[] key, long seed) : base(key, seed)
    {
    }

    public byte[] ReadFrame(BinaryStreamBase stream, FrameOptions options)
    {
        byte[] header = new byte[4];
        ReadFully(stream, header, 0, header.Length);
        // Only the header is decoded here, just to learn the length; the whole block is decoded
        // again from its start below.
        int length = LayeredCipher.ReadInt32(this.ApplyLayers(header, false), 0);
        // The upper bound keeps length + 4 from overflowing in the checks that follow.
        if (length < 0 || length > int.MaxValue - 4)
        {
            throw new InvalidDataException("Invalid frame length.");
        }
        int paddedLength = LayeredCipher.GetPaddedLength(length);
        if (paddedLength < length + 4)
        {
            throw new InvalidDataException("Invalid frame length.");
        }
        int remaining = paddedLength - 4;
        byte[] block = new byte[paddedLength];
        ReadFully(stream, block, 4, remaining);
        // The raw, still-encoded header goes back in front so that the whole block is decoded from
        // its first byte.
        Buffer.BlockCopy(header, 0, block, 0, 4);
        byte[] decoded = this.ApplyLayers(block, false);
        CheckPayloadLength(decoded, length);
        byte[] payload = new byte[length];
        Buffer.BlockCopy(decoded, 4, payload, 0, length);
        return payload;
    }

    public byte[] ExtractPayload(byte[] data)
    {
        byte[] decoded = this.ApplyLayers(data, false);
        int length = LayeredCipher.ReadInt32(decoded, 0);
        CheckPayloadLength(decoded, length);
        byte[] payload = new byte[length];
        Buffer.BlockCopy(decoded, 4, payload, 0, length);
        return payload;
    }

    private static void CheckPayloadLength(byte[] decoded, int length)
    {
        if (length < 0 || decoded == null || decoded.Length < 4 || length > decoded.Length - 4)
        {
            throw new InvalidDataException("Invalid frame length.");
        }
    }

    /// <summary>
    /// A null count means fill from offset to the end of the buffer. Bytes still missing when Read
    /// returns 0 raise EndOfStreamException.
    /// </summary>
    private static void ReadFully(BinaryStreamBase stream, byte[] buffer, int offset, int? count)
    {
        int remaining = count.HasValue ? count.Value : buffer.Length - offset;
        int read;
        while ((read = stream.Read(buffer, offset, remaining)) > 0)
        {
            offset += read;
            remaining -= read;
        }
        if (remaining > 0)
        {
            throw new EndOfStreamException("Unexpected end of stream");
        }
    }
}
