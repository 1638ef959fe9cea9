/*
 * Runs one XML-RPC exchange as an iterator of atomic protocol events. Worker stamps the command
 * with a random sequence number and packs the XML and an optional binary attachment into one
 * stream. CommandWriteWorker sends it, ResponseReadWorker collects the reply, and Worker then
 * splits the reply into XML text and trailing binary. The shared XmlRpcContext carries the
 * command, progress callback, read buffer and separator index between the phases, and ReadStream
 * and SeparatorIndex are reset only after writing ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Common;
using Common.Interfaces;
using Devices.Communication.Lorsatix.Interfaces;
using Devices.Communication.Lorsatix.Protocol.Command;
using Devices.Communication.Lorsatix.Protocol.Message;
using Devices.Common.Protocol;
using Devices.Common.Protocol.Command;
using Devices.Common.Protocol.Message;

namespace Devices.Communication.Lorsatix.Toolkit
{
	internal static class XmlRpcIteratorBlock
	{
		public static IEnumerator<IAtomicEvent> Worker(object __context)
		{
			var r = new Random((int)DateTime.Now.Ticks);
			var context = (XmlRpcContext) __context;
			if(context.Command.IndexOf("{0}", StringComparison.Ordinal) == -1)
				throw new FormatException("rpc-xml command string needs a '{0}' where the sequence number will be inserted!");

			context.OnProgress(0);

			LorsatixXmlRpcMessageParser.MessageCount = 0;
			LorsatixXmlRpcMessageParser.PartialCount = 0;

			uint seq = (uint) r.Next();
			context.Command = string.Format(context.Command, seq);

			var rpcCmdReader = BuildRpcCommand(context.Command, context.Binary);
			var rpcCmdReaderStream = rpcCmdReader.BaseStream;

			var cmd = new LorsatixXmlRpcCommand(rpcCmdReader, seq);

			var iter = CommandWriteWorker(rpcCmdReaderStream, cmd, context);

			while (iter.MoveNext())
				yield return iter.Current;

			//Let caller know we are done if there is no binary file..to write
			if ((context.Binary?.Length??0) == 0)
				context.OnProgress(1); //100%

			context.ReadStream = new MemoryStream();
			context.SeparatorIndex = -1;

			iter = ResponseReadWorker(context);

			while (iter.MoveNext())
				yield return iter.Current;
			
			if(context.SeparatorIndex == -1)
				context.SeparatorIndex = (int)context.ReadStream.Length;

			// GetBuffer returns the stream's whole backing array, which can be longer than the
			// data written. Decoding therefore stops at SeparatorIndex, and the slice below stops
			// at Length.
			var theBytes = context.ReadStream.GetBuffer();
			context.ResponseXml = Encoding.UTF8.GetString(theBytes, 0, context.SeparatorIndex);

			//replace messed up unicode characters with approprate UTF16
			context.ResponseXml = Regex.Replace(context.ResponseXml, @"&#x(\d\d);", @"\x$1");

			// Example: reply bytes "<r/>", 0, 'A', 'B' give length 7 and SeparatorIndex 4, so the
			// XML is "<r/>" and Binary is the 2 bytes from index 5. A zero as the last byte gives
			// an empty Binary, and a reply with no zero leaves Binary as it was.
			if (context.SeparatorIndex < context.ReadStream.Length)
				context.Binary = theBytes.Skip(context.SeparatorIndex + 1)
					.Take((int) context.ReadStream.Length - (context.SeparatorIndex + 1)).ToArray();
		}

		private static BinaryReader BuildRpcCommand(string xmlDocument, byte[] binaryAttachment)
		{
			var xmlBytes = Encoding.UTF8.GetBytes(xmlDocument);
			int initialCapacity = xmlBytes.Length;
			// A null attachment gives -1 and an empty one gives 0, so neither adds the zero
			// separator. Example: 10 XML bytes and a 5-byte attachment give capacity 16.
			if ((binaryAttachment?.Length ?? -1) > 0)
				initialCapacity += (1 + binaryAttachment.Length);

			var strmOut = new MemoryStream(initialCapacity);
			strmOut.Write(xmlBytes, 0, xmlBytes.Length);

			if ((binaryAttachment?.Length ?? -1) > 0)
			{
				strmOut.WriteByte(0); //Null seperator
				strmOut.Write(binaryAttachment, 0, binaryAttachment.Length);
			}

			strmOut.Seek(0, SeekOrigin.Begin);

			return new BinaryReader(strmOut);
		}

		private static IEnumerator<IAtomicEvent> CommandWriteWorker(Stream strm, LorsatixXmlRpcCommand cmd,
			XmlRpcContext context)
		{
			// Allows four rewinds in a row. Any expected result resets the count, so the limit
			// applies only to consecutive failures.
			int resendsLeft = 4;
			while (!cmd.IsComplete)
			{
				yield return new AtomicExchange<LorsatixXmlRpcMessage>
				{
					Command = _ => cmd,
					DispositionOverride = (status, msg) => DispositionLorsatixMessage(status, msg, cmd),
					JunkMessageTolerance = 1,
					Timeout = TimeSpan.FromSeconds(1),
					RecoverOnFailure = (status, msg) =>
					{
						if (status == CommandResult.ExpectationFailure && resendsLeft > 0)
						{
							cmd.Rewind();
							resendsLeft--;
							return true; //Try again
						}

						return false;
					},
					OnExpectedResult = (_, __) => resendsLeft = 4
				};

				// Progress here is the reader stream's position, which counts the XML bytes as
				// well as the attachment.
				if((context.Binary?.Length??0) > 0)
					context.OnProgress((int)strm.Position);

				if (cmd.IsComplete) //transmit was just the first portion of a chunked channel
				{
					cmd.SetPayload(null, null, 0);

					yield return new AtomicExchange<LorsatixXmlRpcMessage>
					{
						Command = _ => cmd,
						Timeout = !context.IsLongWait ? (TimeSpan?) null : TimeSpan.FromMinutes(5)
					};
				}
			}
		}

		private static CommandResult DispositionLorsatixMessage(CommandResult status, ProtocolMessage msg,
			LorsatixXmlRpcCommand cmd)
		{
			var lorsatixMsg = msg as LorsatixXmlRpcMessage;
			if (lorsatixMsg != null)
			{
				// An ack for this command becomes Success. A nack becomes ExpectationFailure,
				// which RecoverOnFailure answers with a rewind and resend. Any other message keeps
				// its incoming status.
				if (lorsatixMsg.IsAck(cmd)) return CommandResult.Success;

				if (lorsatixMsg.IsNack()) return CommandResult.ExpectationFailure;
			}

			return status;
		}

		private static IEnumerator<IAtomicEvent> ResponseReadWorker(XmlRpcContext context)
		{
			ProtocolCommand cmdx = null;

			bool isDone = false;
			uint lastStreamId = 0;
			uint lastSequenceId = 0;
			while (!isDone)
			{
				TimeSpan? timeout = null;
				// Only the first exchange, which sends a NopCommand, gets a timeout; later ones
				// leave it null.
				if (cmdx == null)
					timeout = context.IsLongWait ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(30);

				yield return new AtomicExchange<LorsatixXmlRpcMessage>
				{
					Command = _ => cmdx ?? new NopCommand(),
					Timeout = timeout,
					DispositionOverride = (status, msg_) =>
					{
						// Once a stream id is recorded, a message on another stream fails as
						// TarDisaster. Because 0 means no stream yet, the check is skipped until a
						// nonzero id arrives.
						var msg = msg_ as LorsatixXmlRpcMessage;
						if (msg != null)
							if (msg.StreamId.HasValue && lastStreamId != 0)
								if (lastStreamId != msg.StreamId.Value)
									return CommandResult.TarDisaster;
						return status;
					},
					OnExpectedResult = (status, msg) =>
					{
						if (!msg.StreamId.HasValue)
						{
							isDone = true;
							return;
						}

						// A repeated stream and sequence pair is not appended again, though the
						// next command is still built from it.
						if ((msg.StreamId.Value != lastStreamId) || (msg.SequenceId != lastSequenceId))
						{
							// Once the separator is known, a fragment is copied whole. Before
							// that, bytes are copied one at a time so the first zero byte's offset
							// in ReadStream becomes SeparatorIndex.
							if (context.SeparatorIndex != -1) context.ReadStream.Write(msg.RawContent, msg.ContentStart, msg.ContentLength);
							else
								for(var ii=0; ii<msg.ContentLength; ii++)
								{
									var zed = msg.RawContent[msg.ContentStart + ii];
									if (context.SeparatorIndex == -1 && zed == 0)
										context.SeparatorIndex = (int) context.ReadStream.Length;
									context.ReadStream.WriteByte(zed);
								}

							lastStreamId = msg.StreamId.Value;
							lastSequenceId = msg.SequenceId.Value;

							context.OnProgress((int) context.ReadStream.Length);
						}

						cmdx = new LorsatixXmlRpcCommand(null, lastStreamId, lastSequenceId);
					}
				};
			}

			//Give anyone still willing, a chance to say something foolish ;)
			yield return new AtomicExchange<TimeoutMessage>
			{
				Command = _ => new LorsatixXmlRpcCommand(null, null, 0),
				Timeout = TimeSpan.FromMilliseconds(1)
			};
		}
	}
}
