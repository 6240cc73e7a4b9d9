/*
 * Wraps a source stream in a decrypting stream keyed by the caller's bytes followed by
 * base64-decoded bytes from p, with a fixed exponent; the reader's output block size configures
 * the cipher settings, and one static registry is shared by every stream made here.
 */
using obvimex;
using System;
using System.IO;

internal static class StreamFactory
{
    private static readonly BlockBuffer Exponent = BlockBuffer.FromUInt64(65537ul);
    private static readonly ClassCacheRegistry Registry = new ClassCacheRegistry();

    /// <returns>The decrypting stream.</returns>
    /// <param name="stream">The source stream.</param>
    public static Stream CreateDecryptingStream(Stream stream, byte[] buff, string p)
    {
        // p must be valid base64 or Convert throws; e.g. 128 bytes in buff and 128 decoded bytes
        // give a 256-byte modulus buffer.
        byte[] keyData = Convert.FromBase64String(p);
        byte[] xBuff = new byte[buff.Length + keyData.Length];
        Buffer.BlockCopy (buff, 0, xBuff, 0, buff.Length);
        Buffer.BlockCopy (keyData, 0, xBuff, buff.Length, keyData.Length);

        BlockBuffer modulus = new BlockBuffer(1, xBuff);
        BlockContext context = new BlockContext(false, modulus, Exponent);
        PaddedBlockReader reader = new PaddedBlockReader(new BlockSource(false, context, false));
        CipherSettings settings = new CipherSettings();
        settings.SetFirstParameter(reader.GetOutputBlockSize());

        return new DecryptingStream(new SourceStream(stream, reader), settings, Registry, false);
    }
}
