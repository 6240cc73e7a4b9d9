using System;

internal static class BufferWiper
{
    private static volatile int zero;
    private static volatile int sink;

    public static void LoadByte(ref byte value)
    {
        value = (byte)zero;
        sink = value;
    }

    public static void LoadInt32(ref int value)
    {
        value = (int)zero;
        sink = value;
    }

    public static void LoadInt64(ref long value)
    {
        value = (long)zero;
        sink = (int)value;
    }

    public static void LoadChar(ref char value)
    {
        value = (char)zero;
        sink = value;
    }

    public static void ClearArrayRange(Array memoryLocation, int offset, int size)
    {
        Array.Clear(memoryLocation, offset, size);
    }

    public static void ClearWholeArray(Array memoryLocation)
    {
        ClearArrayRange(memoryLocation, 0, memoryLocation.GetLength(0));
    }

}
