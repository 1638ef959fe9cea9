using System;
using System.ComponentModel.Composition;
using System.Configuration;
using System.IO;
using Common.Interfaces;

namespace Common.Logging
{
    /// <summary>
    /// Writes log lines to standard error. Warn and Debug lines are always written; a Diag line
    /// only when its category is switched on by the appSetting Diag_&lt;category&gt; = "1". With
    /// LogToStream the lines are also kept in memory for DumpMemoryStream, and with
    /// LogAllCategoriesToStream every Diag line goes there whatever its setting.
    /// </summary>
    [Export(typeof(ILog))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ConsoleLog : ILog
    {
        private readonly object Lock = new object();
        private LogOptions Options;
        private StringWriter Memory;

        public void Warn(string msg, params object[] args)
        {
            Write(true, "WARN: " + msg, args);
        }

        public void Debug(string msg, params object[] args)
        {
            Write(true, msg, args);
        }

        public void Diag(string category, string msg, params object[] args)
        {
            Write(IsDiagCategoryEnabled(category), category + ": " + msg, args, Options.HasFlag(LogOptions.LogAllCategoriesToStream));
        }

        public bool IsDiagCategoryEnabled(string category)
        {
            return ConfigurationManager.AppSettings["Diag_" + category] == "1";
        }

        public void Init(LogOptions options)
        {
            lock (Lock)
            {
                Options = options;
                Memory = options.HasFlag(LogOptions.LogToStream) ? (Memory ?? new StringWriter()) : null;
            }
        }

        public string DumpMemoryStream()
        {
            lock (Lock)
            {
                return Memory?.ToString();
            }
        }

        public void Dispose()
        {
        }

        private void Write(bool enabled, string msg, object[] args, bool toMemory = false)
        {
            if (!enabled && !toMemory)
                return;
            var line = args.Length == 0 ? msg : string.Format(msg, args);
            lock (Lock)
            {
                if (enabled)
                    Console.Error.WriteLine(line);
                if (enabled || toMemory)
                    Memory?.WriteLine(line);
            }
        }
    }
}
