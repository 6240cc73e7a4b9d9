/// <summary>
/// Holds a short value under type code 8, the code the base constructor receives.
/// </summary>
internal sealed class ShortValue : ValueBase
{
	private short value;

	public ShortValue() : base(8)
	{
	}

	public short GetValue()
	{
		return this.value;
	}

	public void SetValue(short newValue)
	{
		this.value = newValue;
	}

	public override object GetObject()
	{
		return this.GetValue();
	}

	public override void SetObject(object newValue)
	{
		this.SetValue(System.Convert.ToInt16(newValue));
	}

	public override ValueBase CopyFrom(ValueBase other)
	{
		this.SetTag(other.GetTag());
		this.SetObject(other.GetObject());
		return this;
	}

	public override ValueBase Clone()
	{
		ShortValue copy = new ShortValue();
		copy.SetValue(this.value);
		copy.SetTag(this.GetTag());
		return copy;
	}
}
