/// <summary>
/// Holds a byte value under type code 25, the code the base constructor receives.
/// </summary>
internal sealed class IntegerValue : ValueBase
{
	private byte value;

	public IntegerValue() : base(25)
	{
	}

	public byte GetValue()
	{
		return this.value;
	}

	public void SetValue(byte newValue)
	{
		this.value = newValue;
	}

	public override object GetObject()
	{
		return this.GetValue();
	}

	public override void SetObject(object newValue)
	{
		this.SetValue(System.Convert.ToByte(newValue));
	}

	public override ValueBase CopyFrom(ValueBase other)
	{
		this.SetTag(other.GetTag());
		this.SetObject(other.GetObject());
		return this;
	}

	public override ValueBase Clone()
	{
		IntegerValue copy = new IntegerValue();
		copy.SetValue(this.value);
		copy.SetTag(this.GetTag());
		return copy;
	}
}
