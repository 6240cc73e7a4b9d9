/*
 * Holds bytes in a growable list, passing each one through EncodeByte on write and DecodeByte on
 * read, together with its position.
 */
using System;
using System.Collections.Generic;

internal sealed partial class ByteList : IByteStream, IDisposable
{
	private List<byte> bytes = new List<byte>();

	public ByteList()
	{
	}

	public int GetLength()
	{
		return bytes.Count;
	}

	public void Clear()
	{
		bytes.Clear();
	}

	public IByteStream CreateNew()
	{
		return new ByteList();
	}

	public void Dispose()
	{
		Clear();
		bytes = null;
	}

	public void ReadByte(int index, out byte value)
	{
		value = DecodeByte(bytes[index], index);
	}

	public void WriteByte(int index, ref byte value)
	{
		// Writing past the end pads with encoded zeros: with 2 bytes stored and index 4, zeros go
		// at positions 2 and 3, then the value goes at 4.
		int count = bytes.Count;
		while (true)
		{
			if (count > index)
			{
				bytes[index] = EncodeByte(value, index);
			}
			else
			{
				if (count != index)
				{
					bytes.Add(EncodeByte(0, count));
					count++;
					continue;
				}
				bytes.Add(EncodeByte(value, count));
			}
			break;
		}
	}
}
