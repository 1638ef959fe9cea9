/*
 * PritatiaDetector builds a PritatiaBroker for the first detected drive and passes along its own
 * data source, settings, updater, logger and session token. Server drive labels are looked up
 * under "PRITATIA", and in production mode base startup is skipped.
 */
using Ignition.Core.Interfaces;
using Ignition.Core.Utilities;
using Ignition.Core.ViewModels;
using PrivoVik;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace Ignition.Core.Communication.Pritatia
{
    /// <summary>
    /// With the Shared creation policy, composition supplies one detector instance to every
    /// importer of IDeviceDetector.
    /// </summary>
    [Export(typeof(IDeviceDetector))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class PritatiaDetector : RemovableMediaDetector, IDeviceDetector
    {
        /// <summary>
        /// Only the first drive is used; an empty sequence passes a null drive to the broker.
        /// </summary>
        protected override IDeviceBroker NewBroker(IEnumerable<VolumeDetails> drives, Ignition.Core.ViewModels.IgnitionMainViewModel rootViewModel)
        {
            var datas = new TaskDataServiceConsumer(Data);
            var handshaking = Di.New<IHandshaking>();
            var platformer = Di.Any<IPlatformBroker>();

            return new PritatiaBroker(drives.FirstOrDefault(), datas, handshaking, rootViewModel, SettingsReader, UpdateI, Logger, platformer, SessionToken);
        }

        protected override string GetDriveLabelFromServer() 
        {
            return GetDriveLabelsFromServer("PRITATIA");
        }

		/// <summary>
		/// base.Startup runs only outside production mode, so in production this detector does no
		/// startup work.
		/// </summary>
		public override void Startup(IgnitionMainViewModel rootViewModel)
		{
            if (IgnitionSettings.IsProductionMode == false)
            {
	            base.Startup(rootViewModel);
            }
        }
	}
}
