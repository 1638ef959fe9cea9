/*
 * Flags for ILog.Init; the value 3 sets both stream options at once.
 */
using System;

namespace Common.Interfaces
{
    [Flags]
    public enum LogOptions
    {
        None = 0,
        LogToStream = 1 << 0,
        LogAllCategoriesToStream = 1 << 1
    }
}
