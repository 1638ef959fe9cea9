using System;
using System.ComponentModel.Composition;

namespace Common
{
    /// <summary>
    /// Binds a class to the contract it serves: an export of that contract, with the policy telling
    /// whether one instance is shared (SINGLETON) or each request gets its own (FACTORY).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class IOCBinderAttribute : ExportAttribute
    {
        public IOCBinderAttribute(Type contractType, IOCBinderPolicy policy) : base(contractType)
        {
            Policy = policy;
        }

        public IOCBinderPolicy Policy { get; }
    }
}
