using System;

internal sealed class DoubleValue : ValueBase
{
    private double value;

    /// <summary>
    /// 15 is the type tag that other values test for in the switch below to spot a DoubleValue.
    /// </summary>
    public DoubleValue()
        : base(15)
    {          
    }

    public double GetValue()
    {
        return this.value;
    }

    public void SetValue(double value)
    {
        this.value = value;
    }

    public override object GetObject()
    {
        return this.GetValue();
    }

    public override void SetObject(object value)
    {
        this.SetValue(Convert.ToDouble(value));
    }

    public override ValueBase Clone()
    {
        // The copy gets the value and the flag read by ceu, so it starts out equal to the source.
        DoubleValue d = new DoubleValue();
        d.SetValue(this.value);
        d.SetTag(this.GetTag());
        return d;
    }

    /// <summary>
    /// Copies the source's ceu flag first, then widens its numeric payload to double according to
    /// the source type tag. Decimal or 64-bit sources can lose precision.
    /// </summary>
    public override ValueBase CopyFrom(ValueBase val)
    {
        this.SetTag(val.GetTag());
        switch (val.GetKind())
        {
            case 15:
                this.SetValue(((DoubleValue)val).GetValue());
                break;
                
            case 19:
                this.SetValue((double)((CharCell)val).GetValue());
                break;
            
            case 25:
                this.SetValue((double)((IntegerValue)val).GetValue());
                break;
            
            case 8:
                this.SetValue((double)((ShortValue)val).GetValue());
                break;
            
            case 20:
                this.SetValue((double)((CounterValue)val).GetValue());
                break;
            
            case 11:
                this.SetValue((double)((NumericValue)val).Value());
                break;
            
            case 22:
                this.SetValue((double)((SByteValue)val).GetValue());
                break;
            
            case 14:
                this.SetValue((double)((UShortVariant)val).GetValue());
                break;
            
            case 7:
                this.SetValue((double)((UIntValue)val).Value());
                break;
            
            case 12:
                this.SetValue((double)((UInt64Holder)val).ReadValue());
                break;
            
            case 26:
                this.SetValue((double)((ValueHolder2)val).ReadValue());
                break;
            
            default:
                // Any tag not listed, non-numeric sources included, throws after the flag has
                // already been copied, so the target is left half-updated.
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
