/*
 * Holds the state of one XML-RPC exchange: the request text, the raw response XML, the binary
 * payload, the progress callback and the long-wait flag, plus an internal read stream and
 * separator index. The response is parsed on the first XDoc access and cached. Success and
 * ResponseStatus both read the status attribute of pred_rpc_response from that parsed document.
 */
using System;
using System.Xml.Linq;
using System.Xml.XPath;
using Devices.Communication.Protocol;
using System.Linq;
using System.IO;

namespace Devices.Communication.Lorsatix.Toolkit
{
	public class XmlRpcContext : ToolkitResult
	{
		private string _Command;
		public string Command { get { return Throws(_Command); } set { _Command = value; } }

		private string _ResponseXml;
		public string ResponseXml { get { return Throws(_ResponseXml); } set { _ResponseXml = value; } }

		public bool Success
		{
			get
			{ 
				// Success needs both no stored exception and a status that equals "Success"
				// exactly, with matching case; a missing attribute gives false.
				return (Ex == null) && (
						XDoc.XPathEvaluate("//pred_rpc_response/@status") as System.Collections.Generic.IEnumerable<object>
						)?.FirstOrDefault() is XAttribute
						&& (((XAttribute)((XDoc.XPathEvaluate("//pred_rpc_response/@status") as System.Collections.Generic.IEnumerable<object>)?.FirstOrDefault())).Value == "Success");
			}
		}

		private XDocument _XDocument;
		/// <summary>
		/// The cached document is not rebuilt if ResponseXml changes after the first read. Blank
		/// XML yields an empty document, so Success is false and ResponseStatus is null.
		/// </summary>
		public XDocument XDoc => (_XDocument != null) ? _XDocument : (_XDocument = (String.IsNullOrWhiteSpace(ResponseXml) ? new XDocument() : XDocument.Parse(ResponseXml)));

		public string ResponseStatus => (
			XDoc.XPathEvaluate("//pred_rpc_response/@status") as System.Collections.Generic.IEnumerable<object>)
				?.FirstOrDefault() is XAttribute ? 
					((XAttribute)((XDoc.XPathEvaluate("//pred_rpc_response/@status") as System.Collections.Generic.IEnumerable<object>)?.FirstOrDefault())).Value
				:
					null;

		private byte[] _Binary;
		public byte[] Binary { get { return Throws(_Binary); } set { _Binary = value; } }

		internal MemoryStream ReadStream;
		internal int SeparatorIndex;

		/// <summary>
		/// Defaults to a no-op so callers can invoke it without a null check.
		/// </summary>
		public Action<int> OnProgress { get; set; } = _ => { };

		public bool IsLongWait { get; set; }
	}
}
