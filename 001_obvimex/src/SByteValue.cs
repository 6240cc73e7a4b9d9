/*
 * Holds an sbyte as the ValueBase with kind code 22. SetObject narrows each listed boxed numeric
 * type with a cast and hands any other type to Convert.ToSByte. CopyFrom copies the tag and then
 * converts the other value according to its kind code, throwing ArgumentOutOfRangeException for
 * kinds it does not list.
 */
using System;

internal sealed class SByteValue : ValueBase
{
	public SByteValue() : base(22)
	{
	}

	public sbyte GetValue()
	{
		return this.value;
	}

	public void SetValue(sbyte newValue)
	{
		this.value = newValue;
	}

	public override object GetObject()
	{
		return this.GetValue();
	}

	public override void SetObject(object newValue)
	{
		// These casts do not check the range in an unchecked context, which is the C# default.
		// Integers wrap, so an int of 200 gives -56 and a byte of 255 gives -1. Float and double
		// are truncated toward zero, so 3.9 gives 3.
		if (newValue is byte)
		{
			this.SetValue((sbyte)((byte)newValue));
		}
		else if (newValue is short)
		{
			this.SetValue((sbyte)((short)newValue));
		}
		else if (newValue is int)
		{
			this.SetValue((sbyte)((int)newValue));
		}
		else if (newValue is long)
		{
			this.SetValue((sbyte)((long)newValue));
		}
		else if (newValue is ushort)
		{
			this.SetValue((sbyte)((ushort)newValue));
		}
		else if (newValue is uint)
		{
			this.SetValue((sbyte)((uint)newValue));
		}
		else if (newValue is ulong)
		{
			this.SetValue((sbyte)((ulong)newValue));
		}
		else if (newValue is float)
		{
			this.SetValue((sbyte)((float)newValue));
		}
		else if (newValue is double)
		{
			this.SetValue((sbyte)((double)newValue));
		}
		else
		{
			// Convert.ToSByte is checked and throws OverflowException when the value is out of
			// range, for example decimal 200. A null argument gives 0.
			this.SetValue(System.Convert.ToSByte(newValue));
		}
	}

	public override ValueBase Clone()
	{
		SByteValue copy = new SByteValue();
		copy.SetValue(this.value);
		copy.SetTag(this.GetTag());
		return copy;
	}

	public override ValueBase CopyFrom(ValueBase other)
	{
		// The tag is set first, so an unsupported kind throws after this instance's tag has
		// already been overwritten.
		this.SetTag(other.GetTag());
		switch (other.GetKind())
		{
			case 9:
				this.SetValue(System.Convert.ToSByte(((BoolVariant)other).GetFlag()));
				break;
			case 22:
				this.SetValue(((SByteValue)other).GetValue());
				break;
			case 10:
				// Kinds converted with Convert.ToSByte, here and for kind 26, throw on
				// out-of-range values, while the cast branches wrap them.
				this.SetValue(System.Convert.ToSByte(((EnumValue)other).GetValue()));
				break;
			case 25:
				this.SetValue((sbyte)((IntegerValue)other).GetValue());
				break;
			case 8:
				this.SetValue((sbyte)((ShortValue)other).GetValue());
				break;
			case 20:
				this.SetValue((sbyte)((CounterValue)other).GetValue());
				break;
			case 14:
				this.SetValue((sbyte)((UShortVariant)other).GetValue());
				break;
			case 7:
				this.SetValue((sbyte)((UIntValue)other).Value());
				break;
			case 11:
				this.SetValue((sbyte)((NumericValue)other).Value());
				break;
			case 12:
				this.SetValue((sbyte)((UInt64Holder)other).ReadValue());
				break;
			case 26:
				this.SetValue(System.Convert.ToSByte(((ValueHolder2)other).ReadValue()));
				break;
			case 2:
				// The native integer is narrowed to int first and then cast to sbyte, so only its
				// low 8 bits are kept.
				this.SetValue((sbyte)(int)((NativeIntValue)other).Value());
				break;
			case 19:
				this.SetValue((sbyte)((CharCell)other).GetValue());
				break;
			case 15:
				this.SetValue((sbyte)((DoubleValue)other).GetValue());
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
		return this;
	}

	private sbyte value;
}
