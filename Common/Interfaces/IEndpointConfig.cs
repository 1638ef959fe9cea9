/*
 * Supplies an endpoint string, accepts an untyped platform object, and reads and saves named
 * registry strings.
 */
using System.ComponentModel.Composition;

namespace Common.Interfaces
{
    public interface IEndpointConfig
    {
        string Endpoint { get; }
        void SetPlatformer( object platformer );
        string GetRegistryItemFromKey( string keyName );
        void SaveRegistryItemByKey( string keyName, string value );
    }


}
