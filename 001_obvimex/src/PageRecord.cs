/// <summary>
/// Has no members of its own; all state comes from ImportBase.
/// </summary>
internal sealed class PageRecord : ImportBase
{
  public PageRecord()
  {
  }
}
