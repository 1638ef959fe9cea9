/*
 * Wraps Plf construction from tunable tables and a header value, adding the elapsed time to a
 * shared static stopwatch that is never reset.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace F5Utilities.Models
{
    public static class PlfExt
    {
        public static Stopwatch PlfCreation = new Stopwatch();
        public static Plf ToPlf(this IEnumerable<TunableTable> self, ushort headerValue)
        {
            PlfCreation.Start();
            var plf = new Plf(headerValue, self);
            PlfCreation.Stop();

            return plf;
        }
    }
}
