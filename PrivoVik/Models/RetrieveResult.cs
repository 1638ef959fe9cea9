/*
 * Reply message whose body holds the retrieved file's bytes.
 */
using System.ServiceModel;

namespace PrivoVik.Models
{
    [MessageContract]
    public class RetrieveResult
    {
        [MessageBodyMember]
        public byte[] Data;
    }
}
