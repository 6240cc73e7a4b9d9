internal sealed partial class ByteList
{
	private int pending;

	/// <summary>
	/// Returns how many bytes were stored since the last call, and starts counting anew.
	/// </summary>
	public int Flush()
	{
		int count = pending;
		pending = 0;
		return count;
	}

	private byte EncodeByte(byte value, int index)
	{
		pending++;
		return value;
	}

	private byte DecodeByte(byte value, int index)
	{
		return value;
	}
}
