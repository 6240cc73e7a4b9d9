/*
 * Verifies and derives hash data. VerifyHash hashes an object with a seed through a shared Cipher
 * and compares the result with the expected bytes. ComputeHash concatenates per-object hashes into
 * a key for LengthPrefixedCipher and decrypts lock data with it. The shared cipher is built once,
 * on the first VerifyHash call that gets past the empty check, from the static exponent and pepper
 * fields.
 */
using System;
using System.IO;

internal static class CryptoHelper
{
    private static Cipher xencryptor;
    private static bool sharedInitialed = false;
    private static readonly RsaKey sharedSecurity = RsaKey.FromExponent(65537ul);
    private static readonly byte[] sharedPepper = GetSharedPepper();
    private static readonly object xcrypto_init_sync = new object();

    private static void InitEncryptor()
    {
        // The flag is checked outside the lock to skip locking once the cipher exists, and again
        // inside so that two racing threads build only one cipher; it is set only after the cipher
        // is assigned.
        if (sharedInitialed) return;
        lock (xcrypto_init_sync)
        {
            if (sharedInitialed) return;
            RsaKey xkey = new RsaKey(1, sharedPepper);
            CipherParams xattrs = new CipherParams(false, xkey, sharedSecurity);
            xencryptor = new Cipher(true, xattrs, false);
            sharedInitialed = true;
        }
    }
    private static byte[] GetSharedPepper()
    {
        return new byte[] { };
    }
    public static bool VerifyHash(object encData, byte[] solutionData, ulong seed, int Strict)
    {
        if (solutionData == null) return false;
        bool strictResolved = false;
        // Empty input never reaches the hash: Strict 0 gives false, 1 and 2 throw different
        // exceptions, and any other value throws ArgumentOutOfRangeException.
        if (IsEmpty(encData))
        {
            switch (Strict)
            {
                case 1:
                    throw new ArgumentNullException("xtree");
                case 2:
                    throw new NullReferenceException("xtree");
                case 0:
                    strictResolved = false;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("strict steady");
            }
            return strictResolved;
        }
        InitEncryptor();
        byte[] solu = HashHelper.SteadyHash(encData, seed, xencryptor, null);
        return ConstEqual(solutionData, solu);
    }

    private static bool ConstEqual(byte[] thisArray, byte[] thatArray)
    {
        // The arrays count as equal only when their lengths match and every byte matches.
        if (thisArray.Length != thatArray.Length) return false;
        for (int i = 0; i < thisArray.Length; i++)
        {
            if (thisArray[i] != thatArray[i]) return false;
        }
        return true;
    }


    public static byte[] ComputeHash(object[] what, byte[] lockData, ulong seed)
    {
        if (what == null)
        {
            throw new ArgumentNullException(StringDecoder.Decode(-814976847));
        }
        if (lockData == null)
        {
            throw new ArgumentNullException(StringDecoder.Decode(-814976854));
        }
        byte[] buf;
        using (MemoryStream ms = new MemoryStream())
        {
            // Item hashes are appended in array order, so reordering what changes the key.
            foreach (object i in what)
            {
                buf = HashHelper.SteadyHash(i);
                ms.Write(buf, 0, buf.Length);
            }
            buf = ms.ToArray();
        }
        // A seed above long.MaxValue wraps to a negative long in this cast.
        LengthPrefixedCipher xchacha = new LengthPrefixedCipher(buf, (long)seed);
        return xchacha.DecryptBytes(lockData);
    }

    internal static bool IsEmpty(object o)
    {
        if (o == null) return true;
        // Strings are enumerable, so they are excluded here to keep them from being walked char by
        // char.
        if (o is string) return false;
        if (o is System.Collections.IEnumerable)
        {
            // Any empty element at any depth makes the whole value empty: { "a", new object[] {
            // null } } is empty, while an empty list is not.
            foreach (object i in (System.Collections.IEnumerable)o)
            {
                if (IsEmpty(i)) return true;
            }
        }
        return false;
    }
}
