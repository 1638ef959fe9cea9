/*
 * Read-only view of one database entry: its name, DatabaseType kind, tune level counts, mBuild
 * value and date.
 */
using System;

namespace Devices.Common.Xml.Interfaces
{
    public interface IDatabaseInfoXml
    {
        string Name { get; }
        DatabaseType DbType { get; }
        UInt16 TuneLevels { get; }
        UInt16 mBuild { get; }
        int TuneLevelsEnabled { get; }
        DateTime Date { get; }
    }
}
