/*
 * Holds one string constant, which the compiler copies into each caller at build time.
 */
namespace PrivoVik
{
	public static class LoggingDiagnosticCategories
	{
		public const string PACKAGE_CONTENT = "PrivoVik.PackageContent";
	}
}
