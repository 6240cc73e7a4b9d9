/// <summary>
/// Root of the typed value system: each value carries its kind (the type code given to the
/// constructor) and a tag that copies and clones carry over.
/// </summary>
internal abstract class ValueBase {
    private readonly int kind;
    private int tag;
    protected ValueBase(int kind) {
        this.kind = kind;
    }
    public int GetKind() {
        return kind;
    }
    public int GetTag() {
        return tag;
    }
    public void SetTag(int value) {
        tag = value;
    }
    public abstract object GetObject();
    public abstract void SetObject(object value);
    public abstract ValueBase CopyFrom(ValueBase source);
    public abstract ValueBase Clone();
}
