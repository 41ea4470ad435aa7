using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.HTTP;
using Zaltavex.ExchangeMigratorLib.Eas;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;

namespace Zaltavex.ExchangeMigratorLib.Groupware
{
	/// <summary>
	/// Talks to the server by XML-RPC under /rpc/. The "connection" is the object handle returned
	/// by Create, and later calls are addressed to it as "handle-&gt;Method".
	/// </summary>
	public abstract class ZaltaVexCom
	{
		#region Protected class definition
		protected class CompareStringInsensitive : IEqualityComparer<string>
		{
			/// <summary>
			/// Comparison strings case insensitive
			/// </summary>
			/// <param name="x">first string</param>
			/// <param name="y">second string</param>
			/// <returns>true for equal strings, otherwise false</returns>
			public bool Equals(string x, string y)
			{
				return x.Equals(y, StringComparison.InvariantCultureIgnoreCase);
			}

			/// <summary>
			/// Generates HashCode for string
			/// </summary>
			/// <param name="obj">input string</param>
			/// <returns>HashCode</returns>
			public int GetHashCode(string obj)
			{
				// Hashing the lowercased string keeps hash codes consistent with the ignore-case
				// equality above. Both methods throw on null.
				return obj.ToLowerInvariant().GetHashCode();
			}
		}
		#endregion

		#region public properties
		/// <summary>
		/// Gets value indicating whether a connection has been created
		/// </summary>
		public bool IsConnected
		{
			get
			{
				// True once Create has returned a handle; the handle is never checked again.
				return m_connection != null;
			}
		}
		/// <summary>
		/// Gets value representing the recently returned error code
		/// </summary>
		public int LastError
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the server's text of the error that <see cref="GetLastError"/> read last
		/// </summary>
		public string LastErrorMessage
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets or sets the <see cref="IpmItemBase"/> object that this get associated to in purpose of ability to propagate exceptions.
		/// </summary>
		public IpmItemBase IpmItem
		{
			get; set;
		}
		#endregion

		#region Protected attributes
		protected string m_sid; // session ID received after login
		protected object m_comObjHandle;
		protected Type m_comAppType;
		protected LoginCredentials m_credentials;
		protected string m_connection;
		protected string m_comToken;
		protected string m_comTokenHandle;
		protected bool m_fullAddress;
		protected HashSet<string> m_readOnlyProperties = new HashSet<string>(new CompareStringInsensitive());
		#endregion

		#region Private attributes
		/* HTTPS COMMUNICATION */
		/* this object is used for communication with IW server RPC */
		private Logger.Helper m_log;
		private HttpClient m_httpClient;
		/// <summary>
		/// Takes the first &lt;value&gt;...&lt;/value&gt; in the reply, spanning lines, and needs
		/// at least one character before and after it. Example:
		/// "&lt;r&gt;&lt;value&gt;abc&lt;/value&gt;&lt;/r&gt;" gives "abc".
		/// </summary>
		private static Regex RgxValueParser = new Regex("^.+?<value>(?<VALUE>.*?)</value>.+?$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
		#endregion

		#region Constructors
		public ZaltaVexCom(LoginCredentials credentials)
		{
			m_credentials = credentials;
			m_log = new Logger.Helper("ZaltaVexCom-" + m_credentials.Hostname);

			m_log.WriteLog(LogLevel.Info, "Creating COM " + credentials.Username);

			// The handler supplies these credentials when the server challenges a request.
			var handler = new HttpClientHandler { Credentials = new NetworkCredential(m_credentials.Username, m_credentials.Password) };

			var portApp = credentials.HttpPort == 443 ? "" : string.Format(":{0}", credentials.HttpPort);
			var useTls = credentials.HttpUseTls ? "s" : "";

			// The trailing slash lets relative request paths resolve under /rpc/.
			m_httpClient = new HttpClient(handler) { BaseAddress = new Uri("http" + useTls + "://" + credentials.Hostname + portApp + "/rpc/") };
		}
		#endregion

		#region Protected methods
		/// <summary>
		/// Sets <paramref name="value"/> to <paramref name="name"/> in current ZaltaVex account if the property name has not been set yet
		/// </summary>
		/// <param name="alreadySetProperties">reference of a set of already set properties (prevents the same property to be set twice for one instance)</param>
		/// <param name="name">property name to be set</param>
		/// <param name="value">value to be set</param>
		/// <returns>true if the property was set successfuly, false otherwise</returns>
		protected bool SetProperty(ref HashSet<string> alreadySetProperties, string name, string value)
		{
			// The name is recorded before the call, so a failed set is not retried through the
			// same set. How names compare depends on the comparer the caller built the set with.
			if (alreadySetProperties.Contains(name))
			{
				// we already set this property, do not set it again
				return false;
			}
			alreadySetProperties.Add(name);

			// The real value is sent to the server; only the logged copy is masked.
			var ret = BoolResult(MethodInvoker("SetProperty", new[] { name, value }));
			if (name.Equals("U_Password", StringComparison.OrdinalIgnoreCase))
			{
				value = "***"; // hide user password in log
			}

			m_log.WriteLog(ret ? LogLevel.Info : LogLevel.Error, (ret ? "Successfuly set" : "Error setting") + " property " + name + " = " + value);
			return ret;
		}

		/// <summary>
		/// Sets all unset properties from <paramref name="allProperties"/> to the current ZaltaVex account
		/// </summary>
		/// <param name="propertiesToSkip">reference of a set of already set properties (prevents the same ones to be set twice for one instance)</param>
		/// <param name="allProperties">All account properties to be considered to be set</param>
		protected void SaveTheOtherProperties(ref HashSet<string> propertiesToSkip, Dictionary<string, string> allProperties)
		{
			foreach (var item in allProperties)
			{
				// Read-only names are matched ignoring case.
				if (!propertiesToSkip.Contains(item.Key) && !m_readOnlyProperties.Contains(item.Key))
				{
					SetProperty(ref propertiesToSkip, item.Key, item.Value);
				}
			}
		}

		/// <summary>
		/// Create COM connection and remembers its handle
		/// </summary>
		/// <param name="comObject">COM object to create connection with</param>
		/// <returns>true if connection was established successfully, false othervise</returns>
		protected bool CreateComConnection(string comObject)
		{
			m_log.WriteLog(LogLevel.Info, "Creating direct object " + comObject);

			// A null reply leaves no connection, and every later MethodInvoker call returns null.
			m_connection = SendRpc("0->Create", new[] { comObject });
			return m_connection != null;
		}

		/// <summary>
		/// Invokes method on remembered connection
		/// </summary>
		/// <param name="methodName">method name</param>
		/// <param name="parameters">array of parameters</param>
		/// <returns></returns>
		protected string MethodInvoker(string methodName, params string[] parameters)
		{
			m_log.WriteLog(LogLevel.Info, "Invoking method " + methodName);
			// Cleared on every call so an earlier error is not reported for this one.
			LastError = 0; // clear error
			LastErrorMessage = string.Empty;

			if (string.IsNullOrEmpty(m_connection))
			{
				m_log.WriteLog(LogLevel.Error, "Connection is NULL!");
				return null;
			}

			var method = m_connection + "->" + methodName;
			var ret = SendRpc(method, parameters);
			var err = string.IsNullOrEmpty(ret) || ret.Equals("False", StringComparison.OrdinalIgnoreCase) || ret.Equals("0") || ret.Equals("MA=="); // in case of bool response false, 0 response or false (as base64 0)

			if (err && parameters != null && parameters.Length > 0 && !parameters[0].Equals("GetLastError")) // check for error code (if we didn't call GetLastError and saw that there is error, because we don't want to enter infinity loop)
			{
				ReadLastError();
				m_log.WriteLog(LogLevel.Info, "IW response: " + ret + ". Last error: " + LastError + ":" + LastErrorMessage);
			}
			return ret;
		}

		/// <summary>
		/// Invokes method on RPC
		/// </summary>
		/// <param name="parameters">array of parameters (1st index is method name, other ones are method arguments)</param>
		/// <returns>value returned form RPC sendRpc or "0" if method was not called due a missing parameters</returns>
		protected string MethodInvokerBase64(params string[] parameters)
		{
			// "0" is read as false by BoolResult.
			if (parameters == null || parameters.Length == 0)
			{
				m_log.WriteLog(LogLevel.Error, "Method not invoked. Missing parameters");
				return "0";
			}
			m_log.WriteLog(LogLevel.Info, "Invoking method " + parameters[0]);

			var base64Parameters = new string[parameters.Length];
			// The function name goes through as is. Each argument is sent as base64 of its UTF-8
			// bytes, and null is sent as empty. Example: "ab" becomes "YWI=".
			base64Parameters[0] = parameters[0];
			for (var index = 1; index < parameters.Length; index++)
			{
				base64Parameters[index] = Convert.ToBase64String(Encoding.UTF8.GetBytes(parameters[index] ?? string.Empty));
			}

			var base64Result = MethodInvoker("FunctionCallBase64", base64Parameters);

			string decodedResult;

			// A null or empty reply is returned unchanged. A reply that is not valid base64 gives
			// null.
			if (!string.IsNullOrEmpty(base64Result))
			{
				m_log.WriteLog(LogLevel.Info, base64Result);

				try
				{
					decodedResult = Encoding.UTF8.GetString(Convert.FromBase64String(base64Result));
				}
				catch (Exception ex)
				{
					m_log.WriteLog(LogLevel.Error, string.Format("Communication with server failed {0}, server returned {1}", ex.Message, base64Result));
					decodedResult = null;
				}
			}
			else
			{
				return base64Result;
			}
			return decodedResult;
		}
		#endregion

		#region Private methods
		private string GetRpcValue(string value)
		{
			string ret = null;
			m_log.WriteLog(LogLevel.Info, "Server response: " + value);
			// With no <value> element the result is null, which callers treat as failure.
			var match = RgxValueParser.Match(value);
			if (match.Success)
			{
				ret = match.Groups["VALUE"].Value;
			}
			return ret;
		}

		/// <summary>
		/// Opens and closes must stay paired: methodCall &gt; params &gt; param &gt; value, one
		/// param per argument.
		/// </summary>
		private string PrepareXmlRpc(string methodName, params string[] parameters)
		{
			var writer = new IwXmlWriter();

			writer.OpenElement("methodCall");
			writer.AddElement("methodName", methodName);
			writer.OpenElement("params");
			if (parameters != null)
			{
				foreach (var param in parameters)
				{
					writer.OpenElement("param");
					writer.AddElement("value", XmlEscapeParameter(param));
					writer.CloseElement();
				}
			}
			writer.CloseElement();
			writer.CloseElement();

			return writer.GetText();
		}

		/// <summary>
		/// "&amp;" is replaced first so the entities added by the later replacements are not
		/// escaped again. Example: "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c". Null and empty
		/// pass through.
		/// </summary>
		private string XmlEscapeParameter(string parameter)
		{
			string xmlEscaped = parameter;
			if (!string.IsNullOrEmpty(xmlEscaped))
			{
				xmlEscaped = xmlEscaped.Replace("&", "&amp;")
				              .Replace("'", "&apos;")
				              .Replace("<", "&lt;")
				              .Replace(">", "&gt;")
				              .Replace("\"", "&quot;");
			}
			return xmlEscaped;
		}

		/// <summary>
		/// Sends RPC request using https
		/// </summary>
		/// <param name="methodName">name of the method</param>
		/// <param name="parameters">method arguments</param>
		/// <returns>method result or NULL in case of error</returns>
		private string SendRpc(string methodName, params string[] parameters)
		{
			m_log.WriteLog(LogLevel.Info, "Sending RPC " + methodName + "(" + (parameters != null && parameters.Length > 0 ? parameters[0] : string.Empty) + ")");
			try
			{
				var handler = new HttpRequestResponseHandler(m_httpClient);
				var request = handler.InitRequest("text/xml", PrepareXmlRpc(methodName, parameters), "application/json-rpc", "");
				var result = handler.ProcessRequestAndGetResponse(request, content => content.ReadAsStringAsync());
				return GetRpcValue(result);
			}
			catch (Exception ex)
			{
				// Lets the associated item react to a socket failure. Every exception ends here
				// and the method returns null.
				if (IpmItem != null)
				{
					IpmItem.CheckSocketException(ex);
				}
				m_log.WriteLog(LogLevel.Error, ex.ToString());
			}
			return null;
		}
		#endregion

		#region Misc operations
        /// <summary>
        /// Asks the server for the last error ("code:text"); returns the code (callers parse it as a number), keeps the
        /// text in <see cref="LastErrorMessage"/>.
        /// </summary>
        public string GetLastError()
        {
            ReadLastError();
            return LastError.ToString();
        }

        private void ReadLastError()
        {
            // Passing "GetLastError" as the first argument is what stops MethodInvoker from
            // calling back into this method.
            var lastError = MethodInvoker("FunctionCall", "GetLastError", m_sid, "", "", "");
            LastError = -1; // unknown error
            LastErrorMessage = lastError ?? string.Empty;
            if (string.IsNullOrEmpty(lastError))
            {
                LastError = lastError == null ? -1 : 0; // an empty reply is no error; no reply leaves it unknown
                return; // some method sometimes returns even when there is no error, and this seems not to be an error at all
            }
            // Examples: "12:Bad" gives 12 and "Bad"; "7" gives 7 and ""; "x:y" gives -1 and keeps
            // "x:y" as the message.
            int pos = lastError.IndexOf(':');
            if (int.TryParse(pos <= 0 ? lastError : lastError.Substring(0, pos), out var code))
            {
                LastError = code;
                LastErrorMessage = pos <= 0 ? string.Empty : lastError.Substring(pos + 1);
            }
        }

		public static bool BoolResult(string resultStr)
		{
			// Matches exactly "True", "1" or "MQ==" (base64 of "1"), case-sensitive.
			return !string.IsNullOrEmpty(resultStr) && (resultStr.Equals("True") || resultStr.Equals("1") || resultStr.Equals("MQ=="));
		}
		#endregion
	}
}
