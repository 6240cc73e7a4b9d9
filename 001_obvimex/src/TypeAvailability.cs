/*
 * Resolves a type named by a fixed string once, in the static constructor, treating any exception
 * as absence, and caches the answer that IsAvailable returns.
 */
using System;
using Pelvonor.Database;

internal static class TypeAvailability
{
    #region [ Constructor ]

    static TypeAvailability()
    {
        try
        {
            TypeAvailability._isAvailable = (Type.GetType(StringTable.att(1043518728)) != null);
        }
        catch
        {
            TypeAvailability._isAvailable = false;
        }
    }

    #endregion

    public static bool IsAvailable()
    {
        return TypeAvailability._isAvailable;
    }

    private static readonly bool _isAvailable;
}
