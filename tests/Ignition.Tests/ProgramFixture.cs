using System;
using System.IO;
using Common;
using Common.Interfaces;
using Xunit;

namespace Ignition.Tests
{
    /// <summary>
    /// Composes the program once, as its start does, with HOME pointing at a fresh folder so that
    /// no saved setting of this machine is read.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public ProgramFixture()
        {
            Home = Path.Combine(Path.GetTempPath(), "ignition-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Program = new Mac.Program();
            Di = DILocator.Instance;
        }

        public string Home { get; }
        public Mac.Program Program { get; }
        public IDI Di { get; }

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
