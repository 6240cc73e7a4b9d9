/*
 * Decides once, on first use of the class, whether the assembly containing AssemblyMarker accepts
 * partially trusted callers, and caches that answer for AllowsPartialTrust.
 */
using System;
using System.Reflection;
using System.Security;

internal static class PartialTrustDetector
{
	private static readonly bool allowsPartialTrust;

	public static bool AllowsPartialTrust()
	{
		return PartialTrustDetector.allowsPartialTrust;
	}

	static PartialTrustDetector()
	{
		PartialTrustDetector.allowsPartialTrust = PartialTrustDetector.Detect();
	}

	private static bool Detect()
	{
		try
		{
			// Runtimes below major version 4 always yield false.
			if (Environment.Version.Major < 4)
			{
				return false;
			}

			Assembly securityCriticalAttribute = typeof(AssemblyMarker).Assembly;

			Assembly securityCriticalAttribute2 = typeof(SecurityCriticalAttribute).Assembly;
			bool flag = false;
			foreach (object current in securityCriticalAttribute.GetCustomAttributes(false))
			{
				if (current is AllowPartiallyTrustedCallersAttribute)
				{
					flag = true;
				}
				else
				{
					Type type = current.GetType();
					// A matching attribute from the same assembly as SecurityCriticalAttribute
					// whose rule set is not Level2 forces false, even if
					// AllowPartiallyTrustedCallers was found.
					if (type.Assembly == securityCriticalAttribute2 && StringTable.Get(-814976237).Equals(type.FullName, StringComparison.Ordinal) && (SecurityRuleSet)type.GetProperty(StringTable.Get(-814976794)).GetValue(current, null) != SecurityRuleSet.Level2)
					{
						return false;
					}
				}
			}
			return flag;
		}
		catch
		{
			// Any exception during inspection yields false.
			return false;
		}
	}
}
