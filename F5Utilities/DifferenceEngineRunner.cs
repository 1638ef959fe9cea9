/*
 * Produces byte-level difference records between an original array and a revised array.
 * GetDifferences walks both arrays in step, and at each differing byte it asks the supplied finder
 * how long the differing run is. The run is cut into records of at most 65535 bytes, and each
 * record carries its offset and, optionally, a copy of the revised bytes. AddRecord checks an
 * optional total size limit before each record is appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using F5Utilities.Models;

namespace F5Utilities
{
    /// <summary>
    /// an instance of a configured F5 Utilities difference engine runner
    /// </summary>
    public class DifferenceEngineRunner
    {
        /// <summary>
        /// Given both arrays and the positions of a known differing byte, returns the run length to
        /// record; that length must be nonzero and must not reach past the end of dest, or the copy
        /// into the record fails.
        /// </summary>
        private RecordFinderDelegate RecordFinder;

        /// <summary>
        /// the configuration parameters of the difference engine
        /// </summary>
        public DifferenceEngineParameters Configuration { get; set; }

        /// <summary>
        /// Initializes an instance of a configured F5 Utilities difference engine runner.
        /// </summary>
        /// <param name="finderAlgorithm">the algorithm that measures each run of differing bytes</param>
        public DifferenceEngineRunner(RecordFinderDelegate finderAlgorithm)
        {
            this.RecordFinder = finderAlgorithm;
            this.Configuration = new DifferenceEngineParameters() { TunableTableOffset = 0 };
        }

        /// <summary>
        /// Performs the differencing algorithm on the specified byte arrays.
        /// </summary>
        /// <param name="source">original array of bytes</param>
        /// <param name="dest">revised array of bytes</param>
        /// <returns>tunable tables containing the result of the differencing algorithm</returns>
        public IEnumerable<F5Utilities.Models.TunableTable> GetDifferences(byte[] source, byte[] dest, bool populateTableData = true)
        {
            return this.GetDifferences(source, 0, dest, 0, populateTableData);
        }

        protected void AddRecord(List<TunableTable> recordList, TunableTable recordToAdd)
        {
            // The limit covers the records already collected plus the new one; on overflow, the
            // exception carries the records gathered so far and the new record is left out.
            if (this.Configuration.MaximumDiffRecordSize.HasValue)
            {
                var additionalSize = (uint)recordToAdd.Size();
                var max = (long)this.Configuration.MaximumDiffRecordSize.Value;
                if ((long)(Models.Plf.Size(recordList) + additionalSize) > max)
                {
                    var msg = "Plf limit reached: " + max + " bytes";
                    throw new Exceptions.DifferencesExceededLimitException(recordList, msg);
                }
            }
            recordList.Add(recordToAdd);
        }

        public IEnumerable<F5Utilities.Models.TunableTable> GetDifferences(byte[] source, int sourceOffset, byte[] dest, int destOffset, bool populateTableData = true)
        {
            if (source == null) throw new ArgumentNullException("source", "Argument cannot be null!");
            if (dest == null) throw new ArgumentNullException("dest", "Argument cannot be null!");

            int sourceToScan = source.Length - sourceOffset;
            int destToScan = dest.Length - destOffset;

            // Only as many bytes as dest holds past its offset are compared, so source may hold
            // more bytes but never fewer.
            if (destToScan > sourceToScan)
                throw new ArgumentOutOfRangeException("Comparative array cannot be larger than source!");

            var returnMe = new List<TunableTable>();

            int index = 0;
            while (index < destToScan)
            {
                var sourcePos = index + sourceOffset;
                var destPos = index + destOffset;

                if (source[sourcePos] != dest[destPos])
                {
                    // The whole run is consumed here and index jumps past it, so bytes inside the
                    // run are never compared one by one.
                    var runLength = this.RecordFinder(source, sourcePos, dest, destPos);

                    if (runLength == 0)
                        throw new InvalidOperationException("Found zero size record, but known byte difference was encountered");

                    while (runLength > 0)
                    {
                        // Header lengths are 16-bit, so a 70000-byte run becomes two records:
                        // 65535 bytes at destPos, then 4465 bytes at destPos + 65535.
                        var runExtent = (ushort)Math.Min(ushort.MaxValue, runLength);
                        byte[] recordData = null;
                        if (populateTableData)
                        {
                            recordData = new byte[runExtent];
                            Buffer.BlockCopy(dest, destPos, recordData, 0, recordData.Length);
                        }
                        // Offset is the position in dest, including destOffset, shifted by
                        // TunableTableOffset; TableData stays null when populateTableData is
                        // false.
                        AddRecord(returnMe, new TunableTable
                        {
                            Header = new TunableTableHeader
                            {
                                Offset = (uint)(this.Configuration.TunableTableOffset + destPos),
                                Length = runExtent,
                                FilterSize = 0
                            },
                            TableData = recordData
                        });
                        index += runExtent;
                        destPos += runExtent;
                        runLength -= runExtent;
                    }
                }
                else
                    index++;
            }

            return returnMe;
        }
    }
}
