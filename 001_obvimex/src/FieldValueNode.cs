/*
 * Pairs a reflected field with a value and an optional parent element, as an UnsupportedElement
 * whose base is constructed with 0. Values are set only through the constructors, CopyFrom and
 * Clone, so callers can otherwise only read them.
 */
using System.Reflection;

internal sealed class FieldValueNode : UnsupportedElement
{
    private object value;
    private FieldInfo field;
    private UnsupportedElement parent;

    public FieldValueNode(FieldInfo fi, object o)
        : this()
    {
        SetField(fi);
        SetValue(o);
    }

    public FieldValueNode(FieldInfo fi, object o, UnsupportedElement mc)
        : this(fi, o)
    {
        SetParent(mc);
    }

    private FieldValueNode()
        : base(0)
    {

    }

    public object GetValue()
    {
        return value;
    }

    private void SetValue(object ac)
    {
        value = ac;
    }
    public FieldInfo GetField()
    {
        return field;
    }

    private void SetField(FieldInfo fi)
    {
        field = fi;
    }
    public UnsupportedElement GetParent()
    {
        return parent;
    }

    private void SetParent(UnsupportedElement mc)
    {
        parent = mc;
    }

    public override ValueBase CopyFrom(ValueBase gv)
    {
        // The tag is copied before the kind check, so it is already overwritten when a non-zero
        // kind throws ArgumentOutOfRangeException. Unlike Clone, this does not copy the parent.
        this.SetTag(gv.GetTag());
        if (gv.GetKind() == 0)
        {
            FieldValueNode ar = (FieldValueNode)gv;
            SetValue(ar.GetValue());
            SetField(ar.GetField());
        }
        else
            throw new System.ArgumentOutOfRangeException();
        return (this);
    }

    public override ValueBase Clone()
    {
        FieldValueNode me = new FieldValueNode();
        me.SetValue(GetValue());
        me.SetField(GetField());
        me.SetParent(GetParent());
        me.SetTag(GetTag());
        return (me);
    }
}
