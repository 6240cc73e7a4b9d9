/*
 * Works out once, in the static constructor, whether the assembly holding AssemblyMarker allows
 * partially trusted callers, and IsPartiallyTrusted returns that cached answer.
 */
using System;
using System.Reflection;
using System.Security;

internal static class PartialTrustCheck
{
    private static readonly bool isPartiallyTrusted;

    static PartialTrustCheck()
    {
        isPartiallyTrusted = Detect();
    }

    /// <summary>
    /// Runtimes below major version 4 give false. Otherwise the result is true only if an
    /// AllowPartiallyTrustedCallersAttribute is present and no attribute from the security assembly
    /// with the looked-up full name has a property value other than 2; such an attribute returns
    /// false at once, and any exception also yields false.
    /// </summary>
    private static bool Detect()
    {
        try
        {
            if (Environment.Version.Major < 4)
            {
                return false;
            }
            Assembly assembly = typeof(AssemblyMarker).Assembly;
            Assembly securityAssembly = typeof(SecurityCriticalAttribute).Assembly;
            bool allowsPartialTrust = false;
            foreach (object attribute in assembly.GetCustomAttributes(false))
            {
                if (attribute is AllowPartiallyTrustedCallersAttribute)
                {
                    allowsPartialTrust = true;
                }
                else
                {
                    Type type = attribute.GetType();
                    if (type.Assembly == securityAssembly
                        && StringTable.Get(1043518781).Equals(type.FullName, StringComparison.Ordinal)
                        && (byte)type.GetProperty(StringTable.Get(1043519176)).GetValue(attribute, null) != 2)
                    {
                        return false;
                    }
                }
            }
            return allowsPartialTrust;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsPartiallyTrusted()
    {
        return isPartiallyTrusted;
    }
}
