/// <summary>
/// Renders the report's output, one column at a time: as an HTML header cell or as a
/// tab-separated text field.
/// </summary>
internal sealed class QueryBuilder
{
    public enum QueryMode
    {
        Default
    }

    private Pelvonor.Database.XConnection connection;
    private QueryMode mode;

    public QueryBuilder(Pelvonor.Database.XConnection connection, QueryMode mode)
    {
        this.connection = connection;
        this.mode = mode;
    }

    public string RenderHtml(string column)
    {
        return "<th>" + System.Web.HttpUtility.HtmlEncode(column) + "</th>";
    }

    public string RenderText(string column)
    {
        return column + "\t";
    }
}
