/// <summary>
/// Holds a ulong value under type code 12, the code the base constructor receives.
/// </summary>
internal sealed class UInt64Holder : ValueBase
{
	private ulong value;

	public UInt64Holder() : base(12)
	{
	}

	public ulong ReadValue()
	{
		return this.value;
	}

	public void WriteValue(ulong newValue)
	{
		this.value = newValue;
	}

	public override object GetObject()
	{
		return this.ReadValue();
	}

	public override void SetObject(object newValue)
	{
		this.WriteValue(System.Convert.ToUInt64(newValue));
	}

	public override ValueBase CopyFrom(ValueBase other)
	{
		this.SetTag(other.GetTag());
		this.SetObject(other.GetObject());
		return this;
	}

	public override ValueBase Clone()
	{
		UInt64Holder copy = new UInt64Holder();
		copy.WriteValue(this.value);
		copy.SetTag(this.GetTag());
		return copy;
	}
}
