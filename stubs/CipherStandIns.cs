using System;
using System.IO;
using System.Security.Cryptography;

// Stand-ins for the obfuscator's pieces that decrypt its code resource and its strings. Neither
// the pieces nor what they decrypt are part of this source. They decode nothing: a constructor
// keeps what it is given; a call that would yield decrypted or derived bytes throws
// NotSupportedException.

/// <summary>Big number given by sign and big-endian magnitude.</summary>
internal sealed class BlockBuffer
{
    private readonly byte[] magnitude;

    public BlockBuffer(int sign, byte[] magnitude) : this(sign, magnitude, 0, magnitude.Length)
    {
    }

    public BlockBuffer(int sign, byte[] bytes, int offset, int length)
    {
        magnitude = new byte[length];
        Buffer.BlockCopy(bytes, offset, magnitude, 0, length);
    }

    public static BlockBuffer FromUInt64(ulong value)
    {
        byte[] bytes = BitConverter.GetBytes(value);
        Array.Reverse(bytes);
        return new BlockBuffer(1, bytes);
    }

    /// <summary>Bit length.</summary>
    public int ceg()
    {
        for (int i = 0; i < magnitude.Length; i++)
        {
            if (magnitude[i] != 0)
            {
                int bits = 8;
                while ((magnitude[i] & (1 << (bits - 1))) == 0)
                {
                    bits--;
                }
                return (magnitude.Length - i - 1) * 8 + bits;
            }
        }
        return 0;
    }

    /// <summary>Byte length.</summary>
    public int bhm()
    {
        return (ceg() + 7) / 8;
    }

    public void bhj(byte[] output, int offset)
    {
        Buffer.BlockCopy(magnitude, magnitude.Length - bhm(), output, offset, bhm());
    }

    /// <summary>Modular power: derived bytes.</summary>
    public BlockBuffer bhj(BlockBuffer exponent, BlockBuffer modulus)
    {
        throw new NotSupportedException();
    }
}

/// <summary>Key parameters: modulus and exponent.</summary>
internal sealed class BlockContext
{
    private readonly bool isPrivate;
    private readonly BlockBuffer modulus;
    private readonly BlockBuffer exponent;

    public BlockContext(bool isPrivate, BlockBuffer modulus, BlockBuffer exponent)
    {
        this.isPrivate = isPrivate;
        this.modulus = modulus;
        this.exponent = exponent;
    }

    public BlockBuffer bzl()
    {
        return modulus;
    }

    public BlockBuffer lk()
    {
        return exponent;
    }
}

/// <summary>Block transform over a key; the block sizes and the transform are PaddedTransform's.</summary>
internal sealed class BlockSource : IDisposable
{
    private readonly PaddedTransform transform;

    public BlockSource(bool forEncryption, BlockContext context, bool reusable)
    {
        transform = new PaddedTransform(forEncryption, context);
    }

    public bool CanReuseTransform
    {
        get { return false; }
    }

    public int InputBlockSize
    {
        get { return transform.GetInputBlockSize(); }
    }

    public int OutputBlockSize
    {
        get { return transform.GetOutputBlockSize(); }
    }

    public int TransformBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, RandomNumberGenerator random)
    {
        return transform.TransformBlock(input, inputOffset, count, output, outputOffset, random);
    }

    public void Dispose()
    {
    }
}

/// <summary>Source of encrypted blocks read through a block reader.</summary>
internal sealed class SourceStream
{
    private readonly Stream stream;
    private readonly PaddedBlockReader reader;

    public SourceStream(Stream stream, PaddedBlockReader reader)
    {
        this.stream = stream;
        this.reader = reader;
    }
}

/// <summary>Stream of decrypted bytes: reading it throws.</summary>
internal sealed class DecryptingStream : Stream
{
    private readonly SourceStream source;
    private readonly CipherSettings settings;
    private readonly obvimex.ClassCacheRegistry registry;

    public DecryptingStream(SourceStream source, CipherSettings settings, obvimex.ClassCacheRegistry registry, bool leaveOpen)
    {
        this.source = source;
        this.settings = settings;
        this.registry = registry;
    }

    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return false; } }
    public override long Length { get { throw new NotSupportedException(); } }
    public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
    public override void SetLength(long value) { throw new NotSupportedException(); }
    public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
}

/// <summary>Buffers kept for one cipher setting.</summary>
internal sealed class BufferCache
{
    private readonly CipherSettings settings;

    public BufferCache(CipherSettings settings)
    {
        this.settings = settings;
    }
}

/// <summary>Hash digest of an unknown family: every call yields or depends on derived bytes.</summary>
internal sealed class DigestEngine
{
    public int GetDigestSize() { throw new NotSupportedException(); }
    public int GetByteLength() { throw new NotSupportedException(); }
    public void Reset() { throw new NotSupportedException(); }
    public void BlockUpdate(byte[] input, int offset, int length) { throw new NotSupportedException(); }
    public int DoFinal(byte[] output, int offset) { throw new NotSupportedException(); }
    public DigestEngine Copy() { throw new NotSupportedException(); }
    public void Restore(DigestEngine other) { throw new NotSupportedException(); }
}

/// <summary>Object-to-bytes hasher.</summary>
internal static class Encryptor
{
    public static byte[] Encode(object value)
    {
        throw new NotSupportedException();
    }

    public static byte[] Encode(object value, ulong seed, BlockSource source, RandomNumberGenerator random)
    {
        throw new NotSupportedException();
    }
}

/// <summary>Cipher layered over inner algorithms.</summary>
internal sealed class jk : SymmetricAlgorithm
{
    private readonly SymmetricAlgorithm[] inner;

    public jk(SymmetricAlgorithm[] inner)
    {
        this.inner = inner;
    }

    public int bvv()
    {
        return BlockSize;
    }

    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) { throw new NotSupportedException(); }
    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) { throw new NotSupportedException(); }
    public override void GenerateIV() { throw new NotSupportedException(); }
    public override void GenerateKey() { throw new NotSupportedException(); }
}

/// <summary>Inner cipher of jk.</summary>
internal sealed class ii : SymmetricAlgorithm
{
    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) { throw new NotSupportedException(); }
    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) { throw new NotSupportedException(); }
    public override void GenerateIV() { throw new NotSupportedException(); }
    public override void GenerateKey() { throw new NotSupportedException(); }
}
