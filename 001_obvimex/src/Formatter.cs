/// <summary>
/// Builds a string by passing two strings and an AccessChecker to a call made through
/// ResourceLoader, and returns that call's result as a string.
/// </summary>
internal sealed class Formatter {
    public Formatter() {
    }
    public static string FormatKey(string first, string second, AccessChecker checker) {
        object[] arguments = new object[3];
        arguments[0] = first;
        arguments[1] = second;
        arguments[2] = checker;
        // The arguments travel in a fixed order (first, second, checker) alongside a resource
        // stream and an identifier. If the result is not a string, the cast throws
        // InvalidCastException.
        return (string)ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",4Zj\"-RU0$", arguments);
    }
}
