/*
 * Declares a WCF service contract with two string-returning operations, each able to report
 * failure as an UpdateFault.
 */
using System.ServiceModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik.Faults;

namespace PrivoVik
{
	[ServiceContract]
	public interface IHandshaking
	{
		[OperationContract]
		[FaultContract(typeof(UpdateFault))]
		string NewToken(string platform);

		[OperationContract]
		[FaultContract(typeof(UpdateFault))]
		string Negotiate(string input, string context);
	}
}
