/*
 * Constructor marker that acts as MEF's ImportingConstructor, choosing which constructor
 * composition uses.
 */
using System;
using System.ComponentModel.Composition;

namespace Common
{
	[AttributeUsage(AttributeTargets.Constructor)]
	public class IOCConstructorAttribute : ImportingConstructorAttribute
	{
		public IOCConstructorAttribute() : base()
		{
		}
	}
}
