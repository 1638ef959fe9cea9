/*
 * Static holder for one process-wide IDI instance, read and replaced through Instance.
 */
using Common;
using Common.Interfaces;

namespace Common
{
    public static class DILocator
    {
		private static IDI instance;
		public static IDI Instance { get => instance; set => instance = value; }
    }
}
