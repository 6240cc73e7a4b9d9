/*
 * Wraps a stream and XORs each byte with a mask built from a key and the byte's absolute position
 * in the underlying stream, so reading back what was written at the same positions restores the
 * data. Position, length, seek and flush pass straight through to the underlying stream, and each
 * block's mask sequence starts at the current position.
 */
using System;
using System.IO;

internal sealed class XorStream : BinaryStreamBase
{
	private readonly int key;

	private readonly Stream stream;

	public XorStream(Stream baseStream, int seed)
	{
		stream = baseStream;
		// The key is the seed XORed with a fixed constant; only its low byte affects the mask.
		key = seed ^ -559030707;
	}

	public Stream BaseStream()
	{
		return stream;
	}

	public override bool IsReadable()
	{
		return BaseStream().CanRead;
	}

	public override bool CanRead()
	{
		return BaseStream().CanSeek;
	}

	public override bool IsWritable()
	{
		return BaseStream().CanWrite;
	}

	public override void FlushStream()
	{
		BaseStream().Flush();
	}

	public override long GetLength()
	{
		return BaseStream().Length;
	}

	public override long GetPosition()
	{
		return BaseStream().Position;
	}

	public override void SetLength2(long value)
	{
		BaseStream().Position = value;
	}

	private byte Transform(byte value, uint position)
	{
		// Only low bytes matter: with a key low byte of 0x0F at position 0x103, the mask is 0x0F ^
		// 0x03 = 0x0C, and masks repeat every 256 positions.
		byte b = (byte)(key ^ (int)position);
		return (byte)(value ^ b);
	}

	public override void WriteBlock(byte[] buffer, int offset, int count)
	{
		uint num = (uint)GetPosition();
		byte[] array = new byte[count];
		for (uint num2 = 0u; num2 < count; num2++)
		{
			array[(int)num2] = Transform(buffer[num2 + offset], num + num2);
		}
		BaseStream().Write(array, 0, count);
	}

	public override int ReadBlock(byte[] buffer, int offset, int count)
	{
		uint num = (uint)GetPosition();
		int num2 = BaseStream().Read(buffer, offset, count);
		int num3 = offset + num2;
		for (int i = offset; i < num3; i++)
		{
			buffer[i] = Transform(buffer[i], num++);
		}
		return num2;
	}

	public override long Seek2(long offset, int origin)
	{
		SeekOrigin seekOrigin;
		switch (origin)
		{
		case 0:
			seekOrigin = SeekOrigin.Begin;
			break;
		case 1:
			seekOrigin = SeekOrigin.Current;
			break;
		case 2:
			seekOrigin = SeekOrigin.End;
			break;
		default:
			throw new ArgumentException();
		}
		return BaseStream().Seek(offset, seekOrigin);
	}

	public override void Truncate(long value)
	{
		BaseStream().SetLength(value);
	}
}
