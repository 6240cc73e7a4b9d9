/// <summary>
/// Holds one object of any type behind the ValueBase interface and passes 26 to the base
/// constructor. GetObject and SetObject read and write the single stored field. CopyFrom and Clone
/// carry over both the tag and the stored object.
/// </summary>
internal sealed class ValueHolder2 : ValueBase
{
    private object storedValue;

    public ValueHolder2() : base(26)
    {
    }

    public object ReadValue()
    {
        return storedValue;
    }

    public void WriteValue(object newValue)
    {
        storedValue = newValue;
    }

    public override object GetObject()
    {
        return ReadValue();
    }

    public override void SetObject(object value)
    {
        WriteValue(value);
    }

    public override ValueBase CopyFrom(ValueBase source)
    {
        this.SetTag(source.GetTag());
        WriteValue(source.GetObject());
        return this;
    }

    public override ValueBase Clone()
    {
        ValueHolder2 copy = new ValueHolder2();
        copy.WriteValue(storedValue);
        copy.SetTag(GetTag());
        return copy;
    }
}
