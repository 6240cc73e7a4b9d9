/// <summary>
/// Read-only wrapper around one int, set once by the constructor.
/// </summary>
[Tag]
internal struct IntHolder
{
    public readonly int Value;

    public IntHolder(int value)
    {
        Value = value;
    }
}
