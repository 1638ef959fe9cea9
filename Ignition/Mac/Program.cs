/*
 * Starts the Mac build of the app by composing a MEF container, then opening and running the main
 * window. The constructor calls Configure, which builds the container from the catalog directory,
 * adds a shared IDI part built from the provider itself, and only then takes the process and
 * platform broker from it. Main needs both fields set, so Configure must finish before Main uses
 * Broker or Process.
 */
using System;
using Eto.Forms;
using Ignition.Core.ViewModels;
using NonWindowsCommon;
using Common;
using Ignition.Core;
using Common.Interfaces;
using System.Collections.Generic;
using Common.Utilities;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition;

namespace Ignition.Mac
{
    public class Program : IDisposable
    {
        #region Members

        protected IDI Container;
        protected Ignition.Linux.LinuxProcess Process;
		protected IPlatformBroker Broker;

        #endregion Members

        #region Producers/Consumers

        [STAThread]
        public static void Main(string[] args)
        {
            using (var program = new Program())
            {
                // The window is asked for with show true and modal false, and is cast to an Eto
                // Form so a menu bar can be set before Run shows it.
                var shell = program.Broker.CreateNewWindow<IgnitionMainViewModel>(true, false) as Form;
                shell.Menu = new MenuBar();

                program.Process.App.Run(shell);
            }
        }

        #endregion Producers/Consumers

        #region Startup

        public Program()
        {
            Configure();
        }

        public void Dispose()
        {
        }

        #endregion Startup

        #region Implementations

        protected void Configure()
        {
            MefDI.IncludeEntryAssembly = true;
            MefDI.IncludeMasks = new List<string> {
                "Common.dll",
                "Devices.Common.dll",
                "Devices.Communication.Lorsatix.dll",
                "Devices.Communication.PC.dll",
                "Devices.Ixravo.NET45.dll",
                "Ignition.Core.dll",
                "Ignition.EtoViews.dll",
                "NonWindowsCommon.dll",
                "PrivoVik.dll"
            };
            var provider = (MefDI)MefDI.DirectoryCatalogContainer("../MonoBundle");
            var batch = new CompositionBatch();
            batch.AddPart(new ManualMefExport(typeof(IDI), CreationPolicy.Shared, provider));
            // Composing this batch before the lookups below puts the IDI part in the container
            // before any part is taken from it.
            provider.Container.Compose(batch);
            Container = provider;

            Process = (Container.One<IProcess>() as Ignition.Linux.LinuxProcess);
            Broker = Container.One<IPlatformBroker>();
            
        }
        #endregion Implementations
    }
}
