/*
 * Abstract base for id-carrying elements that keep an associated Type through plain accessors and
 * leave value access and compatibility checks to subclasses.
 */
using System;

internal abstract class TypedBinding : UnsupportedElement
{
    private Type valueType;

    public abstract object GetValue2();

    public abstract void SetValue2(object value);

    public abstract bool IsCompatibleWith(TypedBinding other);

    public TypedBinding(int id) : base(id)
    {
    }

    public Type GetValueType()
    {
        return valueType;
    }

    public void SetValueType(Type type)
    {
        valueType = type;
    }
}
