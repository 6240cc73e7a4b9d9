internal sealed partial class CommandBuilder {
    /// <summary>
    /// Statement kind of a batch; each caller's spelling stands for one of the statements EndBatch
    /// builds.
    /// </summary>
    public enum CommandKind {
        Insert,
        Update,
        Delete,
        Execute,
        Procedure,
        Query,
        INSERT = Insert,
        Add = Insert,
        AddNew = Insert,
        SQLInsert = Insert,
        UPDATE = Update,
        Edit = Update,
        EditCurrent = Update,
        SQLUpdate = Update,
        DELETE = Delete,
        Del = Delete,
        DeleteCurrent = Delete,
        SQLDelete = Delete,
        Statement = Execute,
        Custom = Execute,
        Select = Query,
        PopulateDataTable = Query,
        CONN_JSON = Insert,
        bqj = Insert,
        bqk = Update,
        bqm = Delete,
    }
    public enum TransactionMode {
        Direct,
        Transaction,
    }
}
