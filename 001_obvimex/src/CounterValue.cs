/// <summary>
/// Holds a int value under type code 20, the code the base constructor receives.
/// </summary>
internal sealed class CounterValue : ValueBase
{
	private int value;

	public CounterValue() : base(20)
	{
	}

	public int GetValue()
	{
		return this.value;
	}

	public void SetValue(int newValue)
	{
		this.value = newValue;
	}

	public override object GetObject()
	{
		return this.GetValue();
	}

	public override void SetObject(object newValue)
	{
		this.SetValue(System.Convert.ToInt32(newValue));
	}

	public override ValueBase CopyFrom(ValueBase other)
	{
		this.SetTag(other.GetTag());
		this.SetObject(other.GetObject());
		return this;
	}

	public override ValueBase Clone()
	{
		CounterValue copy = new CounterValue();
		copy.SetValue(this.value);
		copy.SetTag(this.GetTag());
		return copy;
	}
}
