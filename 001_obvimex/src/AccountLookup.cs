/// <summary>
/// Ledger accounts of settings, partners and types, and the journal lines booked on them. The
/// bodies are virtualized: each call hands its arguments to the interpreter.
/// </summary>
internal sealed class AccountLookup {
    public enum LookupMode {
        Single,
        Combined,
    }
    public enum hn {
        xSingle,
        xSingleCanteen,
    }
    public static AccountLookup.LookupMode CurrentMode = AccountLookup.LookupMode.Single;
    public static AccountLookup.hn bkr = AccountLookup.hn.xSingle;
    private Pelvonor.Database.XConnection connection;
    private string userName;
    public AccountLookup() {
    }
    public AccountLookup(Pelvonor.Database.XConnection xConnection, string user) {
        connection = xConnection;
        userName = user;
    }
    private static object Run(object[] args) {
        return ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), "", args);
    }
    public string GetAccount(string key) {
        return (string)Run(new object[] { this, key });
    }
    public string GetAccountCode(string key) {
        return (string)Run(new object[] { this, key });
    }
    public string GetSettingAccount(string key) {
        return (string)Run(new object[] { this, key });
    }
    public string bkt(string key) {
        return (string)Run(new object[] { this, key });
    }
    public string bks(string partnerCode) {
        return (string)Run(new object[] { this, partnerCode });
    }
    public string bkx(string account) {
        return (string)Run(new object[] { this, account });
    }
    public string MapAccount(string partnerCode) {
        return (string)Run(new object[] { this, partnerCode });
    }
    public string ResolveAccount(string type) {
        return (string)Run(new object[] { this, type });
    }
    /// <summary>
    /// The balance after one entry of the given type.
    /// </summary>
    public static decimal bks(string entryType, decimal debit, decimal credit, decimal balance) {
        return ValueConverter.ToDecimal(Run(new object[] { entryType, debit, credit, balance }));
    }
    public void AddAccountEntry(string account, decimal debit, decimal credit, string type, string status, ref CommandBuilder command, ref int line, ref JournalEntryWriter writer) {
        object[] args = new object[] { this, account, debit, credit, type, status, command, line, writer };
        Run(args);
        line = (int)args[7];
    }
    public void AddAccountEntry(string account, string contraAccount, decimal debit, decimal credit, string type, string status, ref CommandBuilder command, ref int line, ref JournalEntryWriter writer) {
        object[] args = new object[] { this, account, contraAccount, debit, credit, type, status, command, line, writer };
        Run(args);
        line = (int)args[8];
    }
    public void PostJournalLine(string account, decimal debit, decimal credit, string type, string status, ref CommandBuilder command, ref int line, ref JournalEntryWriter writer) {
        AddAccountEntry(account, debit, credit, type, status, ref command, ref line, ref writer);
    }
    public void PostJournalLine(string account, string contraAccount, decimal debit, decimal credit, string type, string status, ref CommandBuilder command, ref int line, ref JournalEntryWriter writer) {
        AddAccountEntry(account, contraAccount, debit, credit, type, status, ref command, ref line, ref writer);
    }
}
