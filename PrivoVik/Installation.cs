/*
 * Describes one installation: its id, package, metadata, a step pair and the update items it
 * contains.
 */
using System.Collections.Generic;
using PrivoVik.Models;

namespace PrivoVik
{
    public class Installation
    {
        public string InstallationId { get; set; }
        public string Package { get; set; }
        public int[] Step { get; set; }
        public string Metadata { get; set; }
        public List<UpdateItem> Items { get; set; }

        public Installation()
        {
            // Each new instance starts with Step holding two ones; setting the property replaces
            // the array.
            Step = new[] { 1, 1};
        }
    }
}
