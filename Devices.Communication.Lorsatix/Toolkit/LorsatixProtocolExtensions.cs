/*
 * Extension methods that send a single-byte plain command over an ILorsatixProtocol and compare
 * the one-byte reply with an expected response number. BaudCheck waits and flushes the channel
 * after its exchange. EnterRpcMode skips the exchange when ModeHint already equals
 * Enums.LORSATIX_XmlRpc, and on success it records that mode, which ExitRpcMode in the XML-RPC
 * extensions resets.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Interfaces;
using Devices.Communication.Lorsatix.Interfaces;
using Devices.Communication.Lorsatix.Protocol;
using Devices.Communication.Lorsatix.Protocol.Command;
using Devices.Communication.Lorsatix.Protocol.Message;
using Devices.Communication.Protocol;
using Devices.Common.Protocol.Command;
using Devices.Common.Protocol.Message;

namespace Devices.Communication.Lorsatix.Toolkit
{
	public static class LorsatixProtocolExtensions
	{
		private static readonly ILog Logger;

		// ReSharper disable once UnusedMember.Local
		static LorsatixProtocolExtensions()
		{
			Logger = DILocator.Instance.One<ILog>();
		}

		public static async Task<bool> BaudCheck(this ILorsatixProtocol protocol)
		{
			var res = await protocol.SendAndReceive<LorsatixMessage>(new PlainLorsatixCommand((byte) Enums.CommandNumbers.BaudCheck), TimeSpan.FromSeconds(10.0));
			// The 200 ms pause runs after the reply and before the flush.
			await Task.Delay(200);

			//UGH!! Cannot explain with issuing a large flush, the OutputCount is right
			// but the cable doesn't give it to windows until we try to READ from the port!
			protocol.FlushChannel(raiseIgnoredCommands: true);

			return res.Response == (byte) Enums.ResponseNumbers.BaudCheck;
		}

		public static async Task<bool> EnterRpcMode(this ILorsatixProtocol protocol)
		{
			Logger.Diag(LoggingCategories.PROTOCOL, $"EnterRpcMode(enter): ModeHint WAS {protocol.ModeHint:X8}");

			// No command is sent in this case.
			if (protocol.ModeHint == Enums.LORSATIX_XmlRpc)
				return true;

			var response = await protocol.SendAndReceive<LorsatixMessage>(new PlainLorsatixCommand((byte) Enums.CommandNumbers.EnterRpcMode), TimeSpan.FromSeconds(10.0));

			bool ok = (response.Response == (byte) Enums.ResponseNumbers.EnterRpcMode);
			if (ok)
			{
				// ModeHint is set only when DeviceDetails is present, so without details a later
				// call sends the command again.
				if (protocol.DeviceDetails != null)
					protocol.ModeHint = Enums.LORSATIX_XmlRpc;

				// The 250 ms pause follows only a successful reply.
				await Task.Delay(250);
			}
			else
			{
				Logger.Diag(LoggingCategories.PROTOCOL, 
					$"Response was not what was expected, was {response.Response:X2}"
				);
			}

			Logger.Diag(LoggingCategories.PROTOCOL, $"EnterRpcMode(exit): ModeHint IS {protocol.ModeHint:X8}");

			return ok;
		}
	}
}
