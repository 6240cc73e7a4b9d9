internal abstract partial class BinaryStreamBase
{
    public abstract bool IsReadable();

    public abstract bool IsWritable();

    public abstract void FlushStream();

    public abstract long GetLength();

    public abstract long GetPosition();

    public abstract int ReadBlock(byte[] buffer, int offset, int count);

    public abstract void WriteBlock(byte[] buffer, int offset, int count);

    public int Read(byte[] buffer, int offset, int count)
    {
        return ReadBlock(buffer, offset, count);
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        WriteBlock(buffer, offset, count);
    }
}
