/*
 * Builds pred_rpc_query XML elements and runs them through the protocol's command list using
 * XmlRpcIteratorBlock.Worker. The result is an XmlRpcContext that carries the response XML, the
 * binary payload and the status. ExecuteQuery wraps the query text in a pred_rpc element, and
 * GenerallySpeaking puts QueryGen in front of it. The other methods choose a query name and
 * attributes, mostly with pub="1", and return Success, Binary, ResponseXml or the whole context.
 * ExitRpcMode keeps ModeHint in step with EnterRpcMode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using Common;
using Common.Interfaces;
using Devices.Communication.Lorsatix.Interfaces;
using Devices.Communication.Lorsatix.Protocol;
using Devices.Communication.Lorsatix.Protocol.Command;
using Devices.Communication.Lorsatix.Protocol.Message;
using Devices.Communication.Protocol;
using Devices.Common;
using Devices.Common.Protocol.Command;
using Devices.Common.Protocol.Message;

namespace Devices.Communication.Lorsatix.Toolkit
{
	public static class LorsatixXmlRpcProtocolExtensions
	{
		private static readonly ILog Logger;

		// ReSharper disable once UnusedMember.Local
		static LorsatixXmlRpcProtocolExtensions()
		{
			Logger = DILocator.Instance.One<ILog>();
		}

		/// <summary>
		/// Example: query "file_crc32" with {file: "a.bin"} gives &lt;pred_rpc_query
		/// query="file_crc32" file="a.bin" /&gt;, with attributes in dictionary enumeration order;
		/// an empty dictionary leaves two spaces before "/&gt;". A null dictionary throws on Count,
		/// which is why GenerallySpeaking substitutes an empty one.
		/// </summary>
		public static string QueryGen(string query, Dictionary<string, string> attributes)
		{
			return @"<pred_rpc_query query=""" + query + @""" " +
					(attributes.Count > 0
						? string.Join(" ", attributes.Select(kv => kv.Key + @"=""" + kv.Value + @""""))
						: "")
					+ " />";
		}

		public static async Task<XmlRpcContext> ExecuteQuery(this ILorsatixProtocol protocol, string queryXml,
			byte[] fileData = null, Action<int> progress = null, bool isLongWait=false)
		{
			Logger.Diag(DeviceLoggingDiagnosticCategories.ProtocolToolkit, $"RPCQuery: {queryXml}");

			// The seq value stays as a {0} placeholder in Command, and this code does not fill it.
			// A null progress becomes a no-op, so OnProgress is never null here.
			var result = await protocol.RunCommandList(XmlRpcIteratorBlock.Worker,
					new XmlRpcContext
					{
						Command = @"<pred_rpc seq=""{0}"">" + queryXml + @"</pred_rpc>",
						Binary = fileData,
						OnProgress = progress ?? (_ => { }),
						IsLongWait = isLongWait
					}
			);
			return result;
		}

		public static async Task<XmlRpcContext> GenerallySpeaking(this ILorsatixProtocol protocol, string query,
			Dictionary<string, string> attributes = null, byte[] fileData = null, Action<int> progress = null,
			bool isLongWait = false)
		{
			return await protocol.ExecuteQuery(
					QueryGen(query, attributes ?? new Dictionary<string, string>()),
					fileData, progress, isLongWait
				);
		}

		public static async Task<bool> ExitRpcMode(this ILorsatixProtocol protocol)
		{
			Logger.Diag(LoggingCategories.PROTOCOL, $"ExitRpcMode(enter): ModeHint WAS {protocol.ModeHint:X8}");
			// When ModeHint already equals Enums.LORSATIX, no exit_rpc_loop query is sent.
			if (protocol.ModeHint == Enums.LORSATIX)
				return true;

			var success = (await protocol.GenerallySpeaking("exit_rpc_loop")).Success;
			// On failure ModeHint is left unchanged, so a later call retries.
			if (success)
				protocol.ModeHint = Enums.LORSATIX;
			else
				Logger.Warn("exit_rpc_loop returned FALSE");

			Logger.Diag(LoggingCategories.PROTOCOL, $"ExitRpcMode(exit): ModeHint IS {protocol.ModeHint:X8}");
			return success;
		}

		public static async Task<string> GetToolInfo(this ILorsatixProtocol protocol)
		{
			var response = await protocol.GenerallySpeaking("get_tool_info");
			return response.ResponseXml;
		}

		public static async Task<Dictionary<string, int>> QueryInterface(this ILorsatixProtocol protocol, string[] caps)
		{
			// Each capability becomes its own query_interface element, and all of them are joined
			// with newlines into one pred_rpc request.
			var queries = caps.Select(cc => QueryGen("query_interface", new Dictionary<string, string>
			{
				{"name", cc}
			}));

			var response = await protocol.ExecuteQuery(string.Join("\n", queries));
			var ret = new Dictionary<string, int>();

			// Every returned query_interface element needs name and version attributes, because a
			// missing one makes .Value throw. A non-numeric version is stored as -1, and a
			// repeated name makes Add throw.
			foreach (var ele in response.XDoc.XPathSelectElements("//query_interface").OfType<XElement>())
			{
				int val;
				if (!int.TryParse(ele.Attribute("version").Value, out val))
					val = -1;

				ret.Add(ele.Attribute("name").Value, val);
			}

			return ret;
		}

		public static async Task<string> GetFileList(this ILorsatixProtocol protocol, string startDirectory,
			string fileFilter = "")
		{
			// An empty filter is still sent, as filter="".
			var response = await protocol.GenerallySpeaking("file_list_directory", new Dictionary<string, string>
			{
				{"dir", startDirectory},
				{"filter", fileFilter},
				{"pub", "1"},
			});

			return response.ResponseXml;
		}

		public static async Task<uint> GetCrc(this ILorsatixProtocol protocol, string filePath)
		{
			var response = await protocol.GenerallySpeaking("file_crc32", new Dictionary<string, string>
			{
				{"file", filePath},
				{"pub", "1"}
			});

			if (response.Success)
			{
				// The first crc32 hex attribute has "0x" removed and is parsed as hexadecimal; for
				// example "0x1A2B" becomes "1A2B" and then 6699. A missing or blank attribute
				// throws instead.
				string hexValue = ((response.XDoc.XPathEvaluate("//crc32/@hex") as IEnumerable<object>)?.FirstOrDefault()
					as XAttribute)?.Value.Replace("0x", string.Empty);

				if (string.IsNullOrWhiteSpace(hexValue))
					throw new Exception("Bad xml in response, could not get crc for file " + filePath);

				return uint.Parse(hexValue, System.Globalization.NumberStyles.HexNumber);
			}

			// The context's own exception is preferred; otherwise the message includes the
			// response status, which may be null.
			throw response.Ex ?? new Exception("Crc failed with '" + response.ResponseStatus + "'");
		}


		/// <summary>
		/// Returns only the payload, so the caller cannot see the status; ReadFileExt returns the
		/// full context.
		/// </summary>
		public static async Task<byte[]> ReadFile(this ILorsatixProtocol protocol, string filePath,
			Action<int> progressCallback = null)
		{
			return (await protocol.GenerallySpeaking("file_export", new Dictionary<string, string>
			{
				{"file", filePath},
				{"pub", "1"}
			}, progress: progressCallback)).Binary;
		}

		public static async Task<XmlRpcContext> ReadFileExt(this ILorsatixProtocol protocol, string filePath,
			Action<int> progressCallback = null)
		{
			return await protocol.GenerallySpeaking("file_export", new Dictionary<string, string>
			{
				{"file", filePath},
				{"pub", "1"}
			}, progress: progressCallback);
		}

		public static async Task<bool> WriteFile(this ILorsatixProtocol protocol, string filePath, byte[] fileData,
			Action<int> progressCallback = null)
		{
			// Only the Success flag reaches the caller; WriteFileExt keeps the full context.
			return (await protocol.GenerallySpeaking("file_import", new Dictionary<string, string>
			{
				{"file", filePath},
				{"pub", "1"}
			}, fileData, progressCallback)).Success;
		}

		public static async Task<XmlRpcContext> WriteFileExt(this ILorsatixProtocol protocol, string filePath,
			byte[] fileData, Action<int> progressCallback = null)
		{
			return await protocol.GenerallySpeaking("file_import", new Dictionary<string, string>
			{
				{"file", filePath},
				{"pub", "1"}
			}, fileData, progressCallback);
		}

		public static async Task<XmlRpcContext> ImportCalUpdate(this ILorsatixProtocol protocol, byte[] fileData,
			Action<int> progressCallback = null)
		{
			// This is the only wrapper here that sets isLongWait to true.
			return await protocol.GenerallySpeaking("import_cal_update",
					new Dictionary<string, string>(), fileData, progressCallback, isLongWait: true
				); //no output file
		}

		//shortcut to file_delete
		public static async Task<XmlRpcContext> DeleteFileExt(this ILorsatixProtocol protocol, string filePath)
		{
			var options = new Dictionary<string, string>
			{
				["file"] = filePath,
				["pub"] = "1"
			};
			return await protocol.GenerallySpeaking("file_delete", options);
		}

		public static async Task<XmlRpcContext> ExportOriExt(this ILorsatixProtocol protocol, int exportIndex,
			Action<int> progressCallback = null)
		{
			return await protocol.GenerallySpeaking("export_ori", new Dictionary<string, string>
			{
				{"ctrl_idx", exportIndex.ToString()}
			}, progress: progressCallback);
		}

		public static async Task<XmlRpcContext> GetVehicleIdExt(this ILorsatixProtocol protocol,
			Action<int> progressCallback = null)
		{
			return await protocol.GenerallySpeaking("get_vehicle_id", progress: progressCallback);
		}

		public static async Task<byte[]> ExportTuning(this ILorsatixProtocol protocol, int? controlIndex,
			Action<int> progress)
		{
			var attribs = new Dictionary<string, string>();

			// Without a value the ctrl_idx attribute is left out entirely.
			if (controlIndex.HasValue)
				attribs.Add("ctrl_idx", controlIndex.ToString());

			var result = await protocol.GenerallySpeaking("export_tuning", attribs, progress: progress);
			return result.Binary;
		}

		public static async Task<XmlRpcContext> ImportFrgExt(this ILorsatixProtocol protocol, byte[] data,
			Action<int> progressCallback = null)
		{
			return await protocol.GenerallySpeaking("import_frg", new Dictionary<string, string>(), data,
					progressCallback);
		}
	}
}
