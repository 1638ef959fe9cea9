/*
 * Sends one email over SMTP for subclasses. DoSend builds a UTF-8 MailMessage from an EmailDetails
 * and sends it synchronously to the given server and port, using the default credentials.
 */
using System.Net.Mail;
using System.Text;

namespace Edge.Common.Comm
{
	public abstract class Email_Base
	{
		protected Email_Base()
		{
		}

        protected static void DoSend(string emailServer, int emailPort, EmailDetails emailDetails)
		{
            SmtpClient client = new SmtpClient(emailServer, emailPort);
            client.UseDefaultCredentials = true;
            // The From display name is SenderAddressTitle, which is the sender address itself when
            // no title was given.
            MailAddress from = new MailAddress(emailDetails.SenderAddress, emailDetails.SenderAddressTitle, Encoding.UTF8);
            MailAddress to = new MailAddress(emailDetails.RecipientsAddress);
            MailMessage msg = new MailMessage(from, to);
            msg.Body = emailDetails.Body;
            msg.BodyEncoding = Encoding.UTF8;
            msg.Subject = emailDetails.Subject;
            msg.SubjectEncoding = Encoding.UTF8;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.Send(msg);
            msg.Dispose();
		}
	}
}
