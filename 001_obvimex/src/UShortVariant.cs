/// <summary>
/// Holds one 16-bit unsigned value under kind code 14 in the ValueBase family. SetObject converts
/// boxed numbers, CopyFrom converts another ValueBase chosen by its kind code, and Clone copies
/// both the value and the tag.
/// </summary>
internal sealed class UShortVariant : ValueBase
{
	private ushort storedValue;

	public UShortVariant()
		: base(14)
	{
	}

	public ushort GetValue()
	{
		return storedValue;
	}

	public void SetValue(ushort value)
	{
		storedValue = value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public override object GetObject()
	{
		return GetValue();
	}

	[System.Runtime.CompilerServices.SpecialName]
	public override void SetObject(object value)
	{
		// In the default unchecked context the integer casts keep only the low 16 bits, so int
		// 70000 becomes 70000 - 65536 = 4464. Types not matched here fall through to
		// Convert.ToUInt16, which throws instead of wrapping when the value is out of range.
		if (value is short)
		{
			SetValue((ushort)(short)value);
			return;
		}
		if (value is int)
		{
			SetValue((ushort)(int)value);
			return;
		}
		if (value is long)
		{
			SetValue((ushort)(long)value);
			return;
		}
		if (value is uint)
		{
			SetValue((ushort)(uint)value);
			return;
		}
		if (value is ulong)
		{
			SetValue((ushort)(ulong)value);
			return;
		}
		if (value is float)
		{
			SetValue((ushort)(float)value);
			return;
		}
		if (value is double)
		{
			SetValue((ushort)(double)value);
			return;
		}
		SetValue(System.Convert.ToUInt16(value));
	}

	public override ValueBase Clone()
	{
		UShortVariant copy = new UShortVariant();
		copy.SetValue(storedValue);
		copy.SetTag(GetTag());
		return copy;
	}

	public override ValueBase CopyFrom(ValueBase value)
	{
		// The tag is copied before the kind is checked, so an unsupported kind still overwrites
		// the tag before the throw.
		this.SetTag(value.GetTag());
		switch (value.GetKind())
		{
			case 9:
				// A flag becomes 1 for true and 0 for false.
				SetValue((ushort)System.Convert.ToByte(((BoolVariant)(object)value).GetFlag()));
				break;
			case 25:
				SetValue((ushort)((IntegerValue)(object)value).GetValue());
				break;
			case 8:
				SetValue((ushort)((ShortValue)(object)value).GetValue());
				break;
			case 20:
				SetValue((ushort)((CounterValue)(object)value).GetValue());
				break;
			case 22:
				SetValue((ushort)((SByteValue)(object)value).GetValue());
				break;
			case 14:
				SetValue(((UShortVariant)(object)value).GetValue());
				break;
			case 7:
				SetValue((ushort)((UIntValue)(object)value).Value());
				break;
			case 11:
				SetValue((ushort)((NumericValue)(object)value).Value());
				break;
			case 12:
				SetValue((ushort)((UInt64Holder)(object)value).ReadValue());
				break;
			case 10:
				// These two kinds go through Convert.ToUInt16 and throw on out-of-range values,
				// unlike the plain casts around them.
				SetValue(System.Convert.ToUInt16(((EnumValue)(object)value).GetValue()));
				break;
			case 26:
				SetValue(System.Convert.ToUInt16(((ValueHolder2)(object)value).ReadValue()));
				break;
			case 2:
				// The native integer is first narrowed to 32 bits and then cast to 16.
				SetValue((ushort)((System.IntPtr)((NativeIntValue)(object)value).Value()).ToInt32());
				break;
			case 21:
				SetValue((ushort)((NativeUIntValue)(object)value).GetValue().ToUInt32());
				break;
			case 19:
				SetValue((ushort)((CharCell)(object)value).GetValue());
				break;
			case 15:
				SetValue((ushort)((DoubleValue)(object)value).GetValue());
				break;
			default:
				throw new System.ArgumentOutOfRangeException();
		}
		// Returns this instance so calls can be chained.
		return this;
	}
}
