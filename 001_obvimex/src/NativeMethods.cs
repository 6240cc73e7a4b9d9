/*
 * Declares a P/Invoke binding to libc's chmod, which sets file permission bits.
 */
using System.Runtime.InteropServices;

internal sealed class NativeMethods
{
    [DllImport("libc", EntryPoint = "chmod", SetLastError = true)]
    private static extern int Chmod(string path, int mode);

    public NativeMethods()
    {
    }
}
