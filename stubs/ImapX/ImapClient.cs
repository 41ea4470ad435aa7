// Stand-in for ImapX.ImapClient, Capability, ClientBehavior and LogCallback of the ImapX fork:
// own code written from the callers in this repository; not the vendor's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using ImapX.Authentication;
using ImapX.Collections;
using ImapX.Enums;
using ImapX.Parsing;
using Zaltavex.ZaltavexUtils.Log;

namespace ImapX
{
    public delegate void LogCallback(LogLevel level, string msg);

    /// <summary>The server's CAPABILITY words.</summary>
    public class Capability
    {
        internal Capability(IEnumerable<string> words)
        {
            All = words.ToArray();
            AuthenticationMechanisms = All.Where(w => w.StartsWith("AUTH=", StringComparison.OrdinalIgnoreCase))
                .Select(w => w.Substring(5).ToUpperInvariant()).ToArray();
        }

        public string[] All { get; }

        public string[] AuthenticationMechanisms { get; }

        public bool Acl => Has("ACL");

        /// <summary>Kerio Connect: X-KERIO.</summary>
        public bool Kerio => Has("X-KERIO");

        /// <summary>ZaltaVex server: X-ZALTAVEX-SERVER.</summary>
        public bool ZaltaVex => Has("X-ZALTAVEX-SERVER");

        private bool Has(string word)
        {
            return All.Any(w => w.Equals(word, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ClientBehavior
    {
        private readonly ImapClient m_client;

        internal ClientBehavior(ImapClient client)
        {
            m_client = client;
        }

        /// <summary>
        /// ListFolders reads the whole tree with one LIST "" "*" whatever this is set to. ImapX in
        /// Lazy mode instead lists each level of subfolders only when it is first read.
        /// </summary>
        public FolderTreeBrowseMode FolderTreeBrowseMode { get; set; } = FolderTreeBrowseMode.List;

        public MessageFetchMode MessageFetchMode { get; set; } = MessageFetchMode.Basic;

        public string[] RequestedHeaders { get; set; }

        public bool AutoPopulateFolderMessages { get; set; }

        /// <summary>Reading BodyParts or Attachments of a message fetches its body when it is not there yet.</summary>
        public bool AutoDownloadBodyOnAccess { get; set; } = true;

        /// <summary>Open folders read-only (EXAMINE) instead of SELECT.</summary>
        public bool ExamineFolders { get; set; } = true;

        public bool AutoGenerateMissingBody { get; set; }

        /// <summary>Hierarchy delimiter the server gives in LIST (asked with LIST "" "" when not yet known).</summary>
        public char FolderDelimeter => m_client.Delimiter;
    }

    /// <summary>Line-based IMAP4rev1 client over TCP with optional TLS; command tags are IMAPX&lt;n&gt;.</summary>
    public class ImapClient
    {
        private static readonly Regex s_literal = new Regex(@"\{(\d+)\+?\}$");
        private readonly object m_lock = new object();
        private readonly SslProtocols m_sslProtocols;
        private TcpClient m_tcp;
        private Stream m_stream;
        private readonly byte[] m_buffer = new byte[65536];
        private int m_bufferPos;
        private int m_bufferLen;
        private int m_tag;
        private DateTime m_lastCommand = DateTime.UtcNow;
        private CommonFolderCollection m_folders;
        private char m_delimiter;
        private Capability m_capabilities = new Capability(new string[0]);

        public ImapClient(string host, int port, SslProtocols sslProtocol, bool validateServerCertificate)
        {
            Host = host;
            Port = port;
            m_sslProtocols = sslProtocol;
            ValidateServerCertificate = validateServerCertificate;
            UseSsl = true;
            Behavior = new ClientBehavior(this);
        }

        public LogCallback LogCb { get; set; }

        public bool UseSsl { get; set; }

        public ClientBehavior Behavior { get; }

        public string Host { get; }

        public int Port { get; }

        public bool ValidateServerCertificate { get; }

        public bool IsConnected => m_tcp != null && m_tcp.Connected && m_stream != null;

        public bool IsAuthenticated { get; private set; }

        public Capability Capabilities => m_capabilities;

        public ImapCredentials Credentials { get; set; }

        /// <summary>The folder tree, listed on first use after login.</summary>
        public CommonFolderCollection Folders
        {
            get
            {
                if (m_folders == null && IsConnected)
                {
                    m_folders = ListFolders();
                }
                return m_folders ?? new CommonFolderCollection(this);
            }
        }

        internal Folder SelectedFolder { get; set; }

        internal char Delimiter
        {
            get
            {
                if (m_delimiter == '\0' && IsConnected && IsAuthenticated)
                {
                    Execute(r => TakeDelimiter(r), out _, "LIST \"\" \"\"");
                }
                return m_delimiter == '\0' ? '/' : m_delimiter;
            }
        }

        /// <summary>Connects (TLS when UseSsl), reads the greeting and the capabilities. timeout in milliseconds.</summary>
        public bool Connect(int timeout)
        {
            Disconnect();
            try
            {
                m_tcp = new TcpClient();
                var pending = m_tcp.ConnectAsync(Host, Port);
                if (timeout > 0 ? !pending.Wait(timeout) : !pending.Wait(-1))
                {
                    throw new TimeoutException($"no connection to {Host}:{Port} within {timeout} ms");
                }
                Stream stream = m_tcp.GetStream();
                if (timeout > 0)
                {
                    m_tcp.ReceiveTimeout = timeout;
                    m_tcp.SendTimeout = timeout;
                }
                if (UseSsl)
                {
                    var ssl = new SslStream(stream, false, (s, cert, chain, errors) => !ValidateServerCertificate || errors == SslPolicyErrors.None);
                    ssl.AuthenticateAsClient(Host, null, m_sslProtocols, false);
                    stream = ssl;
                }
                m_stream = stream;
                m_bufferPos = m_bufferLen = 0;
                var greeting = ReadResponse();
                Log(LogLevel.Verbose, "S: " + greeting.Line);
                if (greeting.Tag != "*" || greeting.Kind == "BYE")
                {
                    throw new IOException("server refused the connection: " + greeting.Line);
                }
                IsAuthenticated = greeting.Kind == "PREAUTH";
                return RefreshCapabilities();
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, $"Connect to {Host}:{Port} failed: {e.Message}");
                Disconnect();
                return false;
            }
        }

        public void Disconnect()
        {
            try
            {
                m_stream?.Dispose();
                m_tcp?.Close();
            }
            catch (Exception)
            {
            }
            m_stream = null;
            m_tcp = null;
            IsAuthenticated = false;
            SelectedFolder = null;
            m_folders = null;
        }

        /// <summary>Sends Credentials.ToCommand with the credentials as processor; true on the tagged OK.</summary>
        public bool Login()
        {
            if (Credentials == null || !IsConnected)
            {
                return false;
            }
            if (!Credentials.IsSupported(Capabilities))
            {
                Log(LogLevel.Error, "Login method not supported by the server: " + string.Join(" ", Capabilities.All));
                return false;
            }
            IList<string> data = new List<string>();
            IsAuthenticated = SendAndReceive(Credentials.ToCommand(Capabilities), ref data, Credentials);
            m_folders = null;
            SelectedFolder = null;
            m_delimiter = '\0';
            if (IsAuthenticated)
            {
                RefreshCapabilities();
            }
            return IsAuthenticated;
        }

        public bool Logout()
        {
            bool result = IsConnected && Execute(null, out _, "LOGOUT");
            IsAuthenticated = false;
            SelectedFolder = null;
            return result;
        }

        /// <summary>
        /// Sends one command and hands every response line (untagged, "+ ..." continuations, literal lines and the
        /// tagged line) to processor and to data. A continuation is answered with processor.AppendCommandData when
        /// TwoWayProcessing is set, else with an empty line. True on the tagged OK.
        /// </summary>
        public bool SendAndReceive(string command, ref IList<string> data, CommandProcessor processor)
        {
            if (data == null)
            {
                data = new List<string>();
            }
            var lines = data;
            string status;
            bool ok = Run(new object[] { command }, r =>
            {
                foreach (var line in r.Lines)
                {
                    lines.Add(line);
                    processor?.ProcessCommandResult(line);
                }
                if (r.Tag == "+")
                {
                    return processor != null && processor.TwoWayProcessing ? processor.AppendCommandData(r.Line) : new byte[] { 13, 10 };
                }
                return null;
            }, out status);
            return ok;
        }

        /// <summary>Keeps the connection open: a NOOP when nothing was sent for timeout. True when a NOOP was sent and answered OK.</summary>
        public bool CheckIdle(TimeSpan timeout)
        {
            if (!IsConnected)
            {
                throw new SocketException(10057);
            }
            if (DateTime.UtcNow - m_lastCommand < timeout)
            {
                return false;
            }
            return Execute(null, out _, "NOOP");
        }

        // ---------------------------------------------------------------- internals

        internal static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>Runs a command made of text and byte[] literals; untagged answers go to onUntagged. True on OK.</summary>
        internal bool Execute(Action<Response> onUntagged, out string status, params object[] parts)
        {
            return Run(parts, r =>
            {
                if (r.Tag == "*")
                {
                    onUntagged?.Invoke(r);
                }
                return r.Tag == "+" ? new byte[] { 13, 10 } : null;
            }, out status);
        }

        private bool Run(object[] parts, Func<Response, byte[]> onResponse, out string status)
        {
            lock (m_lock)
            {
                status = "NO not connected";
                if (!IsConnected)
                {
                    Log(LogLevel.Error, "Not connected; command not sent: " + Shown(parts[0] as string));
                    return false;
                }
                string tag = "IMAPX" + (++m_tag);
                m_lastCommand = DateTime.UtcNow;
                try
                {
                    Log(LogLevel.Verbose, "C: " + tag + " " + Shown(parts[0] as string));
                    var text = new StringBuilder(tag + " ");
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (parts[i] is byte[] literal)
                        {
                            Write(Encoding.UTF8.GetBytes(text + "{" + literal.Length + "}\r\n"));
                            text.Clear();
                            if (!AwaitContinuation(tag, onResponse, out status))
                            {
                                return false;
                            }
                            Write(literal);
                        }
                        else
                        {
                            text.Append(parts[i]);
                        }
                    }
                    Write(Encoding.UTF8.GetBytes(text + "\r\n"));
                    while (true)
                    {
                        var response = ReadResponse();
                        if (response.Tag == tag)
                        {
                            onResponse(response);
                            return Finish(response, tag, out status);
                        }
                        Common(response);
                        var answer = onResponse(response);
                        if (answer != null)
                        {
                            Write(answer);
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    status = "NO " + e.Message;
                    Log(LogLevel.Error, $"Connection to {Host}:{Port} lost: {e.Message}");
                    Disconnect();
                    return false;
                }
            }
        }

        private bool AwaitContinuation(string tag, Func<Response, byte[]> onResponse, out string status)
        {
            status = null;
            while (true)
            {
                var response = ReadResponse();
                if (response.Tag == "+")
                {
                    return true;
                }
                if (response.Tag == tag)
                {
                    onResponse(response);
                    Finish(response, tag, out status);
                    return false;
                }
                Common(response);
                onResponse(response);
            }
        }

        private bool Finish(Response response, string tag, out string status)
        {
            status = response.Line.Substring(tag.Length).Trim();
            bool ok = status.StartsWith("OK", StringComparison.OrdinalIgnoreCase);
            Log(ok ? LogLevel.Verbose : LogLevel.Warning, "S: " + response.Line);
            return ok;
        }

        /// <summary>Untagged data every command may carry: EXISTS of the selected folder, BYE.</summary>
        private void Common(Response response)
        {
            if (response.Tag != "*")
            {
                return;
            }
            if (response.Kind == "EXISTS" && SelectedFolder != null)
            {
                SelectedFolder.ExistsValue = response.Number;
            }
            else if (response.Kind == "BYE")
            {
                Log(LogLevel.Verbose, "S: " + response.Line);
            }
        }

        private bool RefreshCapabilities()
        {
            var words = new List<string>();
            bool ok = Execute(r =>
            {
                if (r.Kind == "CAPABILITY")
                {
                    words.AddRange(r.Line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(2));
                }
            }, out _, "CAPABILITY");
            if (ok)
            {
                m_capabilities = new Capability(words);
            }
            return ok;
        }

        private CommonFolderCollection ListFolders()
        {
            var listed = new List<KeyValuePair<string, List<string>>>();
            bool ok = Execute(r =>
            {
                if (r.Kind == "LIST")
                {
                    var tokens = r.Tokens(2);
                    TakeDelimiter(r);
                    if (tokens.Count >= 3 && tokens[0] is List<object> flags)
                    {
                        string path = Response.AsText(tokens[2]);
                        if (!string.IsNullOrEmpty(path))
                        {
                            listed.Add(new KeyValuePair<string, List<string>>(path, flags.Select(Response.AsText).ToList()));
                        }
                    }
                }
            }, out _, "LIST \"\" \"*\"");
            if (!ok)
            {
                return null;
            }
            var folders = new CommonFolderCollection(this);
            folders.Build(listed, Delimiter);
            return folders;
        }

        private void TakeDelimiter(Response r)
        {
            if (r.Kind != "LIST")
            {
                return;
            }
            var tokens = r.Tokens(2);
            string delimiter = tokens.Count >= 2 ? Response.AsText(tokens[1]) : null;
            if (m_delimiter == '\0' && !string.IsNullOrEmpty(delimiter) && delimiter != "NIL")
            {
                m_delimiter = delimiter[0];
            }
        }

        private string Shown(string command)
        {
            if (command == null)
            {
                return string.Empty;
            }
            string first = command.Split(' ')[0].ToUpperInvariant();
            return first == "AUTHENTICATE" || first == "LOGIN" ? first + " ***" : command;
        }

        internal void Log(LogLevel level, string message)
        {
            try
            {
                LogCb?.Invoke(level, message);
            }
            catch (Exception)
            {
            }
        }

        private void Write(byte[] bytes)
        {
            m_stream.Write(bytes, 0, bytes.Length);
            m_stream.Flush();
        }

        private Response ReadResponse()
        {
            var response = new Response();
            string line = ReadLine();
            response.Lines.Add(line);
            while (true)
            {
                var match = s_literal.Match(line);
                if (!match.Success)
                {
                    response.Parts.Add(line);
                    return response;
                }
                response.Parts.Add(line.Substring(0, match.Index));
                var literal = ReadBytes(int.Parse(match.Groups[1].Value));
                response.Parts.Add(literal);
                string literalText = Encoding.UTF8.GetString(literal);
                if (literalText.EndsWith("\r\n"))
                {
                    literalText = literalText.Substring(0, literalText.Length - 2);
                }
                if (literal.Length > 0)
                {
                    response.Lines.AddRange(literalText.Split(new[] { "\r\n" }, StringSplitOptions.None));
                }
                line = ReadLine();
                response.Lines.Add(line);
            }
        }

        private string ReadLine()
        {
            var bytes = new MemoryStream();
            while (true)
            {
                if (m_bufferPos >= m_bufferLen)
                {
                    Fill();
                }
                int lf = Array.IndexOf(m_buffer, (byte)'\n', m_bufferPos, m_bufferLen - m_bufferPos);
                int end = lf < 0 ? m_bufferLen : lf;
                bytes.Write(m_buffer, m_bufferPos, end - m_bufferPos);
                m_bufferPos = lf < 0 ? m_bufferLen : lf + 1;
                if (lf >= 0)
                {
                    string line = Encoding.UTF8.GetString(bytes.ToArray());
                    return line.EndsWith("\r") ? line.Substring(0, line.Length - 1) : line;
                }
            }
        }

        private byte[] ReadBytes(int count)
        {
            var result = new byte[count];
            int done = 0;
            while (done < count)
            {
                if (m_bufferPos >= m_bufferLen)
                {
                    Fill();
                }
                int take = Math.Min(count - done, m_bufferLen - m_bufferPos);
                Buffer.BlockCopy(m_buffer, m_bufferPos, result, done, take);
                m_bufferPos += take;
                done += take;
            }
            return result;
        }

        private void Fill()
        {
            m_bufferPos = 0;
            m_bufferLen = m_stream.Read(m_buffer, 0, m_buffer.Length);
            if (m_bufferLen <= 0)
            {
                m_bufferLen = 0;
                throw new IOException("connection closed by the server");
            }
        }
    }
}
