/// <summary>
/// Holds a float value under type code 19, the code the base constructor receives.
/// </summary>
internal sealed class CharCell : ValueBase
{
	private float value;

	public CharCell() : base(19)
	{
	}

	public float GetValue()
	{
		return this.value;
	}

	public void SetValue(float newValue)
	{
		this.value = newValue;
	}

	public override object GetObject()
	{
		return this.GetValue();
	}

	public override void SetObject(object newValue)
	{
		this.SetValue(System.Convert.ToSingle(newValue));
	}

	public override ValueBase CopyFrom(ValueBase other)
	{
		this.SetTag(other.GetTag());
		this.SetObject(other.GetObject());
		return this;
	}

	public override ValueBase Clone()
	{
		CharCell copy = new CharCell();
		copy.SetValue(this.value);
		copy.SetTag(this.GetTag());
		return copy;
	}
}
