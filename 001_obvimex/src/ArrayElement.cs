/*
 * Represents one slot of a System.Array as a typed binding of kind 24, identified by the array
 * reference and a long index. Reads and writes go straight through to that slot. Copying and
 * cloning share the same array instance rather than duplicating its contents. Two bindings are
 * compatible only when they point at the same array object and the same index.
 */
using System;
internal sealed class ArrayElement : TypedBinding {
    /// <summary>
    /// The array whose slot this binding addresses; copies and clones hold the same reference, so
    /// writes through any of them change the same element.
    /// </summary>
    private System.Array elements;
    private long index;
    public ArrayElement()
        : base(24) {
    }
    public System.Array GetElements() {
        return elements;
    }
    public void SetElements(System.Array value) {
        elements = value;
    }
    public long GetIndex() {
        return index;
    }
    public void SetIndex(long value) {
        index = value;
    }
    /// <summary>
    /// Reads the current element on every call, so a value written to the array after the binding
    /// was made is what comes back.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue2() {
        return elements.GetValue(index);
    }
    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue2(object value) {
        elements.SetValue(value, index);
    }
    /// <summary>
    /// The tag is taken from other before the kind check, so it is overwritten even when a non-24
    /// kind then throws ArgumentOutOfRangeException.
    /// </summary>
    public override ValueBase CopyFrom(ValueBase other) {
        this.SetTag(other.GetTag());
        if (other.GetKind() == 24) {
            ArrayElement source = (ArrayElement)other;
            this.SetElements(source.GetElements());
            this.SetIndex(source.GetIndex());
            this.SetValueType(source.GetValueType());
        } else {
            throw new System.ArgumentOutOfRangeException();
        }
        return this;
    }
    /// <summary>
    /// Shallow copy: the new binding refers to the same array object, not a copy of its elements.
    /// </summary>
    public override ValueBase Clone() {
        ArrayElement copy = new ArrayElement();
        copy.SetElements(this.elements);
        copy.SetIndex(this.index);
        copy.SetValueType(this.GetValueType());
        copy.SetTag(this.GetTag());
        return copy;
    }
    /// <summary>
    /// The cast throws InvalidCastException if other is not an ArrayElement. Arrays are compared by
    /// reference, so two arrays with equal contents still count as different.
    /// </summary>
    public override bool IsCompatibleWith(TypedBinding other) {
        ArrayElement element = (ArrayElement)other;
        return this.GetIndex() == element.GetIndex() && this.GetElements() == element.GetElements();
    }
}
