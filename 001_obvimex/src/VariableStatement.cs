/// <summary>
/// Names used by the typed value copies and the document numbering statements.
/// </summary>
internal static class VariableStatement
{
    public const string drNamespace = "System.Collections.Generic";
    public const string drGenericList = "List`1";
    public const string drGenericDictionary = "Dictionary`2";
    public const string sqlModuleCode = "module_code";
    public const string sqlCompanyCode = "company_code";
    public const string sqlNumberic = "=";
    public const string sqlAnd = "AND";
}
