using System;
using System.Security.Cryptography;

/// <summary>Handles key derivation using the PBKDF2 algorithm.</summary>
internal sealed class Pbkdf2KeyDerivation : DeriveBytes
{
    private byte[]				m_password;
    private byte[]				m_salt;
    private int						m_iterations;
    private readonly byte[]			m_bNext;
    private readonly HmacAlgorithm	m_hash	= new HmacAlgorithm();

    /// <summary>Creates a new instance using the specified password, salt, and number of iterations to generate the key.</summary>
    /// <param name="password">The password for which to derive the key.</param>
    /// <param name="salt">The key salt used to derive the key.</param>
    /// <param name="iterations">The number of iterations for the operation.</param>
    public Pbkdf2KeyDerivation(byte[] password, byte[] salt, int iterations)
    {
        if (password == null)
            throw new ArgumentNullException(StringTable.att(1043518628));
        if (salt == null)
            throw new ArgumentNullException(StringTable.att(1043518545));
        if (iterations < 1)
            throw new ArgumentException(StringTable.att(1043518558));

        // Copies are kept, so later changes to the caller's arrays do not change the derived key.
        this.m_password	= (byte[]) password.Clone();
        this.m_salt		= (byte[]) salt.Clone();
        this.m_iterations		= iterations;
        this.m_bNext		= new byte[m_hash.GetHashSize()];
    }

    /// <summary>
    /// Computes one output block. U1 is the HMAC of the salt and the 4-byte counter; each later U
    /// is the HMAC of the previous one. All of them are XORed into the output at the start offset.
    /// The HMAC is assumed to stay keyed with the password after each Finish.
    /// </summary>
    private void F(byte[] salt, int iterations, byte[] counter, byte[] t, int start)
    {
        if (salt != null)
            m_hash.Update(salt, 0, salt.Length);
        m_hash.Update(counter, 0, counter.Length);
        m_hash.Finish(m_bNext, 0);

        // Copy first k bits of U1 to output
        System.Buffer.BlockCopy(m_bNext, 0, t, start, m_bNext.Length);
        for (int i = 1; i < iterations; i++)
        {
            m_hash.Update(m_bNext, 0, m_bNext.Length);
            m_hash.Finish(m_bNext, 0);
            // xor with first k bits of output
            for (int j = 0; j < m_bNext.Length; j++)
                t[start + j] ^= this.m_bNext[j];
        }
    }

    /// <summary>Returns the derived key as a byte array of the specified size.</summary>
    /// <param name="cb">The number of bytes to return.</param>
    public override byte[] GetBytes(int cb)
    {
        int hashSize		= m_hash.GetHashSize();
        // Rounds up to whole blocks. For example, 40 bytes with a 20-byte hash gives 2 blocks, and
        // 41 bytes gives 3.
        int blockCount		= (cb + hashSize - 1) / hashSize;
        byte[] initializationVector	= new byte[4];
        byte[] derivedBytes	= new byte[blockCount * hashSize];

        m_hash.Initialize(this.m_password);
        for(int block = 0; block < blockCount; block ++)
        {
            // Increments the big-endian counter, carrying into higher bytes on wraparound. The
            // first block therefore uses counter 1.
            for(int computed = 3; computed >= 0 && 0 == ++(initializationVector[computed]); computed--);
            this.F(this.m_salt, this.m_iterations, initializationVector, derivedBytes, block * hashSize);
        }
        // The last block is truncated when cb is not a multiple of the hash size.
        if (cb < derivedBytes.Length)
        {
            byte[] value	= new byte[cb];
            System.Buffer.BlockCopy(derivedBytes, 0, value, 0, cb);
            derivedBytes	= value;
        }

        return derivedBytes;
    }

    ///<summary>Not supported.</summary>
    ///<exception cref="NotSupportedException">Use <see cref="Pbkdf2KeyDerivation.GetBytes(int)"/></exception>
    public override void Reset()
    {
        throw new NotSupportedException();
    }
}
