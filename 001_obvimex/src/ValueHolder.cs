/// <summary>
/// Plain mutable holder for a byte flag, an int count and a ByteCodeProvider owner, read and
/// written through unchecked accessor pairs.
/// </summary>
internal sealed class ValueHolder
{
private byte flag;
private int count;
private ByteCodeProvider owner;

public ValueHolder()
{

}

public byte GetFlag()
{
return flag;
}

public void SetFlag(byte value)
{
flag = value;
}

public int GetCount()
{
return count;
}

public void SetCount(int value)
{
count = value;
}

public ByteCodeProvider GetOwner()
{
return owner;
}

public void SetOwner(ByteCodeProvider value)
{
owner = value;
}
}
