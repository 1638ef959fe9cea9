using System;

namespace Common.Interfaces
{
    /// <summary>
    /// A class for producing ICipher objects
    /// </summary>
    public interface ICipherFactory
    {
        void New(Action<ICipher> callback, params object[] arguments);
    }
}
