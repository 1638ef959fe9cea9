namespace Ignition.Core.ViewModels
{
    /// <summary>
    /// The screen shown while the update service is asked what the device needs.
    /// </summary>
    public class CheckUpdatesViewModel : InstallationStepViewModel
    {
    }
}
