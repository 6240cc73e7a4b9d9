using System;
using System.Reflection;
using Pelvonor.Database;

/// <summary>
/// Boxing of value type into object type.
/// </summary>
internal sealed class ObjectValue : ValueBase
{
    #region -- Variable --
    private object _value;
    #endregion

    #region -- Constructor --
    /// <summary>
    /// Accepts only null or a value type; a reference object throws ArgumentException.
    /// </summary>
    public ObjectValue(object value)
        : base(5)
    {
        if (value != null)
            if (!(value is ValueType))
                throw new ArgumentException();
        _value = value;
    }
    #endregion

    #region -- Properties --

    public object Value()
    {
        return _value;
    }

    public void Value(object value)
    {
        if (value != null)
            if (!(value is ValueType))
                throw new ArgumentException();
        _value = value;
    }

    public override object GetObject()
    {
        return this.Value();
    }

    public override void SetObject(object value)
    {
        this.Value(value);
    }
    #endregion

    #region -- Methods --
    /// <summary>
    /// Returns false only for generic List and Dictionary types in the namespace compared against,
    /// so those are replaced whole instead of copied field by field.
    /// </summary>
    private static bool ClassPrimitive(Type entityType)
    {
        if (entityType.IsGenericType)
            if (entityType.Namespace == VariableStatement.drNamespace)
            {
                string className = entityType.Name;
                if ((className == VariableStatement.drGenericList) || (className == VariableStatement.drGenericDictionary))
                    return false;
            }
        return true;
    }
    #endregion

    #region -- Override Function --
    #region Copy Type

    #region CopyFromSource
    /// <summary>
    /// Make a copy of this value from another value.
    /// </summary>
    /// <param name="source">The source value.</param>
    /// <returns>This value.</returns>
    public override ValueBase CopyFrom(ValueBase source)
    {
        this.SetTag(source.GetTag());

        switch (source.GetKind())
        {
            case 5:
                ObjectValue secondSrc = (ObjectValue)source;
                Object secondSrcVal = secondSrc.Value();
                Object thisVal = this.Value();

                if (thisVal != null && secondSrcVal != null)
                {
                    Type entityType = thisVal.GetType();
                    // Field-wise copy into the existing boxed value only when both sides share a
                    // non-primitive, non-enum type; otherwise the reference is replaced below.
                    if (!entityType.IsPrimitive && !entityType.IsEnum && entityType == secondSrcVal.GetType() && ClassPrimitive(entityType))
                    {
                        // Copying into the box mutates that boxed object, so other holders of the
                        // same box see the new fields.
                        FieldInfo[] lstFI = entityType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                        foreach (FieldInfo aFI in lstFI)
                            aFI.SetValue(thisVal, aFI.GetValue(secondSrcVal));
                        break;
                    }
                }
                // if this case is met, means the value is null or does not clone-able.
                this.Value(secondSrcVal);
                break;

            case 26:
                this.Value(((ValueHolder2)source).ReadValue());
                break;

            default:
                // Any other kind goes through GetObject, which throws if the source holds a
                // reference type.
                this.Value(source.GetObject());
                break;
        }

        return this;
    }
    #endregion

    #region Clone
    /// <summary>
    /// Create an instance identical to this value.
    /// </summary>
    /// <returns>A new value.</returns>
    public override ValueBase Clone()
    {
        // The boxed reference is shared with the clone, not copied.
        ObjectValue result = new ObjectValue(this._value);
        result.SetTag(GetTag());
        return result;
    }
    #endregion

    #endregion

    #endregion // Override Function
}
