/// <summary>
/// Holds a method under kind code 4; its value is the method's native entry point.
/// </summary>
internal sealed class MethodHolder : ValueBase
{
	private System.Reflection.MethodBase method;

	public MethodHolder() : base(4)
	{
	}

	public System.IntPtr GetFunctionPointer()
	{
		return this.method.MethodHandle.GetFunctionPointer();
	}

	public override object GetObject()
	{
		return this.method;
	}

	public override void SetObject(object newValue)
	{
		this.method = (System.Reflection.MethodBase)newValue;
	}

	public override ValueBase CopyFrom(ValueBase other)
	{
		this.SetTag(other.GetTag());
		this.SetObject(other.GetObject());
		return this;
	}

	public override ValueBase Clone()
	{
		MethodHolder copy = new MethodHolder();
		copy.method = this.method;
		copy.SetTag(this.GetTag());
		return copy;
	}
}
