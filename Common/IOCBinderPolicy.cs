/*
 * Names two binding policies, SINGLETON and FACTORY, for container bindings.
 */
using System.ComponentModel.Composition;

namespace Common
{
    public enum IOCBinderPolicy
    {
        SINGLETON,
        FACTORY,
    }
}
