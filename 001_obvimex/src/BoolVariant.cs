/// <summary>
/// Holds a bool value under type code 9, the code the base constructor receives.
/// </summary>
internal sealed class BoolVariant : ValueBase
{
	private bool value;

	public BoolVariant() : base(9)
	{
	}

	public bool GetFlag()
	{
		return this.value;
	}

	public void SetFlag(bool newValue)
	{
		this.value = newValue;
	}

	public override object GetObject()
	{
		return this.GetFlag();
	}

	public override void SetObject(object newValue)
	{
		this.SetFlag(System.Convert.ToBoolean(newValue));
	}

	public override ValueBase CopyFrom(ValueBase other)
	{
		this.SetTag(other.GetTag());
		this.SetObject(other.GetObject());
		return this;
	}

	public override ValueBase Clone()
	{
		BoolVariant copy = new BoolVariant();
		copy.SetFlag(this.value);
		copy.SetTag(this.GetTag());
		return copy;
	}
}
