/*
 * Stores one int with an inherited tag, and supports copying and cloning both.
 */
using System;

internal sealed class IntegerCell : UnsupportedElement
{
	private int value;

	public IntegerCell()
		: base(3)
	{
	}

	public int GetValue()
	{
		return value;
	}

	public void SetValue(int newValue)
	{
		value = newValue;
	}

	public override ValueBase CopyFrom(ValueBase other)
	{
		// The tag is set before the kind check, so a copy that throws still changes it.
		this.SetTag(other.GetTag());
		// Kind 3 matches the value passed to the base constructor.
		if (other.GetKind() == 3)
		{
			SetValue(((IntegerCell)other).GetValue());
		}
		else
		{
			throw new ArgumentOutOfRangeException();
		}
		return this;
	}

	public override ValueBase Clone()
	{
		IntegerCell copy = new IntegerCell();
		copy.SetValue(GetValue());
		copy.SetTag(GetTag());
		return copy;
	}
}
