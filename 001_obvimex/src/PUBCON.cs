/// <summary>
/// Request keys, result names, SQL templates and database messages shared by the page library
/// and the database layer. The templates take every value as a parameter.
/// </summary>
internal static class PUBCON
{
    public const string KEY_ACTION = "act";
    public const string KEY_DATA = "data";
    public const string KEY_TOKEN = "token";

    public const string SELECT_OPERATION_RESULT_PARENT = "result";
    public const string SELECT_OPERATION_RESULT_HEADER = "header";
    public const string SELECT_OPERATION_RESULT_DATA = "data";
    public const string SELECT_OPERATION_RESULT_VALUE = "value";

    public const string COMMA_DELIMITER = ",";
    public const string SPACE_DELIMITER = " ";
    public const string PARAMETER_MARK = "@";
    public const string UPDATE_PARAMETER_MARK = " = @";
    public const string CONDITION_PARAMETER_MARK = " @";
    public const string OP_SPACE_1_EQUAL_1 = " 1 = 1";

    public const string TEMPLATE_COMMAND_INSERT = "INSERT INTO {0} ({1}) VALUES ({2})";
    public const string TEMPLATE_COMMAND_UPDATE = "UPDATE {0} SET {1} WHERE {2}";
    public const string TEMPLATE_COMMAND_DELETE = "DELETE FROM {0} WHERE {1}";

    public const string SQL_UPDATE_BEGIN = "UPDATE ";
    public const string SQL_UPDATE_SETTING = " SET ";
    public const string SQL_UPDATE_VALUE_MARK = " = @setvalue";
    public const string SQL_UPDATE_KET_WHERE = " WHERE ";
    public const string SQL_UPDATE_WHERE = " WHERE ";
    public const string SQL_UPDATE_EQUAL = " = @setname";
    public const string SQL_UPDATE_AND = " AND ";
    public const string SQL_UPDATE_KANTOR_EQUAL = " = @setkantor";
    public const string SQL_UPDATE_END = ";";
    public const string SQL_UPDATE_KANTOR_END = ";";
    public const string PARAMETER_SETTING_VALUE = "@setvalue";
    public const string PARAMETER_SETTING_NAME = "@setname";
    public const string PARAMETER_SETTING_KANTOR = "@setkantor";

    public const string TEMPCOMMAND_FI = "SELECT 1 FROM {0} WHERE {1}";
    public const string TEMPCOMMAND_FIELD = "SELECT 1 FROM {0} WHERE {1} = @inquiryvalue";
    public const string TEMPCOMMAND_FIT = "SELECT 1 FROM {0} WHERE {1} = @inquiryvalue1 AND {2} = @inquiryvalue2";
    public const string PARAMETER_INQUIRY_VALUE = "@inquiryvalue";
    public const string PARAMETER_INQUIRY_VALUE1 = "@inquiryvalue1";
    public const string PARAMETER_INQUIRY_VALUE2 = "@inquiryvalue2";

    public const string DATA_EXIST = "Data already exists.";
    public const string DATA_CANNOT_BE_DELETED = "Data is in use and cannot be deleted.";

    public enum DBFIND
    {
        NOT_FOUND = 0,
        FOUND = 1
    }

    /// <summary>
    /// PostgreSQL SQLSTATE classes 23505 and 23503.
    /// </summary>
    public enum ERRDBCODE
    {
        UNIQUE_VIOLATION = 23505,
        FOREIGN_KEY_VIOLATION = 23503
    }
}
