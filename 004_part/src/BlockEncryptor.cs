/*
 * Runs a wrapped Cipher over one block and strips its padding. The constructor sizes a scratch
 * buffer to the cipher's block size. Each EncryptInto call runs the cipher into that buffer,
 * checks the block layout and copies out only the bytes after the padding. The same buffer is held
 * by the instance and reused by every call, and Dispose releases the wrapped cipher.
 */
using System;
using System.Security.Cryptography;

internal sealed class BlockEncryptor : IBlockCipher, IDisposable
{
    private Cipher mCipher;
    private byte[] mBuffer;
    private readonly int mHeaderSize;
    private readonly int mMaxPayloadSize;

    public BlockEncryptor(Cipher cipher)
    {
        if (cipher == null)
        {
            throw new ArgumentNullException();
        }
        // Only a cipher whose IsEncrypting() returns false is accepted.
        if (cipher.IsEncrypting())
        {
            throw new NotSupportedException();
        }
        mCipher = cipher;
        mBuffer = new byte[cipher.MaxPayloadSize()];
        mHeaderSize = this.ComputeHeaderSize();
        mMaxPayloadSize = ComputeMaxPayloadSize();
    }

    private int ComputeHeaderSize()
    {
        return mCipher.HeaderSize();
    }

    private int ComputeMaxPayloadSize()
    {
        // The 10 matches the smallest start index TransformBlock accepts, so a returned count
        // never exceeds this value; a 128-byte block gives 118.
        return mCipher.MaxPayloadSize() - 10;
    }

    public int HeaderSize()
    {
        return mHeaderSize;
    }

    public int MaxPayloadSize()
    {
        return mMaxPayloadSize;
    }

    public int EncryptInto(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, RandomNumberGenerator random)
    {
        return this.TransformBlock(input, inputOffset, inputLength, output, outputOffset, random);
    }

    private int TransformBlock(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, RandomNumberGenerator random)
    {
        int blockSize = mCipher.MaxPayloadSize();
        byte[] block = mBuffer;
        mCipher.EncryptInto(input, inputOffset, inputLength, block, 0, random);
        byte blockType = block[0];
        bool invalid = blockType != 2;
        // The zero search runs even when the type byte is wrong, because both tests are computed
        // before the branch.
        int start = FindZero(blockType, block, 0, blockSize);
        start++;
        // An accepted block starts with 2 and has its first zero at index 9 or later; with no
        // zero, start becomes 0 and the block is rejected. With a 128-byte block and the zero at
        // index 20, the 107 bytes from index 21 are copied.
        if (invalid | start < 10)
        {
            throw new InvalidOperationException(StringDecoder.Decode(-814976353));
        }
        int count = blockSize - start;
        Buffer.BlockCopy(block, start, output, outputOffset, count);
        return count;
    }

    private static int FindZero(byte blockType, byte[] data, int offset, int length)
    {
        // The search starts after the first byte, which holds the block type.
        for (int i = offset + 1; i != offset + length; i++)
        {
            if (data[i] == 0)
            {
                return i;
            }
        }
        return -1;
    }

    public void Dispose()
    {
        if (mCipher != null)
        {
            mCipher.Dispose();
            mCipher = null;
        }
    }
}
