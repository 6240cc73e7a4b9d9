/// <summary>
/// Reads of request cells and rows in the ValueConverter conversions.
/// </summary>
internal static class ValueExtensions
{
    public static string getString(this object value)
    {
        return ValueConverter.ToText(value);
    }

    public static System.DateTime getDateTime(this object value)
    {
        return ValueConverter.ToDateTime(value);
    }

    public static int getInteger(this object value)
    {
        return ValueConverter.ToInt(value);
    }

    public static decimal getDecimal(this object value)
    {
        return ValueConverter.ToDecimal(value);
    }

    public static System.Data.DataRow getRow(this System.Data.DataTable table, string column, string value)
    {
        return ValueConverter.FindRow(table, column, value);
    }
}
