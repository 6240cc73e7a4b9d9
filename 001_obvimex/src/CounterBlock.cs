/// <summary>
/// Holds a start, end and step for each of two axes: signed starts and unsigned ends and steps,
/// behind plain get/set method pairs. No setter validates a value or relates it to the others, and
/// a new instance has every value at zero.
/// </summary>
internal sealed class CounterBlock
{
    private int startX;
    private int startY;

    private uint endX;
    private uint endY;
    private uint stepX;
    private uint stepY;

    public CounterBlock()
    {

    }
    public int GetStartX()
    {
        return startX;
    }

    public void SetStartX(int value)
    {
        startX = value;
    }

    public int GetStartY()
    {
        return startY;
    }

    public void SetStartY(int value)
    {
        startY = value;
    }
    public uint GetEndX()
    {
        return endX;
    }

    public void SetEndX(uint value)
    {
        endX = value;
    }
    public uint GetEndY()
    {
        return endY;
    }

    public void SetEndY(uint value)
    {
        endY = value;
    }
    public uint GetStepX()
    {
        return stepX;
    }

    public void SetStepX(uint value)
    {
        stepX = value;
    }
    public uint GetStepY()
    {
        return stepY;
    }

    public void SetStepY(uint value)
    {
        stepY = value;
    }
}
