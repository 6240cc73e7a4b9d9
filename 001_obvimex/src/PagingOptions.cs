/// <summary>
/// Plain holder of a page index and a ready flag through unchecked get/set pairs. They start at
/// zero and false.
/// </summary>
internal sealed class PagingOptions
{
    public PagingOptions()
    {
    }
    public int GetPageIndex()
    {
        return pageIndex;
    }
    public void SetPageIndex(int @as)
    {
        pageIndex = @as;
    }
    private int pageIndex;
    public bool IsReady()
    {
        return ready;
    }
    public void SetReady(bool @as)
    {
        ready = @as;
    }
    private bool ready;
}
