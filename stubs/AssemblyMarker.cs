/// <summary>
/// Stand-in for the obfuscator's code-virtualisation interpreter. Its program is an encrypted
/// manifest resource that is not part of this source, so every call runs no body, leaves the
/// arguments as they are and returns null.
/// </summary>
internal sealed class AssemblyMarker
{
    private readonly FieldDefinitions definitions;

    public AssemblyMarker(FieldDefinitions definitions)
    {
        this.definitions = definitions;
    }

    public object Invoke(System.IO.Stream stream, string key, object[] args)
    {
        return null;
    }

    public object InvokeForResult(System.IO.Stream stream, string key, object[] args)
    {
        return null;
    }

    public void InvokeVoid(System.IO.Stream stream, string key, object[] args)
    {
    }

    public object axy(System.IO.Stream stream, string key, object[] args)
    {
        return null;
    }

    public void cdw(System.IO.Stream stream, string key, object[] args)
    {
    }
}
