using System;

namespace Common
{
    /// <summary>
    /// Provides reference wrapping for value-passed variables such that changes to it are also reflected
    /// in the main ("outer") reference of the content Object.
    /// </summary>
    public class Holster<T>
    {
        public T Ref;
        public Exception Exception;

    }
    
}
