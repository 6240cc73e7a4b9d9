/// <summary>
/// Account and partner balances: queued changes, comparisons and reads. The bodies are
/// virtualized: each call hands its arguments to the interpreter.
/// </summary>
internal sealed class BalanceAccumulator {
    public BalanceAccumulator() {
    }
    private static object Run(object[] args) {
        return ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), "", args);
    }
    public void Accumulate(string account, string kind, decimal debit, decimal credit, ref CommandBuilder command) {
        Run(new object[] { this, account, kind, debit, credit, command });
    }
    public int CompareBalance(string code, decimal amount) {
        return ValueConverter.ToInt(Run(new object[] { this, code, amount }));
    }
    public decimal GetBalance(string code) {
        return ValueConverter.ToDecimal(Run(new object[] { this, code }));
    }
    public void QueueBalanceClear(string documentNo, ref CommandBuilder command) {
        Run(new object[] { this, documentNo, command });
    }
}
