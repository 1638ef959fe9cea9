using System;
using System.Linq;

namespace Common
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Gets extending Type's generic interface's type, of generic parameter type of extending Type.
        /// Calls <see cref="GetInterface"/> assuming case sensitivity
        /// </summary>
        /// <typeparam name="T">Generic parameter type for which to get its matching implemented interface</typeparam>
        /// <param name="self">Type whose implemented interfaces to extend. It's assumed it has only 1 generic parameter, and is subclass of otype T</param>
        /// <returns></returns>
        public static Type GetInterface<T>(this Type self)
		{
			return GetInterface<T>(self, false);
		}

		/// <summary>
		/// Gets  <see cref="GetInterface"/> of generic parameter type
		/// </summary>
		/// <typeparam name="T">Generic parameter type for which to get its matching implemented interface</typeparam>
		/// <param name="self">Type whose implemented interfaces to extend. It's assumed it has only 1 generic parameter, and is subclass of otype T</param>
		/// <param name="ignoreCase">Whether the search for self's implemented interface will disregard case. Does not apply to T because its Name is not extracted from string.</param>
		/// <returns></returns>
		public static Type GetInterface<T>(this Type self, bool ignoreCase)
		{
			return self.GetInterface(typeof(T).Name, ignoreCase);
		}

		/// <summary>
		/// Checks that two types are generics with identical number of generic parameters, 
		/// that either are assignable or equal, in the same order
		/// </summary>
		/// <param name="self">Closed generic (ground type), with set generic parameters, to get tested for comparison</param>
		/// <param name="other">Possibly open generic (generic type definition), to compare generic parameters with</param>
		/// <returns>Whether the two types' names are same, and their respective generic argument types</returns>
		public static bool EqualsWithGenericParameterAncestor(this Type self, Type other)
		{
			Type[] myG = self.GetGenericArguments();
			Type[] otG = other.GetGenericArguments();

			/// 
			/// Default to false, as equality check is optimistic
			/// 
			bool res = false;
			if (myG.Length == otG.Length)
			{
				res = true;
				for (int i = 0; i < myG.Length; i++)
				{
					Type t1 = myG[i];
					Type t2 = otG[i];
					if (!t2.IsGenericParameter && !t1.Equals(t2) && !t1.IsSubclassOf(t2))
					{
						res = false;
						break;
					}
				}
			}

			return res;
		}

		public static bool IsNumeric(this object x)
		{
			return (x != null) && IsNumeric(x.GetType());
		}

        public static bool IsNumeric(Type type)
		{
			 return IsNumeric(type, Type.GetTypeCode(type));
		}

		public static bool IsNumeric(Type type, TypeCode typeCode)
		{
			return (typeCode == TypeCode.Decimal || (type.IsPrimitive && typeCode != TypeCode.Object && typeCode != TypeCode.Boolean && typeCode != TypeCode.Char));
		}
	}
}
