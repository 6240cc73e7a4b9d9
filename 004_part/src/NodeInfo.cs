/// <summary>
/// Mutable record of a node's children, items, label, length, order and flag byte. Each field has a
/// get/set pair, and three tests each read one bit of the flags.
/// </summary>
internal sealed class NodeInfo
{
    private ChildNode[] children;
    private int order;
    private int length;
    private byte flags;
    private string label;
    private NodeItem[] nodes;

    public NodeInfo()
    {
    }

    public ChildNode[] GetChildren()
    {
        return children;
    }

    public void SetChildren(ChildNode[] value)
    {
        children = value;
    }

    public NodeItem[] GetNodes()
    {
        return nodes;
    }

    public void SetNodes(NodeItem[] value)
    {
        nodes = value;
    }

    public string GetLabel()
    {
        return label;
    }

    public void SetLabel(string value)
    {
        label = value;
    }

    public int GetLength()
    {
        return length;
    }

    public void SetLength(int value)
    {
        length = value;
    }

    public int GetOrder()
    {
        return order;
    }

    public void SetOrder(int value)
    {
        order = value;
    }

    public byte GetFlags()
    {
        return flags;
    }

    public void SetFlags(byte value)
    {
        flags = value;
    }

    public bool IsHidden()
    {
        // Bit 2 means hidden, bit 1 compressed and bit 4 signed; flags 6 makes this and IsSigned
        // true and IsCompressed false.
        return (GetFlags() & 2) != 0;
    }

    public bool IsCompressed()
    {
        return (GetFlags() & 1) != 0;
    }

    public bool IsSigned()
    {
        return (GetFlags() & 4) != 0;
    }
}
