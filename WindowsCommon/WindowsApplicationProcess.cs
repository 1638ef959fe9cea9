/*
 * Implements the process exit service over the WPF Application: Exit logs a warning and shuts the
 * app down with a code, and OnExit forwards the app's exit code to callers.
 */
using System;
using System.Windows;
using Common;
using Common.Interfaces;

namespace WindowsCommon
{
    [IOCBinder(typeof(IProcess), IOCBinderPolicy.SINGLETON)]
    internal class WindowsApplicationProcess : IProcess
    {
        private ILog Logger;

        [IOCConstructor]
        public WindowsApplicationProcess(ILog logger)
        {
            Logger = logger;
        }

        public bool Exiting { get; private set; }

        public void Exit(int exitCode)
        {
            // Exiting is set before Shutdown, so code running during shutdown already sees true.
            Exiting = true;
            Logger.Warn("WindowsApplicationProcess.Exit called with exitCode={0}.", exitCode);
            Application.Current.Shutdown(exitCode);
        }

        /// <summary>
        /// Each call adds another Exit handler, so every registered action runs.
        /// </summary>
        public void OnExit(Action<int> onExitAction)
        {
            Application.Current.Exit += (sender, e) =>
            {
                onExitAction(e.ApplicationExitCode);
            };
        }
    }
}
