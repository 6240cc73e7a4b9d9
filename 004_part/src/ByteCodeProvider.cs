/// <summary>
/// Base type whose virtual GetCodeByte returns 0 unless a subclass overrides it.
/// </summary>
internal abstract class ByteCodeProvider
{
    public virtual byte GetCodeByte()
    {
        return 0;
    }

    protected ByteCodeProvider()
    {
    }
}
