// Stand-in for the HTTP side of the servers the migration talks to (ZaltaVex, Kerio Connect, Office 365): own code
// written from the callers in this repository; not the vendor's code. A small HTTP/1.1 listener; handlers are
// registered per path prefix.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StandInServer
{
    public sealed class HttpRequest
    {
        public string Method;
        public string Path;
        public string Query;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body;

        public string BodyText => Encoding.UTF8.GetString(Body);

        public string Header(string name) => Headers.TryGetValue(name, out string value) ? value : null;
    }

    public sealed class HttpResponse
    {
        public int Status = 200;
        public string ContentType = "text/plain; charset=utf-8";
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        public static HttpResponse Text(int status, string text, string contentType = "text/plain; charset=utf-8")
        {
            return new HttpResponse { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text ?? "") };
        }
    }

    public sealed class HttpServer
    {
        private readonly List<KeyValuePair<string, Func<HttpRequest, HttpResponse>>> m_handlers = new List<KeyValuePair<string, Func<HttpRequest, HttpResponse>>>();

        /// <summary>Registers a handler for every path starting with the prefix; the longest prefix wins, none gives 404.</summary>
        public void Map(string pathPrefix, Func<HttpRequest, HttpResponse> handler)
        {
            lock (m_handlers)
            {
                m_handlers.Add(new KeyValuePair<string, Func<HttpRequest, HttpResponse>>(pathPrefix, handler));
            }
        }

        internal void Serve(Stream stream, Action<string> log)
        {
            var reader = new WireReader(stream);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0)
                {
                    continue;
                }
                string[] start = line.Split(' ');
                if (start.Length < 3)
                {
                    // A request line with fewer than three space-separated parts ends the
                    // connection without any reply, where an HTTP/1.1 server answers 400 Bad
                    // Request.
                    return;
                }
                var request = new HttpRequest { Method = start[0] };
                int q = start[1].IndexOf('?');
                request.Path = q < 0 ? start[1] : start[1].Substring(0, q);
                request.Query = q < 0 ? "" : start[1].Substring(q + 1);
                string header;
                while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                {
                    int colon = header.IndexOf(':');
                    if (colon > 0)
                    {
                        request.Headers[header.Substring(0, colon).Trim()] = header.Substring(colon + 1).Trim();
                    }
                }
                if ("100-continue".Equals(request.Header("Expect"), StringComparison.OrdinalIgnoreCase))
                {
                    Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                }
                if ("chunked".Equals(request.Header("Transfer-Encoding"), StringComparison.OrdinalIgnoreCase))
                {
                    var body = new MemoryStream();
                    int size;
                    while ((size = Convert.ToInt32(reader.ReadLine().Split(';')[0].Trim(), 16)) > 0)
                    {
                        byte[] chunk = reader.ReadBytes(size);
                        body.Write(chunk, 0, size);
                        reader.ReadLine();
                    }
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    request.Body = body.ToArray();
                }
                else
                {
                    // A Content-Length that does not parse is read here as a zero-length body,
                    // where an HTTP server rejects the request with 400 Bad Request.
                    request.Body = reader.ReadBytes(int.TryParse(request.Header("Content-Length"), out int length) ? length : 0);
                }

                Func<HttpRequest, HttpResponse> handler;
                lock (m_handlers)
                {
                    handler = m_handlers.Where(h => request.Path.StartsWith(h.Key, StringComparison.Ordinal)).OrderByDescending(h => h.Key.Length).Select(h => h.Value).FirstOrDefault();
                }
                HttpResponse response;
                try
                {
                    response = handler?.Invoke(request) ?? HttpResponse.Text(404, "Not found");
                }
                catch (Exception e)
                {
                    response = HttpResponse.Text(500, e.ToString());
                }
                log?.Invoke($"HTTP {request.Method} {start[1]} -> {response.Status}");

                var head = new StringBuilder();
                head.Append("HTTP/1.1 ").Append(response.Status).Append(' ').Append(Reason(response.Status)).Append("\r\n");
                head.Append("Content-Type: ").Append(response.ContentType).Append("\r\n");
                head.Append("Content-Length: ").Append(response.Body.Length).Append("\r\n");
                foreach (var h in response.Headers)
                {
                    head.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
                }
                head.Append("\r\n");
                Write(stream, Encoding.UTF8.GetBytes(head.ToString()));
                Write(stream, response.Body);
                if ("close".Equals(request.Header("Connection"), StringComparison.OrdinalIgnoreCase) || start[2] == "HTTP/1.0")
                {
                    return;
                }
            }
        }

        private static void Write(Stream stream, byte[] data) => stream.Write(data, 0, data.Length);

        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 500: return "Internal Server Error";
                // Status codes not listed get the reason phrase "Status" instead of their standard
                // phrase, so 201 goes out as "201 Status" and not "201 Created". Clients that read
                // only the number see no difference.
                default: return "Status";
            }
        }
    }

    /// <summary>Buffered reading of CRLF (or LF) lines and counted bytes from a socket stream.</summary>
    internal sealed class WireReader
    {
        private readonly Stream m_stream;
        private readonly byte[] m_buffer = new byte[65536];
        private int m_pos;
        private int m_len;

        public WireReader(Stream stream)
        {
            m_stream = stream;
        }

        /// <summary>The next line without its line end, or null at the end of the stream.</summary>
        public string ReadLine()
        {
            var line = new MemoryStream();
            while (true)
            {
                if (m_pos == m_len && !Fill())
                {
                    return line.Length > 0 ? Encoding.UTF8.GetString(line.ToArray()) : null;
                }
                int end = Array.IndexOf(m_buffer, (byte)'\n', m_pos, m_len - m_pos);
                if (end < 0)
                {
                    line.Write(m_buffer, m_pos, m_len - m_pos);
                    m_pos = m_len;
                    continue;
                }
                line.Write(m_buffer, m_pos, end - m_pos);
                m_pos = end + 1;
                string s = Encoding.UTF8.GetString(line.ToArray());
                return s.EndsWith("\r") ? s.Substring(0, s.Length - 1) : s;
            }
        }

        public byte[] ReadBytes(int count)
        {
            var result = new byte[count];
            for (int got = 0; got < count;)
            {
                if (m_pos == m_len && !Fill())
                {
                    throw new IOException("Connection closed");
                }
                int n = Math.Min(count - got, m_len - m_pos);
                Buffer.BlockCopy(m_buffer, m_pos, result, got, n);
                m_pos += n;
                got += n;
            }
            return result;
        }

        private bool Fill()
        {
            m_pos = 0;
            m_len = m_stream.Read(m_buffer, 0, m_buffer.Length);
            if (m_len > 0)
            {
                return true;
            }
            m_len = 0;
            return false;
        }
    }
}
