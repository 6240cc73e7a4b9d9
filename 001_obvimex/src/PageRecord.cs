/// <summary>
/// Has no members of its own; all state comes from ByteCodeProvider.
/// </summary>
internal sealed class PageRecord : ByteCodeProvider
{
  public PageRecord()
  {
  }
}
