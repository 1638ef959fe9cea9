/*
 * Service contract for file exchange, generic submissions, associations, purchases and queries,
 * marked for both WCF and ASMX web-service use. Each operation declares UpdateFault as its fault
 * contract, which lets clients catch FaultException<UpdateFault> with a typed detail.
 * IDataServiceClient extends the contract with the base address of the channel it talks to.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.Web.Services;
using PrivoVik.Faults;
using PrivoVik.Models;

namespace PrivoVik
{
    [ServiceContract()]
    [WebService(Name="DataService")]
    [WebServiceBinding(Name="DataService", ConformsTo=System.Web.Services.WsiProfiles.BasicProfile1_1, EmitConformanceClaims=true)]
    public interface IDataService
    {
        [OperationContract]
        [FaultContractAttribute(typeof(UpdateFault))]
        DataReceipt SubmitAsync(StreamedFile request);

        /// <summary>
        /// Exposed on the wire under the operation name "xyz", so client and service must both use
        /// that name for the call to be dispatched.
        /// </summary>
        [OperationContract(Name="xyz")]
        [FaultContractAttribute(typeof(UpdateFault))]
        StreamedFile RetrieveAsync(FileRequest request);

        [OperationContract]
        [FaultContractAttribute(typeof(UpdateFault))]
        DataReceipt Submit(ImmediateFile request);

        [OperationContract]
        [FaultContractAttribute(typeof(UpdateFault))]
        string SubmitGeneric(string request);

        [OperationContract]
        [FaultContractAttribute(typeof(UpdateFault))]
        RetrieveResult Retrieve(FileRequest request);

        [OperationContract]
        [FaultContractAttribute(typeof(UpdateFault))]
        void MakeAssociations(string json);

        [OperationContract]
        [FaultContractAttribute(typeof(UpdateFault))]
        void SetupPurchase(StoreRequestPackage pack);

        [OperationContract]
        [FaultContractAttribute(typeof(UpdateFault))]
        [WebMethod()]
        string Query(string token, string jsonQuery);
    }

    /// <summary>
    /// Implemented by DataChannel, which derives UriBase from its channel's endpoint address.
    /// </summary>
    public interface IDataServiceClient : IDataService
    {
        String UriBase { get; }
    }
}
