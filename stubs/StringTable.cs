/// <summary>
/// Stand-in for the obfuscator's string table, whose encrypted strings are not part of this source.
/// It decodes nothing: every id gives a placeholder made from the id alone, as 8 upper-case hex
/// digits.
/// </summary>
internal static class StringTable
{
    public static string Get(int id)
    {
        return id.ToString("X8");
    }

    public static string att(int id)
    {
        return Get(id);
    }
}
