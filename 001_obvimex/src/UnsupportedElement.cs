using System;
/// <summary>
/// Abstract base for value kinds that have no object form: GetObject and SetObject always throw
/// InvalidOperationException, and subclasses only supply their kind number.
/// </summary>
internal abstract class UnsupportedElement : ValueBase {
    public UnsupportedElement(int kind)
        : base(kind) {
    }
    [System.Runtime.CompilerServices.SpecialName]
    public override object GetObject() {
        throw new System.InvalidOperationException();
    }
    [System.Runtime.CompilerServices.SpecialName]
    public override void SetObject(object value) {
        throw new System.InvalidOperationException();
    }
}
