using System.Collections.Specialized;

/// <summary>
/// Conversions of request and table values, and the fields of the current page request.
/// </summary>
internal sealed class ValueConverter
{
    [System.ThreadStatic]
    private static NameValueCollection requestValues;

    /// <summary>
    /// Reads the posted form fields (name=value pairs joined by '&amp;', URL-encoded).
    /// </summary>
    public static void Load(string postdata)
    {
        requestValues = System.Web.HttpUtility.ParseQueryString(postdata ?? string.Empty);
    }

    /// <summary>
    /// The posted value of a field; empty when the field is absent.
    /// </summary>
    public static string GetValueByKey(string key)
    {
        return (requestValues == null ? null : requestValues[key]) ?? string.Empty;
    }

    /// <summary>
    /// Text of a value; null and DBNull give an empty string.
    /// </summary>
    public static string ToText(object value)
    {
        return value == null || value is System.DBNull ? string.Empty : System.Convert.ToString(value);
    }

    /// <summary>
    /// Request mode of a new entry.
    /// </summary>
    public const int AddMode = 1;

    /// <summary>
    /// Request mode of an edited entry.
    /// </summary>
    public const int EditMode = 2;

    /// <summary>
    /// Status of an active record.
    /// </summary>
    public const int ActiveValue = 1;

    private static bool IsEmpty(object value)
    {
        return value == null || value is System.DBNull || (value is string && ((string)value).Trim().Length == 0);
    }

    /// <summary>
    /// Empty values give 0; text is read in the invariant culture.
    /// </summary>
    public static decimal ToDecimal(object value)
    {
        return IsEmpty(value) ? 0m : System.Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public static int ToInt(object value)
    {
        return IsEmpty(value) ? 0 : System.Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public static long ToInt64(object value)
    {
        return IsEmpty(value) ? 0L : System.Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Empty values give DateTime.MinValue.
    /// </summary>
    public static System.DateTime ToDateTime(object value)
    {
        return IsEmpty(value) ? System.DateTime.MinValue : System.Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Empty values give false; text "1" and "0" count as true and false.
    /// </summary>
    public static bool ToBoolean(object value)
    {
        if (IsEmpty(value))
        {
            return false;
        }
        string text = value as string;
        return text != null && (text == "1" || text == "0") ? text == "1" : System.Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The value, or DBNull when it is empty.
    /// </summary>
    public static object ValueOrDefault(object value)
    {
        return IsEmpty(value) ? System.DBNull.Value : value;
    }

    /// <summary>
    /// The value, or the fallback when it is empty.
    /// </summary>
    public static object ValueOrDefault(object value, string fallback)
    {
        return IsEmpty(value) ? fallback : value;
    }

    /// <summary>
    /// Index of the first row whose column holds the value (compared as text), or -1.
    /// </summary>
    public static int IndexOfRow(System.Data.DataTable table, string column, object value)
    {
        string text = ToText(value);
        for (int i = 0; i < table.Rows.Count; i++)
        {
            if (ToText(table.Rows[i][column]) == text)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// First row whose column holds the value (compared as text), or null.
    /// </summary>
    public static System.Data.DataRow FindRow(System.Data.DataTable table, string column, object value)
    {
        int index = IndexOfRow(table, column, value);
        return index < 0 ? null : table.Rows[index];
    }
}
