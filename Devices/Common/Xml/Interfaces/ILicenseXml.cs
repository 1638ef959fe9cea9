/*
 * Read-only counts of credits still available and credits already used.
 */
namespace Devices.Common.Xml.Interfaces
{
    public interface ILicenseXml
    {
        int CreditsAvailable { get; }
        int CreditsUsed { get; }
    }
}
