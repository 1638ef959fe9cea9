using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Interfaces;
using Eto.Forms;
using Ignition.Core;
using Ignition.Core.Communication;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;
using Xunit;

// The program's UI loop runs on a thread of its own; the tests run one at a time beside it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ignition.Tests
{
    /// <summary>
    /// Starts the program once, as its start does: composes it, opens the main window and runs
    /// the UI loop on a thread of its own. HOME points at a fresh folder, so no saved setting of
    /// this machine is read; it holds a saved user id, as after a registration.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        private readonly Thread UiThread;

        public ProgramFixture()
        {
            Home = Path.Combine(Path.GetTempPath(), "ignition-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            File.WriteAllText(Path.Combine(Home, ".ignitionrc"), UserKey + "=8d6f2c1e-0000-4000-8000-000000000001\n");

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

        public const string UserKey = @"Software\Ignition\Registration\UserGuid";

        public string Home { get; }
        public Mac.Program Program { get; private set; }
        public IDI Di { get; private set; }
        public Form Window { get; private set; }
        public IgnitionMainViewModel Main { get; private set; }

        /// <summary>The broker the program's detector of the given kind makes for the drives.</summary>
        public IDeviceBroker NewBroker<TDetector>(params VolumeDetails[] drives) where TDetector : IDeviceDetector
        {
            var detector = Di.Many<IDeviceDetector>().OfType<TDetector>().Single();
            var newBroker = typeof(TDetector).GetMethod("NewBroker", BindingFlags.Instance | BindingFlags.NonPublic);
            return (IDeviceBroker)newBroker.Invoke(detector, new object[] { drives, Main });
        }

        /// <summary>
        /// Joins a device's broker to the main view model as a detector's connection does, and
        /// runs its session for the given user.
        /// </summary>
        public UpdateSession Connect(IDeviceBroker broker, string userGuid)
        {
            var session = Di.New<UpdateSession>();
            var completed = typeof(IgnitionMainViewModel).GetMethod("OnPackageCompleted", BindingFlags.Instance | BindingFlags.NonPublic);
            session.WireEvents(broker, (PackageCompletedDelegate)Delegate.CreateDelegate(typeof(PackageCompletedDelegate), Main, completed), session);
            Application.Instance.Invoke(() => Main.SessionsGrid.Add(session));
            Task.Run(() => session.Execute(userGuid, false, true, null));
            return session;
        }

        /// <summary>Runs what a user's click (or choice) runs, on the UI thread.</summary>
        public static void Click(Action click) => Application.Instance.Invoke(click);

        /// <summary>The model of the screen the window's main area shows.</summary>
        public object MainArea() => Application.Instance.Invoke(() =>
            ((Panel)typeof(EtoViews.IgnitionMainView).GetField("MainContent", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window)).Content?.DataContext);

        /// <summary>Waits until the session shows a screen of the given kind.</summary>
        public static T WaitFor<T>(UpdateSession session) where T : class
        {
            for (var waited = 0; waited < 600; waited++)
            {
                if (session.ViewModel is T screen)
                    return screen;
                Thread.Sleep(100);
            }
            throw new TimeoutException($"The session showed {session.ViewModel?.GetType().Name} instead of {typeof(T).Name}.");
        }

        /// <summary>A copy of a stand-in device folder of stubs/devices, as the drive the program sees.</summary>
        public static VolumeDetails CopyDevice(string name)
        {
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "devices", name);
            var drive = Path.Combine(Path.GetTempPath(), "ignition-device-" + Guid.NewGuid().ToString("N"), name);
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(drive, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return new VolumeDetails(drive, DriveType.Fixed, drive, drive, 0, 0);
        }

        public void Dispose()
        {
            foreach (var detector in Di.Many<Core.Interfaces.IDeviceDetector>())
                detector.Shutdown();
            // The polls stop within a round; one cut off by the test host's exit instead reports
            // the abort as a session error on the closing UI.
            Thread.Sleep(1000);
            // A UI callback still running when the test domain unloads would hang the test run.
            Application.Instance.AsyncInvoke(() => Application.Instance.Quit());
            UiThread.Join(TimeSpan.FromSeconds(30));
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>, ICollectionFixture<UpdateServiceFixture>
    {
    }
}
