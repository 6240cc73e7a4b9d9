/*
 * Mutable sbyte value with kind code 20, the same code TypeHelper gives sbyte. It can be set from
 * a boxed number, cloned with its tag, or filled from another value by switching on that value's
 * kind.
 */
using System;

internal sealed class SByteHolder : CloneableValue
{
    private sbyte mValue;

    public SByteHolder()
        : base(20)
    {
    }

    public sbyte GetValue()
    {
        return mValue;
    }

    public void SetValue(sbyte value)
    {
        mValue = value;
    }

    public override object Value()
    {
        return GetValue();
    }

    public override void Value(object value)
    {
        if (value is byte)
        {
            // Integer sources are narrowed with unchecked casts that keep the low 8 bits, so int
            // 300 stores 44 and int 200 stores -56.
            SetValue(unchecked((sbyte)((byte)value)));
        }
        else if (value is short)
        {
            SetValue(unchecked((sbyte)((short)value)));
        }
        else if (value is int)
        {
            SetValue(unchecked((sbyte)((int)value)));
        }
        else if (value is long)
        {
            SetValue(unchecked((sbyte)((long)value)));
        }
        else if (value is ushort)
        {
            SetValue(unchecked((sbyte)((ushort)value)));
        }
        else if (value is uint)
        {
            SetValue(unchecked((sbyte)((uint)value)));
        }
        else if (value is ulong)
        {
            SetValue(unchecked((sbyte)((ulong)value)));
        }
        else if (value is float)
        {
            // Floating values are truncated toward zero, so 3.9 stores 3; the result for values
            // outside the sbyte range is unspecified.
            SetValue(unchecked((sbyte)((float)value)));
        }
        else if (value is double)
        {
            SetValue(unchecked((sbyte)((double)value)));
        }
        else
        {
            // Any other type goes through Convert.ToSByte, which throws OverflowException for
            // out-of-range values instead of wrapping.
            SetValue(Convert.ToSByte(value));
        }
    }

    public override CloneableValue Clone()
    {
        SByteHolder clone = new SByteHolder();
        clone.SetValue(mValue);
        // The tag is copied as well as the value.
        clone.SetTag(GetTag());
        return clone;
    }

    public override CloneableValue CopyFrom(CloneableValue value)
    {
        // The tag is written before the kind is checked, so an unknown kind still leaves this
        // holder with the source's tag when the exception is thrown.
        this.SetTag(value.GetTag());
        switch (value.GetKind())
        {
            case 14:
                // Convert.ToSByte turns true into 1 and false into 0.
                this.SetValue(Convert.ToSByte(((BoolBox)value).GetValue()));
                break;
            case 20:
                this.SetValue(((SByteHolder)value).GetValue());
                break;
            case 2:
                this.SetValue(Convert.ToSByte(((ConvertibleBox)value).GetValue()));
                break;
            case 12:
                this.SetValue((sbyte)((UInt32Box)value).GetValue());
                break;
            case 16:
                this.SetValue((sbyte)((Int16Box)value).GetValue());
                break;
            case 7:
                this.SetValue((sbyte)((UInt64Box)value).GetValue());
                break;
            case 26:
                this.SetValue((sbyte)((UInt32Field)value).GetValue());
                break;
            case 19:
                this.SetValue((sbyte)((UInt32Value)value).GetUInt());
                break;
            case 22:
                this.SetValue((sbyte)((UInt64Field)value).GetValue());
                break;
            case 25:
                this.SetValue((sbyte)((NativeIntBox)value).GetValue());
                break;
            case 17:
                this.SetValue(Convert.ToSByte(((NUIntBox)value).GetValue()));
                break;
            case 15:
                // The IntPtr is first narrowed to int; in a 64-bit process that conversion throws
                // OverflowException for values outside the int range.
                this.SetValue((sbyte)(int)(IntPtr)((IntPtrBox)value).GetValue());
                break;
            case 24:
                this.SetValue((sbyte)((UInt64Alt)value).GetValue());
                break;
            case 8:
                this.SetValue((sbyte)((ULongBox)value).GetValue());
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        // Returns this so calls can be chained.
        return this;
    }
}
