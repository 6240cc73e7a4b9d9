/*
 * Holds an unsigned 32-bit value as a `ValueBase` variant of kind 7. `GetObject` returns it boxed,
 * `SetObject` accepts several boxed numeric types, and `CopyFrom` fills it from other variants by
 * kind code. `Clone` and `CopyFrom` carry the tag over along with the value.
 */
using System;
using System.Data;
using System.Web;
using Pelvonor.Database;
using Newtonsoft.Json;

internal sealed class UIntValue : ValueBase
{
    private uint value;

    /// <summary>
    /// Kind code 7 is the code `NativeIntValue.CopyFrom` checks for before casting a source to
    /// `UIntValue`.
    /// </summary>
    public UIntValue() : base((sbyte)7)
    {
        value = 0;
    }

    public uint Value()
    {
        return value;
    }

    public void Value(uint newValue)
    {
        value = newValue;
    }

    public override object GetObject()
    {
        return Value();
    }

    public override void SetObject(object data)
    {
        // Each boxed type is unboxed to its exact type before the cast. These casts are unchecked
        // in the default context, so short -1 becomes 4294967295 and double 3.7 becomes 3.
        if (data is short)
        {
            Value((uint)(short)data);
        }
        else if (data is int)
        {
            Value((uint)(int)data);
        }
        else if (data is long)
        {
            Value((uint)(long)data);
        }
        else if (data is ulong)
        {
            Value((uint)(ulong)data);
        }
        else if (data is float)
        {
            Value((uint)(float)data);
        }
        else if (data is double)
        {
            Value((uint)(double)data);
        }
        else
        {
            // Every other type, including a boxed `uint`, goes through `Convert.ToUInt32`. It
            // rounds fractional values and throws `OverflowException` on out-of-range input such
            // as a decimal -1.
            Value(Convert.ToUInt32(data));
        }
    }

    public override ValueBase Clone()
    {
        UIntValue copy = new UIntValue();
        copy.Value(value);
        copy.SetTag(GetTag());
        return copy;
    }

    public override ValueBase CopyFrom(ValueBase other)
    {
        // The tag is replaced before the switch, so it has already changed even when an
        // unsupported kind throws.
        SetTag(other.GetTag());

        switch (other.GetKind())
        {
            case 9:
                {
                    // `Convert.ToByte` turns the flag into a byte, which then widens to `uint`.
                    Value(Convert.ToByte(((BoolVariant)other).GetFlag()));
                    break;
                }
            case 25:
                {
                    Value((uint)((IntegerValue)other).GetValue());
                    break;
                }
            case 8:
                {
                    Value((uint)((ShortValue)other).GetValue());
                    break;
                }
            case 20:
                {
                    Value((uint)((CounterValue)other).GetValue());
                    break;
                }
            case 22:
                {
                    Value((uint)((SByteValue)other).GetValue());
                    break;
                }
            case 14:
                {
                    // A `ushort` widens to `uint` implicitly with no loss.
                    Value(((UShortVariant)other).GetValue());
                    break;
                }
            case 7:
                {
                    Value(((UIntValue)other).Value());
                    break;
                }
            case 11:
                {
                    Value((uint)((NumericValue)other).Value());
                    break;
                }
            case 12:
                {
                    Value((uint)((UInt64Holder)other).ReadValue());
                    break;
                }
            case 10:
                {
                    // `Convert.ToUInt32` checks the range and throws on negative or oversized
                    // values, unlike the plain casts in the other cases, which wrap.
                    Value(Convert.ToUInt32(((EnumValue)other).GetValue()));
                    break;
                }
            case 26:
                {
                    Value(Convert.ToUInt32(((ValueHolder2)other).ReadValue()));
                    break;
                }
            case 2:
                {
                    Value((uint)((NativeIntValue)other).Value());
                    break;
                }
            case 21:
                {
                    Value((uint)((NativeUIntValue)other).GetValue());
                    break;
                }
            case 19:
                {
                    Value((uint)((CharCell)other).GetValue());
                    break;
                }
            case 15:
                {
                    // The `double` is truncated toward zero; in an unchecked cast, out-of-range
                    // values give an undefined result.
                    Value((uint)((DoubleValue)other).GetValue());
                    break;
                }
            default:
                {
                    // Any kind not listed throws, including kind 4 that `NativeIntValue` accepts.
                    throw new ArgumentOutOfRangeException();
                }
        }

        return this;
    }
}
