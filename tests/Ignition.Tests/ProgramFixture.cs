using System;
using System.IO;
using System.Threading;
using Common;
using Common.Interfaces;
using Eto.Forms;
using Ignition.Core;
using Ignition.Core.ViewModels;
using Xunit;

// The program's UI loop runs on a thread of its own; the tests run one at a time beside it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ignition.Tests
{
    /// <summary>
    /// Starts the program once, as its start does: composes it, opens the main window and runs
    /// the UI loop on a thread of its own. HOME points at a fresh folder, so no saved setting of
    /// this machine is read.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        private readonly Thread UiThread;

        public ProgramFixture()
        {
            Home = Path.Combine(Path.GetTempPath(), "ignition-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);

            var started = new ManualResetEventSlim();
            Exception error = null;
            UiThread = new Thread(() =>
            {
                try
                {
                    Program = new Mac.Program();
                    Di = DILocator.Instance;
                    Window = (Form)Di.One<IPlatformBroker>().CreateNewWindow<IgnitionMainViewModel>(true, false);
                    Main = (IgnitionMainViewModel)Window.DataContext;
                    Window.Show();
                }
                catch (Exception e)
                {
                    error = e;
                }
                started.Set();
                if (error == null)
                    Application.Instance.Run();
            }) { IsBackground = true };
            UiThread.Start();
            started.Wait();
            if (error != null)
                throw error;
        }

        public string Home { get; }
        public Mac.Program Program { get; private set; }
        public IDI Di { get; private set; }
        public Form Window { get; private set; }
        public IgnitionMainViewModel Main { get; private set; }

        public void Dispose()
        {
            foreach (var detector in Di.Many<Core.Interfaces.IDeviceDetector>())
                detector.Shutdown();
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>, ICollectionFixture<UpdateServiceFixture>
    {
    }
}
