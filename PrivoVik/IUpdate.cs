/*
 * Declares a WCF service contract with three operations, each able to return an UpdateFault as a
 * declared fault.
 */
using System.ServiceModel;
using PrivoVik.Faults;

namespace PrivoVik
{
	[ServiceContract]
	public interface IUpdate
	{
		[OperationContract]
		[FaultContract(typeof(UpdateFault))]
		Installation CheckForUpdates(string token, string jsonQuery);

		[OperationContract]
		[FaultContract(typeof(UpdateFault))]
		string InstallationReceipt(string installationId, string args, bool isSuccess, string metadata, string token);

		/// <summary>
		/// Without IsOneWay, this void operation is still request-reply, so callers wait for
		/// completion.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(UpdateFault))]
		void Log(string jsonQuery);
	}
}
