/// <summary>
/// A ByteCodeProvider that carries an owner ValueHolder, a name and a flag through plain get/set
/// pairs with no checks. Its GetCodeByte override always returns 4.
/// </summary>
internal sealed class ImportRequest : ByteCodeProvider
{
    public ImportRequest()
    {
    }
    public ValueHolder GetOwner()
    {
        return owner;
    }
    public void SetOwner(ValueHolder @as)
    {
        owner = @as;
    }
    private ValueHolder owner;
    public string GetName()
    {
        return name;
    }
    public void SetName(string @as)
    {
        name = @as;
    }
    private string name;
    public bool IsFlagged()
    {
        return flag;
    }
    public void SetFlag(bool @as)
    {
        flag = @as;
    }
    private bool flag;
    [System.Runtime.CompilerServices.SpecialName]
    public override byte GetCodeByte()
    {
        return 4;
    }
}
