using System;

namespace Common.Interfaces
{
    /// <summary>
    /// Marks a property to not be saved into Settings
    /// </summary>
    public class IgnoredSettingAttribute : Attribute
    {
        public IgnoredSettingAttribute() : base()
        {
        }
    }
}
