using System;

namespace Edge.Common.Dates
{
	/// <summary>
	/// Thrown by the DateTimeWithZone string constructor when the string carries no usable
	/// "+hh:mm", "-hh:mm" or "Z" zone; DateTimeWithZone.Parse recognises it by its message.
	/// </summary>
	[Serializable]
	public class TimeZoneInvalidException : FormatException
	{
		public TimeZoneInvalidException() : base("Date string contains invalid timezone information") { }
	}
}
