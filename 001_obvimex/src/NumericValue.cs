/// <summary>
/// Holds a long value under type code 11, the code the base constructor receives.
/// </summary>
internal sealed class NumericValue : ValueBase
{
	private long value;

	public NumericValue() : base(11)
	{
	}

	public long Value()
	{
		return this.value;
	}

	public void Value(long newValue)
	{
		this.value = newValue;
	}

	public override object GetObject()
	{
		return this.Value();
	}

	public override void SetObject(object newValue)
	{
		this.Value(System.Convert.ToInt64(newValue));
	}

	public override ValueBase CopyFrom(ValueBase other)
	{
		this.SetTag(other.GetTag());
		this.SetObject(other.GetObject());
		return this;
	}

	public override ValueBase Clone()
	{
		NumericValue copy = new NumericValue();
		copy.Value(this.value);
		copy.SetTag(this.GetTag());
		return copy;
	}
}
