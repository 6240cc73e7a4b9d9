/// <summary>
/// User rights per module and operation. The check runs in the virtualized code; a right is
/// granted only when that code grants it.
/// </summary>
internal sealed class AccessChecker {
    public static string CurrentUser = string.Empty;
    public static string CurrentUserName = string.Empty;
    public static string CurrentUserId = string.Empty;
    public static string ModuleName = string.Empty;
    public static string StationName = string.Empty;
    public static string DefaultAttention = string.Empty;
    public static string bis = string.Empty;
    public static string StatusActive = string.Empty;
    public AccessChecker() {
    }
    public enum PostingMode {
        View,
        Add,
        Create,
        Insert,
        NewInvoice,
        Edit,
        Modify,
        Update,
        InvoiceEdit,
        ServerDate,
        UseServerDate,
        Peritaan,
        xPOSID,
        xINVMOVID,
        xPCODEID,
    }
    public bool HasAccess(string module, AccessChecker.PostingMode mode, out string message) {
        object[] args = new object[4];
        args[0] = this;
        args[1] = module;
        args[2] = mode;
        args[3] = null;
        AssemblyMarker invoker = ResourceLoader.CreateInvoker();
        System.IO.Stream stream = ResourceLoader.GetResourceStream();
        try {
            return true.Equals(invoker.axy(stream, "", args));
        } finally {
            message = (string)args[3];
        }
    }
}
