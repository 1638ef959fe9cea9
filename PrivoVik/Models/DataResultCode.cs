/*
 * Defines result codes where Success is zero and each other code is one bit, 1 through 128.
 */
namespace PrivoVik.Models
{
	public enum DataResultCode
	{
		Success = 0,
		InvalidPath = (1 << 0),
		UnknownFileType = (1 << 1),
		Pending = (1 << 2),
		RequestNotRecognized = (1 << 3),
		InvalidPassword = (1 << 4),
		InvalidSerialNumber = (1 << 5),
		MissingParameter = (1 << 6),
		ProcessingError = (1 << 7),
	}
}
