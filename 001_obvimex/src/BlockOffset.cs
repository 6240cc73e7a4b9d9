/// <summary>
/// Immutable value type wrapping a single integer offset, set once by the constructor.
/// </summary>
[Tag]
internal struct BlockOffset
{
  public readonly int Offset;
  public BlockOffset(int offset)
  {
    Offset = offset;
  }
}
