/*
 * Builds a Clf from a CombinedDescriptor's differences, calibration name and original checksum.
 */
namespace F5Utilities.Models
{
    public static class CombinedDescriptorExt
    {
        public static Clf ToClf(this CombinedDescriptor cd) =>
            cd.Differences.ToClf(cd.CalibrationName, cd.OriginalFileChecksum);
    }
}
