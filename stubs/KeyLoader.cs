/// <summary>
/// Stand-in for the machine licence key store, which is not part of this source. It holds no key:
/// the licence id, cpu id and key type it gives are all empty.
/// </summary>
internal static class KeyLoader
{
    public static string LoadKey(out string cpuid, out string keytype)
    {
        cpuid = string.Empty;
        keytype = string.Empty;
        return string.Empty;
    }
}
