/*
 * Holds one native-sized signed integer (`nint`) as a `ValueBase` variant of kind 2, and fills it
 * from other variants. `Clone` and `CopyFrom` carry the tag over along with the number. `CopyFrom`
 * reads the source's `GetKind` code, casts the source to the matching concrete type, and converts
 * its value to `nint`. `GetObject` and `SetObject` move the value in and out as a boxed object.
 */
using System;
using System.Data;
using Pelvonor.Database;
using System.Web;

internal sealed class NativeIntValue : ValueBase
{
    private nint value;

    /// <summary>
    /// Kind code 2 is the same code that `UIntValue.CopyFrom` checks for before it casts a source
    /// to `NativeIntValue`.
    /// </summary>
    public NativeIntValue() : base((sbyte)2) { }

    public nint Value()
    {
        return value;
    }

    public void Value(nint newValue)
    {
        value = newValue;
    }

    public override ValueBase Clone()
    {
        NativeIntValue copy = new NativeIntValue();
        copy.Value(value);
        copy.SetTag(GetTag());
        return copy;
    }

    public override object GetObject()
    {
        return Value();
    }

    public override void SetObject(object data)
    {
        // This is an unboxing cast, so `data` must be a boxed `nint` exactly; a boxed `int` or
        // `long` throws `InvalidCastException`.
        Value((nint)data);
    }

    public override ValueBase CopyFrom(ValueBase other)
    {
        // The tag is replaced before the switch, so it has already changed even when an
        // unsupported kind throws below.
        SetTag(other.GetTag());
        int typeCode = other.GetKind();

        switch (typeCode)
        {
            case 2:
                {
                    Value(((NativeIntValue)other).Value());
                    break;
                }
            case 25:
                {
                    Value((nint)((IntegerValue)other).GetValue());
                    break;
                }
            case 8:
                {
                    Value((nint)((ShortValue)other).GetValue());
                    break;
                }
            case 20:
                {
                    Value((nint)((CounterValue)other).GetValue());
                    break;
                }
            case 22:
                {
                    Value((nint)((SByteValue)other).GetValue());
                    break;
                }
            case 14:
                {
                    Value((nint)((UShortVariant)other).GetValue());
                    break;
                }
            case 7:
                {
                    // The value goes through `long` first. When `nint` is 64 bits, every `uint`
                    // stays non-negative; narrowing to a 32-bit `nint` is unchecked in the default
                    // context and wraps.
                    Value((nint)(long)((UIntValue)other).Value());
                    break;
                }
            case 11:
                {
                    Value((nint)((NumericValue)other).Value());
                    break;
                }
            case 12:
                {
                    // `UInt64` values above `long.MaxValue` wrap to negative numbers in this
                    // unchecked cast.
                    Value((nint)(long)((UInt64Holder)other).ReadValue());
                    break;
                }
            case 26:
                {
                    Value((nint)((ValueHolder2)other).ReadValue());
                    break;
                }
            case 19:
                {
                    Value((nint)(long)((CharCell)other).GetValue());
                    break;
                }
            case 10:
                {
                    // `Convert.ToInt64` works on whatever object `GetValue` returns, through
                    // `IConvertible`, so a value that cannot convert fails at runtime.
                    Value((nint)Convert.ToInt64(((EnumValue)other).GetValue()));
                    break;
                }
            case 15:
                {
                    // The `double` is truncated toward zero: 3.9 becomes 3 and -3.9 becomes -3.
                    Value((nint)(long)((DoubleValue)other).GetValue());
                    break;
                }
            case 4:
                {
                    MethodHolder holder = (MethodHolder)other;
                    // The function pointer is stored as it is, with no numeric conversion.
                    Value(holder.GetFunctionPointer());
                    break;
                }
            default:
                {
                    // Any kind not listed throws, including kinds 9 and 21 that `UIntValue`
                    // accepts.
                    throw new ArgumentOutOfRangeException();
                }
        }

        return this;
    }
}
