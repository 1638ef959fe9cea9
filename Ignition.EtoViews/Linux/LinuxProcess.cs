/*
 * Owns the single Eto application object and coordinates shutdown. Callers register exit actions,
 * and Exit runs them with the exit code before quitting the application.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Common.Interfaces;
using Eto.Forms;

namespace Ignition.Linux
{
    [Export(typeof(IProcess))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class LinuxProcess : IProcess
    {
        private event ExitDelegate ExitHook;

        public bool Exiting { get; private set; }
        public Application App { get; private set; }

        [ImportingConstructor]
        public LinuxProcess()
        {
            App = new Application(Eto.Platform.Detect);
        }

        public void Exit(int exitCode)
        {
            // Registered actions run in registration order before Quit. With none registered, the
            // null-conditional call goes straight to Quit.
            Exiting = true;
            ExitHook?.Invoke(exitCode);
            App.Quit();
        }
        public void OnExit(Action<int> onExitAction)
        {
            ExitHook += (i) =>
            {
                onExitAction(i);
            };
        }
        private delegate void ExitDelegate(int exitCode);
    }
}
