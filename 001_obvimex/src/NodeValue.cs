/*
 * Wraps one ValueBase reference under kind 23. Copying and cloning pass the same inner reference
 * along rather than cloning it.
 */
using System;
using Pelvonor.Database;

internal sealed class NodeValue : UnsupportedElement
{
    #region -- Variable --
    private ValueBase _inner;
    #endregion

    #region -- Constructor --
    public NodeValue() : base(23) { }
    #endregion

    #region -- Methods --
    public ValueBase Inner()
    {
        return _inner;
    }

    public void Inner(ValueBase value)
    {
        _inner = value;
    }
    #endregion

    #region -- Override Function --
    public override ValueBase CopyFrom(ValueBase source)
    {
        this.SetTag(source.GetTag());
        switch (source.GetKind())
        {
            case 23:
                // The cast depends on the kind 23 check. Any other kind throws, but only after the
                // source tag has already been copied.
                Inner(((NodeValue)source).Inner());
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }

    public override ValueBase Clone()
    {
        NodeValue theEntity = new NodeValue();
        theEntity.Inner(Inner());
        theEntity.SetTag(GetTag());
        return theEntity;
    }
    #endregion
}
