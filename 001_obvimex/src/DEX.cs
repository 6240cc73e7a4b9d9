/// <summary>
/// Database error codes and message formats ({0} code, {1} message).
/// </summary>
internal static class DEX
{
    public const string SQL_CONN_ERR = "Database connection error {0}: {1}";
    public const string SQL_CLOSE_CONN_ERR = "Database close error {0}: {1}";

    public enum ERR_CODES
    {
        NO_ERROR = 0,
        EXC_ERROR = 1,
        EXC_POSTGRES_ERROR = 2
    }
}
