/*
 * Compares a value's encoded bytes with an expected byte array, and joins the encoded bytes of
 * several values so a LengthPrefixedReader can extract a payload from them. Encoding for
 * VerifyHash uses one BlockSource that is built lazily from keyMaterial and the fixed seedBuffer
 * and then reused. VerifyHash filters out a null expected array and null-or-empty values before
 * any encoding. ComputeHash needs no BlockSource and runs without initialization.
 */
using System;
using System.Collections;
using System.IO;

internal static class CryptoHelper
{
	private static BlockSource blockSource;

	private static bool initialized;

	private static readonly BlockBuffer seedBuffer = BlockBuffer.FromUInt64(65537UL);

	private static readonly byte[] keyMaterial = LoadKeyMaterial();

	private static readonly object syncRoot = new object();

	/// <summary>
	/// Double-checked locking: the unlocked check skips the lock once setup is done, and the second
	/// check inside the lock stops two racing threads from both building a BlockSource.
	/// </summary>
	private static void EnsureInitialized()
	{
		if (initialized)
		{
			return;
		}
		lock (syncRoot)
		{
			if (initialized)
			{
				return;
			}
			BlockBuffer keyBuffer = new BlockBuffer(1, keyMaterial);
			BlockContext context = new BlockContext(false, keyBuffer, seedBuffer);
			blockSource = new BlockSource(true, context, false);
			// The flag is set only after blockSource is assigned, so the flag is never true while
			// blockSource is still unassigned.
			initialized = true;
		}
	}

	private static byte[] LoadKeyMaterial()
	{
		return new byte[0];
	}

	/// <summary>
	/// nullMode picks how a null or empty value is handled: 0 returns false, 1 throws
	/// ArgumentNullException, 2 throws NullReferenceException, and any other number throws
	/// ArgumentOutOfRangeException. For example, new object[] { "a", null } counts as empty because
	/// IsNullOrEmpty looks inside collections.
	/// </summary>
	public static bool VerifyHash(object value, byte[] expected, ulong seed, int nullMode)
	{
		bool result;
		if (expected == null)
		{
			result = false;
		}
		else if (CryptoHelper.IsNullOrEmpty(value))
		{
			int num = nullMode;
			if (num != 0)
			{
				if (num != 1)
				{
					if (num != 2)
					{
						throw new ArgumentOutOfRangeException(StringTable.Get(1043519206));
					}
					throw new NullReferenceException(StringTable.Get(1043519226));
				}
				else
				{
					throw new ArgumentNullException(StringTable.Get(1043519226));
				}
			}
			else
			{
				result = false;
			}
		}
		else
		{
			CryptoHelper.EnsureInitialized();
			byte[] array = Encryptor.Encode(value, seed, blockSource, null);
			result = CryptoHelper.BytesEqual(expected, array);
		}
		return result;
	}

	/// <summary>
	/// Both arrays must be non-null because first.Length is read at once. The lengths are checked
	/// first, and the loop returns false at the first byte that differs.
	/// </summary>
	private static bool BytesEqual(byte[] first, byte[] second)
	{
		bool result;
		if (first.Length != second.Length)
		{
			result = false;
		}
		else
		{
			for (int i = 0; i < first.Length; i++)
			{
				if (first[i] != second[i])
				{
					result = false;
					return result;
				}
			}
			result = true;
		}
		return result;
	}

	/// <summary>
	/// The values are encoded in array order and their bytes are joined, so reordering the values
	/// changes the data passed to the reader.
	/// </summary>
	public static byte[] ComputeHash(object[] values, byte[] payload, ulong length)
	{
		if (values == null)
		{
			throw new ArgumentNullException(StringTable.Get(1043519135));
		}
		if (payload == null)
		{
			throw new ArgumentNullException(StringTable.Get(1043519108));
		}
		byte[] array;
		byte[] data;
		using (MemoryStream memoryStream = new MemoryStream())
		{
			foreach (object item in values)
			{
				array = Encryptor.Encode(item);
				memoryStream.Write(array, 0, array.Length);
			}
			data = memoryStream.ToArray();
		}
		LengthPrefixedReader reader = new LengthPrefixedReader(data, (long)length);
		return reader.ExtractPayload(payload);
	}

	/// <summary>
	/// Any non-null string gives false, because strings are not walked as character sequences.
	/// Other enumerables give true if any element is null or is itself empty, checked recursively.
	/// For example, a list holding new object[] { null } gives true, and an empty collection gives
	/// false.
	/// </summary>
	internal static bool IsNullOrEmpty(object value)
	{
		bool result;
		if (value == null)
		{
			result = true;
			return result;
		}
		if (!(value is string))
		{
			IEnumerable items = value as IEnumerable;
			if (items != null)
			{
				foreach (object item in items)
				{
					if (CryptoHelper.IsNullOrEmpty(item))
					{
						result = true;
						return result;
					}
				}
			}
		}
		result = false;
		return result;
	}
}
