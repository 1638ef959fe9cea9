/*
 * Reply message whose receipt and result codes travel as SOAP headers, both zero until set.
 */
using System.ServiceModel;

namespace PrivoVik.Models
{
    [MessageContract]
    public class DataReceipt
    {
        [MessageHeader] public int ReceiptCode = 0;
        [MessageHeader] public int ResultCode = 0;
    }
}
