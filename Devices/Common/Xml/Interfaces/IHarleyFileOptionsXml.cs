/*
 * Read-only vehicle VIN, model, make and year, plus a numbered, named option set whose file slots
 * sit in a dictionary keyed by int.
 */
using System.Collections.Generic;

namespace Devices.Common.Xml.Interfaces
{
    public interface IHarleyFileOptionsXml
    {
        string VIN { get; }
        string Model { get; }
        string Make { get; }
        int Year { get; }
        int Number { get; }
        string Name { get; }
        IDictionary<int, IFileSlotXml> FileSlots { get; }
    }
}
