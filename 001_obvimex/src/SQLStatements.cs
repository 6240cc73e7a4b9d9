/// <summary>
/// Statements, parameters, columns and tokens of the document numbering (SequenceNumbering),
/// on the table docno_setting (schema: 001_obvimex/sql/docno_setting.sql): one row per module
/// and company with the number's segments, separators, counter and last number.
/// </summary>
internal static class SQLStatements
{
    public const string SQL_0126 = "SELECT * FROM docno_setting WHERE module_code = @module_code AND company_code = @company_code";
    public const string SQL_0127 = "@module_code";
    public const string SQL_0171 = "@company_code";
    public const string SQL_0095 = "docno_setting";
    public const string SQL_0128 = "sub_id";
    public const string SQL_0129 = "disc_id";
    public const string SQL_0130 = "year_sub_id";
    public const string SQL_0131 = "month_sub_id";
    public const string SQL_0132 = "date_sub_id";
    public const string SQL_0133 = "year_disc";
    public const string SQL_0134 = "month_disc";
    public const string SQL_0135 = "date_disc";
    public const string SQL_0136 = "sp_name";
    public const string SQL_0137 = "dept";
    public const string SQL_0138 = "leading_zero_qty";
    public const string SQL_0140 = "SELECT next_no FROM docno_setting WHERE module_code = @module_code AND company_code = @company_code";
    public const string SQL_0141 = "next_no";
    public const string SQL_0142 = "docno_setting";
    public const string SQL_0143 = "0";

    // Segment tokens and the date formats they stand for.
    public const string SQL_0144 = "{YYYY}";
    public const string SQL_0145 = "yyyy";
    public const string SQL_0146 = "{MM}";
    public const string SQL_0147 = "MM";
    public const string SQL_0148 = "{DD}";
    public const string SQL_0149 = "dd";
    public const string SQL_0150 = "{YYYYMM}";
    public const string SQL_0151 = "{NO}";
    public const string SQL_0152 = "{COMPANY}";

    public const string SQL_0153 = "last_no";

    // Counter log (docno_log): the entry of one drawn counter value.
    public const string SQL_0154 = "DELETE FROM docno_log WHERE module_code = @module_code AND company_code = @company_code AND seq_no = @seq_no";
    public const string SQL_0155 = "docno_log";
    public const string SQL_0156 = "module_code";
    public const string SQL_0158 = "seq_no";
}
