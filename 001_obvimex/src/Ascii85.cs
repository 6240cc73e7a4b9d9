/*
 * Decodes an Ascii85 string into bytes. Characters are read five at a time as base-85 digits into
 * a 32-bit block, and Emit writes each block big-endian. A 'z' at a group boundary stands for an
 * all-zero block, and a short final group is padded out.
 */
using System;
using System.IO;

internal static class Ascii85
{
	private static readonly uint[] m_key = new uint[] { 52200625, 614125, 7225, 85, 1 };

    public static byte[] Decode(string s)
	{
		if (s == null)
            throw new Exception();
        MemoryStream ms = new MemoryStream((s.Length * 4) / 5);
		try
		{
            int blockLength = 0;
			uint block = 0;
            int i;
            foreach (char ch in s)
			{
				if (ch == 'z' && blockLength == 0)
				{
					Ascii85.Emit(ms, block, 0);
					continue;
				}
				if (ch < '!' || ch > 'u')
                    throw new Exception();
				// The weights are powers of 85 by position. Checked arithmetic throws
				// OverflowException when a group's value exceeds 2^32-1.
				block = checked(block + (uint)((long)Ascii85.m_key[blockLength] * ((uint)ch - 33)));
				if (++blockLength != 5)
					continue;
				Ascii85.Emit(ms, block, 0);
				blockLength = 0;
				block = 0;
			}
			if (blockLength == 1)
                throw new Exception();
			// The missing positions are padded with 'u' (84). For example, two leftover characters
			// give pack 3, so Emit writes one byte.
			if (blockLength > 1)
			{
				for (i = blockLength; i < 5; i++)
					block = checked(block + 84U * m_key[i]);
				Ascii85.Emit(ms, block, 5 - blockLength);
			}
			return ms.ToArray();
		}
		finally
		{
			((IDisposable)ms).Dispose();
		}
	}

	private static void Emit(Stream s, uint block, int pack)
	{
		s.WriteByte((byte)(block >> 24));
		if (pack == 3)
			return;
		s.WriteByte((byte)(block >> 16));
		if (pack == 2)
			return;
		s.WriteByte((byte)(block >> 8));
		if (pack == 1)
			return;
		s.WriteByte((byte)block);
	}
}
