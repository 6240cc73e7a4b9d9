using System;
using System.IO;
using System.Security.Cryptography;

#nullable enable

  /// <summary>
  /// Verifies and decodes protected values with an embedded key.
  /// </summary>
  internal static class CipherHelper
  {
    /// <summary>Key object.</summary>
    private static em key = default(em);
    /// <summary>
    /// Skip lazy-load check once initialized.
    /// </summary>
    private static bool initialized = false;

    /// <summary>
    /// Public exponent of the key.
    /// </summary>
    private static readonly dg exponent = dg.ank(0x10001UL);
    /// <summary>
    /// Embedded key data.
    /// </summary>
    private static readonly byte[] keyData = GetKeyData();
    /// <summary>
    /// Prevent multiple initialization.
    /// </summary>
    private static readonly object initLock = new object();

    /// <summary>
    /// Initialize once.
    /// </summary>
    private static void EnsureInitialized()
    {
      //
      // Skip if already loaded.
      //
      if (initialized)
      {
        return;
      }

      //
      // Lock against multiple initializations.
      //
      object lockObject = initLock;

      // Enter is called before the try so that the finally only calls Exit once the lock is
      // actually held.
      System.Threading.Monitor.Enter(lockObject);

      try
      {
        //
        // Recheck condition, locked.
        //
        if (initialized)
        {
          // Another thread may have finished initialization while this one waited for the lock.
          return;
        }
        //
        // Build the key from the embedded data.
        //
        dg modulus = new dg(1, keyData);

        dg keyParameters = null!;
        gq keySource = new gq(false, modulus, exponent);

        //
        // Create the key object.
        //
        key = new em(true, keySource, false);
        //
        // Never call again.
        //
        initialized = true;
      }
      finally
      {
        System.Threading.Monitor.Exit(lockObject);
      }
    }
    /// <summary>
    /// Return the embedded key data.
    /// </summary>
    /// <returns>Key data.</returns>
    private static byte[] GetKeyData()
    {
      //
      // Placeholder for the 256-byte key data.
      //
      byte[] arr = new byte[256];
      return arr;
    }

    /// <summary>
    /// Check a value against an expected hash.
    /// </summary>
    /// <param name="value">Value to check.</param>
    /// <param name="expected">Expected hash.</param>
    /// <param name="salt">Salt used for the hash.</param>
    /// <returns><c>true</c> if the hash of the value matches.</returns>
    public static bool Verify(object value, byte[] expected, ulong salt)
    {
      if (expected is null)
      {
        return false;
      }
      if (value is null)
      {
        return false;
      }
      EnsureInitialized();
      // The hash depends on both the key and the salt, so the same value with a different salt
      // gives a different result.
      byte[] actual = ek.atl(value, salt, (IBlockTransform)key, (RandomNumberGenerator)null);
      // Arrays of different lengths never match.
      return BytesEqual(expected, actual);
    }

    /// <summary>
    /// Compare two byte arrays for equality.
    /// </summary>
    /// <param name="a">Byte array to compare.</param>
    /// <param name="b">Byte array to compare.</param>
    /// <returns><c>true</c> if byte arrays match byte-for-byte.</returns>
    private static bool BytesEqual(byte[] a, byte[] b)
    {
      //
      // First test of equality.
      //
      if (a.Length != b.Length)
      {
        return false;
      }

      //
      // Check byte-by-byte.
      //
      for (int i = 0; i < a.Length; i++)
      {
        if (a[i] != b[i])
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Combine one or more objects into a key and decode data with it.
    /// </summary>
    /// <param name="keys">Objects to compile into a key.</param>
    /// <param name="data">Data to decode.</param>
    /// <param name="salt">Salt for the key.</param>
    /// <returns>Decoded data.</returns>
    public static byte[] Decrypt(object[] keys, byte[] data, ulong salt)
    {
      // Null arguments throw here. An empty keys array is not rejected and gives empty key
      // material.
      if (keys is null)
      {
        throw new ArgumentNullException(bz.aah(1522308256));
      }
      if (data is null)
      {
        throw new ArgumentNullException(bz.aah(1522308285));
      }
      //
      // Serialize all objects.
      //
      byte[] array;
      byte[] arg;
      using (MemoryStream stream = new MemoryStream())
      {
        foreach (object item in keys)
        {
          // Each item's serialized bytes are appended in array order, so reordering the keys
          // changes the derived key.
          array = ek.atl(item);
          stream.Write(array, 0, array.Length);
        }
        //
        // Create object from byte-array.
        //
        arg = stream.ToArray();
      }
      // Salts above long.MaxValue keep their bits but become negative, for example ulong.MaxValue
      // becomes -1.
      ec cipher = new ec(arg, (long)salt);
      return cipher.aqk(data);
    }
  }
