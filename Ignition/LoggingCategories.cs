/*
 * Holds a shared logging category name for package metadata messages.
 */
using System.ComponentModel.Composition;

namespace Ignition
{
    public static class LoggingCategories
    {
        public const string PACKAGE_METADATA = "Package.Metadata";
    }
}
