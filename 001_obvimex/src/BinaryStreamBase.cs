/*
 * Abstract stream-like base that implements ReadByte and WriteByte through one-byte calls to the
 * block Read and Write methods. Dispose runs ReleaseHandles with disposing set to true and then
 * suppresses finalization.
 */
using System;
using Pelvonor.Database;

internal abstract partial class BinaryStreamBase : IDisposable
{
    #region IDisposable Members

    public abstract bool CanRead();

    public virtual void Dispose()
    {
        ReleaseHandles(true);
        GC.SuppressFinalize(this);
    }

    #endregion

    public abstract void Truncate(long value);

    public abstract long Seek2(long offset, int origin);

    protected virtual void ReleaseHandles(bool disposing)
    {
    }

    protected BinaryStreamBase()
    {
    }

    public abstract void SetLength2(long value);

    public virtual int ReadByte()
    {
        var array = new byte[1];
        // A zero count from Read means no byte was available and is reported as -1, so callers can
        // tell end of data from a 0 byte.
        if (Read(array, 0, 1) == 0)
        {
            return -1;
        }

        return (int)array[0];
    }

    public virtual void WriteByte(byte value)
    {
        var array = new byte[1];
        array[0] = value;
        Write(array, 0, 1);
    }
}
