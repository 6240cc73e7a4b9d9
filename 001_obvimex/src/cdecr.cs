/*
 * Declares P/Invoke bindings to ncrypt.dll for opening a storage provider, importing a key blob,
 * encrypting with a key and freeing objects. SafeHandle wrappers release provider and key handles
 * through NCryptFreeObject when the handle is disposed or finalized. Each native call returns a
 * status code in which zero means success, as both ReleaseHandle methods assume.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

internal static class NCryptNative
{
[DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject")]
public static extern uint NCryptFreeObject(IntPtr hObject);

/// <summary>
/// cbOutput gives pbOutput's capacity, and pcbResult receives the number of bytes actually
/// produced.
/// </summary>
[DllImport("ncrypt.dll", EntryPoint = "NCryptEncrypt")]
public static extern uint NCryptEncrypt(NCryptKeyHandle hKey, [MarshalAs(UnmanagedType.LPArray)] byte[] pbInput, int cbInput, IntPtr pPaddingInfo, [MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

[DllImport("ncrypt.dll", EntryPoint = "NCryptImportKey", CharSet = CharSet.Unicode)]
public static extern uint NCryptImportKey(NCryptProviderHandle hProvider, IntPtr hImportKey, string pszBlobType, IntPtr pParameterList, out NCryptKeyHandle phKey, [MarshalAs(UnmanagedType.LPArray)] byte[] pbData, int cbData, uint dwFlags);

[DllImport("ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
public static extern uint NCryptOpenStorageProvider(out NCryptProviderHandle phProvider, string pszProviderName, uint dwFlags);

[SecurityCritical]
public sealed class NCryptKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
{
public NCryptKeyHandle() : base(true)
{
}

/// <summary>
/// Only a zero handle counts as invalid here, whereas the base class would also reject -1.
/// </summary>
public override bool IsInvalid
{
get
{
return handle == IntPtr.Zero;
}
}

protected override bool ReleaseHandle()
{
return NCryptFreeObject(handle) == 0;
}
}

[SecurityCritical]
public sealed class NCryptProviderHandle : SafeHandleZeroOrMinusOneIsInvalid
{
public NCryptProviderHandle() : base(true)
{
}

public override bool IsInvalid
{
get
{
return handle == IntPtr.Zero;
}
}

protected override bool ReleaseHandle()
{
return NCryptFreeObject(handle) == 0;
}
}

/// <summary>
/// A C# struct is sequential by default, so these six 32-bit fields marshal in declaration order
/// with no padding between them.
/// </summary>
public struct KeyBlobHeader
{
public uint Magic;
public int Version;
public int KeyBits;
public int ExportPolicy;
public int Usage;
public int Reserved;
}
}
