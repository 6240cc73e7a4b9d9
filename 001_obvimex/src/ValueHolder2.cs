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

    public override object Value
    {
        get { return ReadValue(); }
        set { WriteValue(value); }
    }

    /// <summary>
    /// Copies the mode state before the value, mirroring the order used in Clone.
    /// </summary>
    public override ValueBase Assign(ValueBase source)
    {
        this.SetModeState(source.GetModeState());
        WriteValue(source.Value);
        return this;
    }

    /// <summary>
    /// The copy shares the same stored object reference, so a mutable stored object is shared
    /// between original and copy.
    /// </summary>
    public override ValueBase Clone()
    {
        ValueHolder2 copy = new ValueHolder2();
        copy.WriteValue(storedValue);
        copy.SetModeState(GetModeState());
        return copy;
    }
}
