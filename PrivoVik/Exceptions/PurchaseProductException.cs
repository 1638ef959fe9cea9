/*
 * Exception for a failed product purchase that records the serial and product id involved, with an
 * optional cause.
 */
using System;

namespace PrivoVik.Exceptions
{
    public class PurchaseProductException : Exception
    {
        public string Serial { get; private set; }

        public string ProductId { get; private set; }

        public PurchaseProductException(string message, string serial, string productId, Exception innerException = null)
            : base(message, innerException)
        {
            Serial = serial;
            ProductId = productId;
        }
    }
}
