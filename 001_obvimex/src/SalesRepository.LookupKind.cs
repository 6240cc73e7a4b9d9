internal sealed partial class SalesRepository
{
    /// <summary>
    /// What QueueRemovalByKind removes: ByCode the rows of one item code, ByGroup the rows of one
    /// group code. Callers name the kind by the rows they pass.
    /// </summary>
    public enum LookupKind
    {
        ByCode,
        ByGroup,
        Line = ByCode,
        Detail = ByCode,
        Outgoing = ByCode,
        Document = ByGroup,
        Header = ByGroup,
        Master = ByGroup
    }
}
