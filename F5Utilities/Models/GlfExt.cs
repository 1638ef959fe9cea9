/*
 * Assembles a Glf from combined descriptors: a header with their count, one Clf per descriptor,
 * and a footer with today's BCD date, signature and revision, while a shared stopwatch times it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace F5Utilities.Models
{
    public static class GlfExt
    {
        /// <summary>
        /// This is never reset here, so it totals elapsed time across every ToGlf call.
        /// </summary>
        public static Stopwatch GlfCreation = new Stopwatch();

        public static Glf ToGlf(
            this IEnumerable<CombinedDescriptor> groupsOfCombined,
            ushort revision = 1)
        {
            GlfCreation.Start();
            var glf = new Glf
            {
                Header = new GlfHeader
                {
                    Header = 0xFFF0,
                    ClfCount = (ushort)groupsOfCombined.Count()
                },
                Clfs = groupsOfCombined.Select(g => g.ToClf()).ToArray(),
                Footer = new GlfFooter
                {
                    DateBuilt = DateAsBcd(DateTime.Today),
                    Footer = GlfFooter.FooterSignature(),
                    Revision = revision
                }
            };

            GlfCreation.Stop();
            return glf;
        }

        public static byte[] DateAsBcd(DateTime date)
        {
            // Only the last two digits are kept, so the year fits one BCD byte.
            var year = date.Year % 100;
            var month = date.Month;
            var day = date.Day;

            // Packs two decimal digits into one byte: 47 becomes 4*16+7 = 0x47.
            Func<int, int> bcd = (n) => (n / 10 * 16) + (n % 10);
            return new[] { (byte)bcd(year), (byte)bcd(month), (byte)bcd(day) };
        }
    }
}
