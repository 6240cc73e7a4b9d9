/*
 * Holds a UIntPtr as the ValueBase with kind code 21. Clone copies both the value and the tag.
 * CopyFrom takes the tag and value from another ValueBase by switching on its kind code, converts
 * the value to UIntPtr, and throws ArgumentOutOfRangeException for kinds it does not list.
 */
using System;

internal sealed class NativeUIntValue : ValueBase
{
	public NativeUIntValue() : base(21)
	{
	}

	public UIntPtr GetValue()
	{
		return this.value;
	}

	public void SetValue(UIntPtr newValue)
	{
		this.value = newValue;
	}

	public override ValueBase Clone()
	{
		NativeUIntValue copy = new NativeUIntValue();
		copy.SetValue(this.value);
		copy.SetTag(this.GetTag());
		return copy;
	}

	public override object GetObject()
	{
		return this.GetValue();
	}

	/// <summary>
	/// Unboxes directly, so the boxed object must be exactly a UIntPtr or an InvalidCastException
	/// is thrown.
	/// </summary>
	public override void SetObject(object newValue)
	{
		this.SetValue((UIntPtr)newValue);
	}

	public override ValueBase CopyFrom(ValueBase other)
	{
		// The tag is copied before the switch, so an unsupported kind throws after this instance's
		// tag has already changed.
		this.SetTag(other.GetTag());
		switch (other.GetKind())
		{
			case 21:
				this.SetValue(((NativeUIntValue)other).GetValue());
				break;
			case 25:
				this.SetValue((UIntPtr)(uint)((IntegerValue)other).GetValue());
				break;
			case 20:
				// In a 32-bit process, converting a ulong above uint.MaxValue to UIntPtr throws
				// OverflowException.
				this.SetValue((UIntPtr)(ulong)((CounterValue)other).GetValue());
				break;
			case 14:
				this.SetValue((UIntPtr)(uint)((UShortVariant)other).GetValue());
				break;
			case 7:
				this.SetValue((UIntPtr)((UIntValue)other).Value());
				break;
			case 11:
				this.SetValue((UIntPtr)(ulong)((NumericValue)other).Value());
				break;
			case 12:
				this.SetValue((UIntPtr)((UInt64Holder)other).ReadValue());
				break;
			case 26:
				this.SetValue((UIntPtr)((ValueHolder2)other).ReadValue());
				break;
			case 19:
				this.SetValue((UIntPtr)(ulong)((CharCell)other).GetValue());
				break;
			case 10:
				// Convert.ToUInt64 is checked: a negative enum value throws OverflowException
				// instead of wrapping.
				this.SetValue(new UIntPtr(System.Convert.ToUInt64(((EnumValue)other).GetValue())));
				break;
			case 15:
				this.SetValue((UIntPtr)(ulong)((DoubleValue)other).GetValue());
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
		return this;
	}

	private UIntPtr value;
}
