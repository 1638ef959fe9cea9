/*
 * Logs lines to an optional file named by the BasicLog app setting and to an in-memory string
 * shown in the UI. Warn and Debug lines always reach the UI string. Diag lines are written only
 * for categories whose Diag_ setting is "1", and reach the UI only when ShowAllDiags parses as
 * true. All output goes through AppendLine. The first file write is preceded by the header text
 * from BeginLog.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;
using Common;
using Common.Interfaces;

namespace WindowsCommon
{
    public class WPFLog : ILog
    {
        public string ToFile { get; set; }
        public string DebugString { get; set; }
        private Action uiUpdateAction;
        private ReaderWriterLockSlim Lock;

        /// <summary>
        /// Caches each category's enable flag after its first lookup, so config changes made later
        /// are not picked up by Diag.
        /// </summary>
        private ConcurrentDictionary<string, bool> DiagSectionEnables;
        private bool FirstLog;
        private bool IsShowDiagsInWindow;

        public WPFLog(Action uiUpdateAction)
        {
            bool showAll;
            // A missing setting parses as "false"; an unparseable value leaves the flag at its
            // default false.
            if( bool.TryParse(ConfigurationManager.AppSettings["ShowAllDiags"] ?? "false", out showAll) )
            {
                IsShowDiagsInWindow = showAll;
            }

            var basicLog = ConfigurationManager.AppSettings["BasicLog"];
            if( basicLog != null)
            {
                ToFile = basicLog;
            }
            FirstLog = true;

            this.uiUpdateAction = uiUpdateAction;
            DebugString = string.Empty;
            Lock = new ReaderWriterLockSlim();

            DiagSectionEnables = new ConcurrentDictionary<string, bool>();
        }

        public void Warn(string msg, params object[] args)
        {
            AppendLine(true, "WARN: " + msg, args);
        }

        public void Debug(string msg, params object[] args)
        {
            AppendLine(true, msg, args);
        }

        public void Diag(string category, string msg, params object[] args)
        {
            if( !DiagSectionEnables.ContainsKey(category))
            {
                string val = ConfigurationManager.AppSettings["Diag_" + category];
                // Only the exact string "1" enables a category; "true" or "01" leave it off.
                DiagSectionEnables[category] = val != null && val == "1";
            }
            if (DiagSectionEnables[category] == false)
            {
                return;
            }
            AppendLine(IsShowDiagsInWindow, category + ": " + msg, args);
        }

        /// <summary>
        /// The write lock serializes formatting, file output and UI string updates across threads.
        /// The file is reopened in append mode for every line and shares read, write and delete, so
        /// other processes can still read or rotate it. Exceptions from formatting, file access or
        /// the UI action are caught and dropped, so logging failures do not reach the caller.
        /// </summary>
        protected virtual void AppendLine(bool updateWpfProperty, string line_, params object[] args)
        {
            Lock.EnterWriteLock();
            try
            {
                var line = string.Format(line_, args) ?? "";
                if (!string.IsNullOrWhiteSpace(ToFile))
                {
                    lock (Lock)
                    {
                        FirstCheck();
                        using (FileStream writeStream = File.Open(ToFile, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                        {
                            StreamWriter writer = new StreamWriter(writeStream);
                            writer.WriteLine(line);
                            writer.Close();
                            writeStream.Close();
                        }
                    }
                }
                if (updateWpfProperty)
                {
                    // DebugString accumulates every shown line; uiUpdateAction is then called so
                    // the UI can re-read it.
                    DebugString = DebugString + line + Environment.NewLine;
                    if (uiUpdateAction != null)
                    {
                        uiUpdateAction();
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Lock.ExitWriteLock();
            }
        }

        private void FirstCheck()
        {
            if (FirstLog)
            {
                // The flag is cleared before the write, so a header that fails to append is not
                // tried again.
                FirstLog = false;
                var header = this.BeginLog();
                try
                {
                    if( ToFile != null)
                    {
                        File.AppendAllText(ToFile, header);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads the setting on every call and neither fills nor consults the Diag cache.
        /// </summary>
        public bool IsDiagCategoryEnabled(string category)
        {
            var val = ConfigurationManager.AppSettings["Diag_" + category];
            return val != null && val == "1";
        }
    }
}
