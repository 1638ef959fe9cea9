/*
 * Loads packet ID entries for an OEM name and group id.
 */
using System.Collections.Generic;

namespace Common.Interfaces
{
    public interface IECUPIDSource
    {
        IEnumerable<IPacketIDInfo> LoadPidsWithECUInfo( string oemName, int oemGroupId );
    }
}
