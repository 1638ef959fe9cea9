/*
 * Holds the parts of one email: sender address, an optional sender display title, recipient,
 * subject and body. A constructor sets them once and read-only properties expose them.
 * Email_Base.DoSend reads these properties to build and send the message.
 */
namespace Edge.Common.Comm
{
	public class EmailDetails
	{
		private string _senderAddress = string.Empty;
        /// <summary>
        /// Stays empty when the four-argument constructor is used, so SenderAddressTitle then falls
        /// back to the sender address.
        /// </summary>
        private string _senderAddressTitle = string.Empty;
		/// <summary>
		/// DoSend passes this whole string as the single To address of the message.
		/// </summary>
		private string _recipientsAddress = string.Empty;
		private string _subject = string.Empty;
		private string _body = string.Empty;

        /// <summary>
        /// Constructor, create instance passing all relevant email info.
        /// </summary>
        /// <param name="senderAddress"></param>
        /// <param name="recipientAddress"></param>
        /// <param name="subject"></param>
        /// <param name="body"></param>
        public EmailDetails(string senderAddress, string recipientAddress, string subject, string body)
        {
            this._senderAddress = senderAddress;
            this._recipientsAddress = recipientAddress;
            this._subject = subject;
            this._body = body;
        }

        /// <summary>
        /// Constructor, create instance passing all relevant email info.
        /// </summary>
        /// <param name="senderAddress"></param>
        /// <param name="senderAddressTitle"></param>
        /// <param name="recipientAddress"></param>
        /// <param name="subject"></param>
        /// <param name="body"></param>
        public EmailDetails(string senderAddress, string senderAddressTitle, string recipientAddress, string subject, string body)
        {
            this._senderAddress = senderAddress;
            this._senderAddressTitle = senderAddressTitle;
            this._recipientsAddress = recipientAddress;
            this._subject = subject;
            this._body = body;
        }

		public string SenderAddress
		{
			get { return this._senderAddress; }
		}

        public string SenderAddressTitle
        {
            get 
            {
                // Only the empty string triggers the fallback, so a null title is returned as
                // null. For example, EmailDetails("a@x", "b@y", "Hi", "Text") yields "a@x" here.
                if (this._senderAddressTitle != string.Empty)
                    return this._senderAddressTitle;
                else
                    return this._senderAddress;
            }
        }

		public string RecipientsAddress
		{
			get { return this._recipientsAddress; }
		}

		public string Subject
		{
			get { return this._subject; }
		}

		public string Body
		{
			get { return this._body; }
		}
	}
}
