/*
 * Turns groups made of an original calibration file and its revisions into combined descriptors:
 * each revision is diffed against the original, and the original gets a 32-bit checksum over its
 * full content.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using F5Utilities.Models;

namespace F5Utilities
{
    /// <summary>
    /// extension methods for related and similar types
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// All diffs and the checksum are computed before any content is dismissed, because both
        /// read Content; if the engine throws, for example when a size limit is reached, nothing is
        /// dismissed.
        /// </summary>
        public static CombinedDescriptor AsCombinedDescriptor(this ModifiedFileGroup fileGroup, DifferenceEngineRunner differenceEngine, bool dismissFileContent = true)
        {
            var returnMe = new CombinedDescriptor()
            {
                CalibrationName = fileGroup.Id,
                Differences = fileGroup.Revisions.Select(rev => differenceEngine.GetDifferences(fileGroup.Original.Content, rev.Content)).ToList(),
                OriginalFileChecksum = Common.CRCStream.CalculateChecksum32(fileGroup.Original.Content, 0, fileGroup.Original.Content.Length)
            };

            if (dismissFileContent)
            {
                fileGroup.Original.DismissContent();
                fileGroup.Revisions.ForEach(rev => rev.DismissContent());
            }
            return returnMe;
        }

        /// <summary>
        /// Groups are converted in input order and removed from the working copy as they are
        /// processed; the first exception stops the whole batch.
        /// </summary>
        public static IEnumerable<CombinedDescriptor> AsCombinedDescriptors(this IEnumerable<ModifiedFileGroup> fileGroups, DifferenceEngineRunner differenceEngine, bool dismissFileContent = true)
        {
            var returnMe = new List<CombinedDescriptor>();
            var fileSet = fileGroups.ToList();

            while (fileSet.Count > 0)
            {
                var grp = fileSet[0];
                fileSet.RemoveAt(0);

                returnMe.Add(grp.AsCombinedDescriptor(differenceEngine, dismissFileContent));
            }

            return returnMe;
        }
    }
}
