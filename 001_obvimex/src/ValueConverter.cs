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
}
