/*
 * Keeps bytes inside a SecureString, one char per byte, storing each byte plus one and subtracting
 * one on read, so 0 is held as char 1 and 255 as char 256. A read copies the whole string to
 * unmanaged memory only for the length of one lookup; each write counts toward Flush.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

internal sealed class SecureByteStore : IByteStream, IDisposable
{
	private SecureString secureText = new SecureString();

	private int pending;

	public SecureByteStore()
	{
	}

	public int GetLength()
	{
		return secureText.Length;
	}

	public IByteStream CreateNew()
	{
		return new SecureByteStore();
	}

	public void ReadByte(int index, out byte value)
	{
		if (index < 0 || index >= GetLength())
		{
			throw new ArgumentOutOfRangeException();
		}
		IntPtr intPtr = IntPtr.Zero;
		char current = '\0';
		try
		{
			intPtr = Marshal.SecureStringToGlobalAllocUnicode(secureText);
			// Each UTF-16 char takes two bytes, so the char for byte index i sits at offset i*2.
			current = (char)Marshal.ReadInt16(intPtr, index * 2);
			value = ToByte(current, index);
		}
		finally
		{
			BufferWiper.LoadChar(ref current);
			if (intPtr != IntPtr.Zero)
			{
				// The unmanaged copy is zeroed and freed even if the read throws.
				Marshal.ZeroFreeGlobalAllocUnicode(intPtr);
			}
		}
	}

	public void WriteByte(int index, ref byte value)
	{
		// This counts calls, not bytes: a write that pads still adds only one.
		pending++;
		int count = secureText.Length;
		while (true)
		{
			if (count > index)
			{
				secureText.SetAt(index, ToChar(value, index));
			}
			else
			{
				if (count != index)
				{
					secureText.AppendChar(ToChar((byte)0, count));
					count++;
					continue;
				}
				secureText.AppendChar(ToChar(value, count));
			}
			break;
		}
	}

	private static char ToChar(byte value, int index)
	{
		return (char)(value + 1);
	}

	private static byte ToByte(char value, int index)
	{
		return (byte)(value - 1);
	}

	public void Clear()
	{
		secureText.Clear();
	}

	/// <summary>
	/// Returns how many bytes were written since the last call, and starts counting anew.
	/// </summary>
	public int Flush()
	{
		int count = pending;
		pending = 0;
		return count;
	}

	public void Dispose()
	{
		secureText.Dispose();
		secureText = null;
	}
}
