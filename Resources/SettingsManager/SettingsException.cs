/*
 * Raised by the settings manager when loading or saving fails, wrapping the underlying error.
 */
using System;

namespace Resources.SettingsManager
{
	public class SettingsException : Exception
	{
		public SettingsException() : base() { }
		public SettingsException(string msg) : base(msg) { }
		public SettingsException(string message, Exception inner): base (message, inner) 
		{
			
		}
	}
}
