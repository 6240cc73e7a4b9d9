internal abstract class ByteCodeProvider
{
    public abstract byte GetCodeByte();

    protected ByteCodeProvider()
    {
    }
}
