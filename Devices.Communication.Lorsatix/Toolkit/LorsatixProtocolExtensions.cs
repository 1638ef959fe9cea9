using System;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Interfaces;
using Devices.Communication.Lorsatix.Interfaces;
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
			var res = await protocol.SendAndReceive<LorsatixMessage>(new PlainLorsatixCommand((byte) 0x5a), TimeSpan.FromSeconds(10.0));
			await Task.Delay(200);

			//UGH!! Cannot explain with issuing a large flush, the OutputCount is right
			// but the cable doesn't give it to windows until we try to READ from the port!
			protocol.FlushChannel(raiseIgnoredCommands: true);

			return res.Response == 0x47;
		}

		public static async Task<bool> EnterRpcMode(this ILorsatixProtocol protocol)
		{
			Logger.Diag("Lorsatix.Protocol", $"EnterRpcMode(enter): ModeHint WAS {protocol.ModeHint:X8}");

			if (protocol.ModeHint == 0x8001)
				return true;

			var response = await protocol.SendAndReceive<LorsatixMessage>(new PlainLorsatixCommand((byte) 0x5E), TimeSpan.FromSeconds(10.0));

			bool ok = (response.Response == 0x48);
			if (ok)
			{
				if (protocol.DeviceDetails != null)
					protocol.ModeHint = 0x8001;

				await Task.Delay(250);
			}
			else
			{
				Logger.Diag("Lorsatix.Protocol", 
					$"Response was not what was expected, was {response.Response:X2}"
				);
			}

			Logger.Diag("Lorsatix.Protocol", $"EnterRpcMode(exit): ModeHint IS {protocol.ModeHint:X8}");

			return ok;
		}
	}
}
