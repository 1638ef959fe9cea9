/*
 * Holds logging category names, currently one for package metadata.
 */
using System;
using System.ComponentModel.Composition;

namespace Ignition
{
    public static class LoggingCategories
    {
        public const String PACKAGE_METADATA = "Package.Metadata";
    }
}
