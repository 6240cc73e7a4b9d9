/// <summary>
/// Element of QueryResultInfo.Entries2; it carries no member of its own.
/// </summary>
internal sealed class EntryItem
{
}
