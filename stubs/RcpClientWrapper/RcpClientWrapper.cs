// Stand-in for the RCP client wrapper COM interop (RcpClientWrapper8Lib.dll, registered on Windows):
// own code written from the callers in this repository; not the vendor's code. It reaches the stand-in server's
// remote file access over HTTP (/rcp/ on the server's HTTP port, Basic auth with the administrator's credentials).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Type library holder of the RCP client wrapper: the class id that AppCore looks up.
/// </summary>
public static class RcpClientWrapperLib
{
    public static readonly Guid CLSID = new Guid("6C2D3B1E-52F4-4E9A-9B0E-6A3C1F2E8D41");
}

namespace RcpClientWrapperImport
{
    /// <summary>
    /// Log levels the wrapper reports with.
    /// </summary>
    public enum LogLevel
    {
        DebugPriority,
        ErrorPriority,
        LowPriority,
        NormalPriority
    }

    /// <summary>
    /// Receives the wrapper's log messages.
    /// </summary>
    public interface ILogCallback
    {
        void WriteLog(LogLevel level, string msg);
    }

    public interface IRcpClientWrapper8
    {
        void SetLogCallback(ILogCallback logCallback);

        bool Connect(string host, ushort port, bool useTls, string user, string password, string version);

        void Disconnect();

        bool ReadFileContent(string path, ref string content);

        bool WriteFileContent(string path, string content);

        bool WriteBinaryFileContent(string path, string base64Content);

        bool CheckFolder(string path);

        bool CreateFolder(string path);

        bool WriteDirectoryService(string path, string domain, bool enabled, string host, bool useTls, string backupHost,
                                   string user, string password, string domainName, bool useDomainName, string userFilter, string groupFilter);
    }

    [ComVisible(true)]
    [Guid("6C2D3B1E-52F4-4E9A-9B0E-6A3C1F2E8D41")]
    public class RcpClientWrapper8 : IRcpClientWrapper8
    {
        private ILogCallback m_logCallback;
        private string m_baseUrl;
        private string m_auth;

        public void SetLogCallback(ILogCallback logCallback)
        {
            m_logCallback = logCallback;
        }

        /// <summary>
        /// Path of the library that serves the wrapper.
        /// </summary>
        public void GetMyName(ref string path)
        {
            path = typeof(RcpClientWrapper8).Assembly.Location;
            m_logCallback?.WriteLog(LogLevel.DebugPriority, "GetMyName: " + path);
        }

        /// <summary>
        /// Opens the session: the server checks the administrator's credentials; the version is the one the
        /// client speaks (the caller passes the server's version).
        /// </summary>
        public bool Connect(string host, ushort port, bool useTls, string user, string password, string version)
        {
            m_baseUrl = "http" + (useTls ? "s" : "") + "://" + host + ":" + port + "/rcp/";
            m_auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            if (Send("GET", "connect", null, "&version=" + Uri.EscapeDataString(version ?? ""), null, out _))
            {
                return true;
            }
            m_baseUrl = null;
            return false;
        }

        public void Disconnect()
        {
            m_baseUrl = null;
            m_auth = null;
        }

        public bool ReadFileContent(string path, ref string content)
        {
            if (!Send("GET", "read", path, "", null, out byte[] data))
            {
                return false;
            }
            content = Encoding.UTF8.GetString(data);
            return true;
        }

        public bool WriteFileContent(string path, string content)
        {
            return Send("POST", "write", path, "", Encoding.UTF8.GetBytes(content ?? ""), out _);
        }

        public bool WriteBinaryFileContent(string path, string base64Content)
        {
            byte[] data;
            try
            {
                data = Convert.FromBase64String(base64Content ?? "");
            }
            catch (FormatException e)
            {
                m_logCallback?.WriteLog(LogLevel.ErrorPriority, "WriteBinaryFileContent " + path + ": " + e.Message);
                return false;
            }
            return Send("POST", "write", path, "", data, out _);
        }

        public bool CheckFolder(string path)
        {
            return Send("GET", "checkfolder", path, "", null, out _);
        }

        public bool CreateFolder(string path)
        {
            return Send("POST", "createfolder", path, "", new byte[0], out _);
        }

        /// <summary>
        /// Writes the domain's directory service section ("[domain]" followed by "Name=value" lines) into the file,
        /// replacing that domain's earlier section and keeping the others.
        /// </summary>
        public bool WriteDirectoryService(string path, string domain, bool enabled, string host, bool useTls, string backupHost,
                                          string user, string password, string domainName, bool useDomainName, string userFilter, string groupFilter)
        {
            string old = "";
            if (!ReadFileContent(path, ref old))
            {
                old = "";
            }
            var lines = new List<string>();
            bool skip = false;
            foreach (string line in old.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("["))
                {
                    skip = line.Equals("[" + domain + "]", StringComparison.OrdinalIgnoreCase);
                }
                if (!skip)
                {
                    lines.Add(line);
                }
            }
            lines.Add("[" + domain + "]");
            lines.Add("Enabled=" + (enabled ? 1 : 0));
            lines.Add("Host=" + host);
            lines.Add("UseTLS=" + (useTls ? 1 : 0));
            lines.Add("BackupHost=" + backupHost);
            lines.Add("Username=" + user);
            lines.Add("Password=" + password);
            lines.Add("DomainName=" + domainName);
            lines.Add("UseDomainName=" + (useDomainName ? 1 : 0));
            lines.Add("UserFilter=" + userFilter);
            lines.Add("GroupFilter=" + groupFilter);
            return WriteFileContent(path, string.Join("\r\n", lines) + "\r\n");
        }

        private bool Send(string method, string op, string path, string extraQuery, byte[] body, out byte[] reply)
        {
            reply = null;
            if (m_baseUrl == null)
            {
                m_logCallback?.WriteLog(LogLevel.ErrorPriority, op + ": not connected");
                return false;
            }
            string url = m_baseUrl + "?op=" + op + (path == null ? "" : "&path=" + Uri.EscapeDataString(path)) + extraQuery;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.Headers[HttpRequestHeader.Authorization] = m_auth;
                if (body != null)
                {
                    request.ContentType = "application/octet-stream";
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var data = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(data);
                    reply = data.ToArray();
                }
                m_logCallback?.WriteLog(LogLevel.DebugPriority, op + " " + path + ": done");
                return true;
            }
            catch (WebException e)
            {
                m_logCallback?.WriteLog(LogLevel.ErrorPriority, op + " " + path + ": " + e.Message);
                return false;
            }
        }
    }
}
