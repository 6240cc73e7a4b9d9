/*
 * Turns a byte source into payloads framed by a four-byte length field, with each frame passed
 * through the inherited Decode before the length or payload is read. ReadFrame pulls a frame from
 * a stream in two steps, header then remainder, while ExtractPayload handles a frame already held
 * in memory. Both return only the bytes after the length field.
 */
using System;
using System.IO;

/// <summary>
/// Reads frames that start with an encoded length prefix
/// </summary>
internal sealed class LengthPrefixedReader : ByteSource
{
    public LengthPrefixedReader(byte[] data, long position) : base(data, position)
    {
    }

    public byte[] ReadFrame(ReadableSource source, ReadOptions options)
    {
        byte[] header = new byte[4];
        ReadFully(source, header, 0, header.Length);
        // Only the header is decoded here, just to learn the payload length, because the frame
        // size is not yet known.
        int payloadLength = ByteSource.ReadInt32(this.Decode(header, false), 0);
        if (payloadLength < 0)
        {
            throw new InvalidDataException("Invalid frame length");
        }
        // GetFrameLength maps the payload length to the full frame size. The frame must hold the
        // four header bytes plus the payload, or the stream is rejected before the frame buffer is
        // allocated.
        int frameLength = ByteSource.GetFrameLength(payloadLength);
        if (frameLength < 4 || payloadLength > frameLength - 4)
        {
            throw new InvalidDataException("Invalid frame length");
        }
        int remaining = frameLength - 4;
        byte[] frame = new byte[frameLength];
        ReadFully(source, frame, 4, remaining);
        // The raw header bytes are put back in front so the whole frame is decoded as one buffer.
        Buffer.BlockCopy(header, 0, frame, 0, 4);
        byte[] decoded = this.Decode(frame, false);
        if (decoded == null || decoded.Length - 4 < payloadLength)
        {
            throw new InvalidDataException("Invalid frame length");
        }
        byte[] payload = new byte[payloadLength];
        Buffer.BlockCopy(decoded, 4, payload, 0, payloadLength);
        return payload;
    }

    public byte[] ExtractPayload(byte[] data)
    {
        byte[] decoded = this.Decode(data, false);
        if (decoded == null || decoded.Length < 4)
        {
            throw new InvalidDataException("Invalid frame length");
        }
        int payloadLength = ByteSource.ReadInt32(decoded, 0);
        if (payloadLength < 0 || payloadLength > decoded.Length - 4)
        {
            throw new InvalidDataException("Invalid frame length");
        }
        byte[] payload = new byte[payloadLength];
        Buffer.BlockCopy(decoded, 4, payload, 0, payloadLength);
        return payload;
    }

    /// <summary>
    /// A null count fills to the end of the buffer. The loop stops when Read returns 0, and an
    /// exception is thrown if any bytes are still unfilled.
    /// </summary>
    private static void ReadFully(ReadableSource source, byte[] buffer, int offset, int? count)
    {
        int remaining = count.HasValue ? count.Value : buffer.Length - offset;
        int read;
        while ((read = source.Read(buffer, offset, remaining)) > 0)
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
