/*
 * Facts about the driver's own files: the version of its assembly.
 */
using System.Reflection;

namespace SOLNOTEC.License
{
	public static class SOLNOTECLicenseFiles
	{
		// The assembly's version as text, empty when it has none.
		public static string driverVersion(Assembly assembly)
		{
			return assembly?.GetName().Version?.ToString() ?? string.Empty;
		}
	}
}
