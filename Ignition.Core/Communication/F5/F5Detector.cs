/*
 * Registers with MEF as one shared IDeviceDetector for removable media; when volumes are found it
 * builds an F5Broker for the first volume, wired to a task-based data consumer, injected
 * handshaking and platform services, and the inherited settings, logger and session token.
 */
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;
using PrivoVik;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace Ignition.Core.Communication.F5
{
    [Export(typeof(IDeviceDetector))]
    [PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.Shared)]
    public class F5Detector : RemovableMediaDetector, IDeviceDetector
    {
        protected override IDeviceBroker NewBroker(IEnumerable<VolumeDetails> drives, IgnitionMainViewModel rootViewModel)
        {
            var data = new TaskDataServiceConsumer(Data);
            var handshaking = Di.New<IHandshaking>();
            var platformBroker = Di.Any<IPlatformBroker>();
            // Only the first volume is used; an empty list makes FirstOrDefault pass null as the
            // broker's drive.
            return new F5Broker(drives.FirstOrDefault(), data, handshaking, rootViewModel, SettingsReader, UpdateI, Logger, platformBroker, SessionToken);
        }

        protected override string GetDriveLabelFromServer() => GetDriveLabelsFromServer("F5");

    }
}
