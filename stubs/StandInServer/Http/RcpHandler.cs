// Stand-in for the ZaltaVex server's remote file access (RCP) that the RCP client wrapper uses: own code written from
// the callers in this repository; not the vendor's code.
using System;
using System.IO;

namespace StandInServer.Http
{
    /// <summary>
    /// /rcp/?op=connect|read|write|checkfolder|createfolder&amp;path=... under HTTP Basic auth of an administrator.
    /// Paths are the server's own (as <c>C_ConfigPath</c>, <c>C_System_Storage_Dir_MailPath</c> report them) and must
    /// lie inside <c>&lt;data&gt;/zaltavex-server</c>; relative ones are taken from there. write takes the raw bytes.
    /// </summary>
    public sealed class RcpHandler
    {
        private readonly ZaltaVexTarget m_target;

        public RcpHandler(ZaltaVexTarget target)
        {
            m_target = target;
        }

        public HttpResponse Handle(HttpRequest request)
        {
            HttpResponse denied = m_target.CheckBasic(request);
            if (denied != null)
            {
                return denied;
            }
            string op = ZaltaVexTarget.Query(request.Query, "op") ?? "";
            if (op == "connect")
            {
                return string.IsNullOrEmpty(ZaltaVexTarget.Query(request.Query, "version")) ? HttpResponse.Text(400, "version missing") : HttpResponse.Text(200, "1");
            }
            string path = Map(ZaltaVexTarget.Query(request.Query, "path"));
            if (path == null)
            {
                return HttpResponse.Text(403, "path outside the server");
            }
            lock (m_target.Mail)
            {
                m_target.ServerProps();
                switch (op)
                {
                    case "read":
                        return File.Exists(path) ? new HttpResponse { ContentType = "application/octet-stream", Body = File.ReadAllBytes(path) } : HttpResponse.Text(404, "no file");
                    case "write":
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllBytes(path, request.Body);
                        return HttpResponse.Text(200, "1");
                    case "checkfolder":
                        return Directory.Exists(path) ? HttpResponse.Text(200, "1") : HttpResponse.Text(404, "no folder");
                    case "createfolder":
                        Directory.CreateDirectory(path);
                        return HttpResponse.Text(200, "1");
                    default:
                        return HttpResponse.Text(400, "unknown op");
                }
            }
        }

        private string Map(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            string root = Path.GetFullPath(m_target.Root).TrimEnd(Path.DirectorySeparatorChar);
            path = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(root, path)).TrimEnd(Path.DirectorySeparatorChar);
            return full == root || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
        }
    }
}
