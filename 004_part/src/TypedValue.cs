/*
 * Abstract value with a kind code passed to ValueBase and get, set and match operations left to
 * subclasses. It also stores a runtime Type that stays null until SetRuntimeType is called.
 */
using System;

internal abstract class TypedValue : ValueBase
{
    private Type mRuntimeType;

    public abstract object GetValue();

    public abstract void SetValue(object value);

    public abstract bool Matches(TypedValue other);

    public TypedValue(int code)
        : base(code)
    {
    }

    public Type GetRuntimeType()
    {
        return mRuntimeType;
    }

    public void SetRuntimeType(Type value)
    {
        mRuntimeType = value;
    }
}
