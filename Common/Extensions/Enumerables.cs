/*
 * Returns an enum value's Description attribute text, falling back to its name when there is no
 * attribute or the value matches no declared field.
 */
using System;
using System.ComponentModel;

namespace Common.Extensions
{
    public static class Enumerables
    {
        public static string GetEnumDescription(Enum value)
        {
            DescriptionAttribute[] attribs = (DescriptionAttribute[])value.GetType().
              GetField(value.ToString())?.GetCustomAttributes(
              typeof(DescriptionAttribute), false);
            return (attribs != null && attribs.Length > 0) ? attribs[0].Description : value.ToString();
        }
    }
}
