// Stand-in for the ZaltaVex server and Kerio Connect as the migration reaches them (IMAP now, HTTP handlers later):
// own code written from the callers in this repository; not the vendor's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandInServer
{
    /// <summary>
    /// The stand-in server: ZaltaVex IMAP, Kerio IMAP and HTTP listeners on 127.0.0.1, serving the data folder
    /// (<c>&lt;data&gt;/zaltavex</c>, <c>&lt;data&gt;/kerio</c>). Port 0 picks a free port, readable after <see cref="Start"/>.
    /// </summary>
    public sealed class Server : IDisposable
    {
        private readonly List<TcpListener> m_listeners = new List<TcpListener>();
        private readonly HashSet<TcpClient> m_clients = new HashSet<TcpClient>();
        private readonly int[] m_requestedPorts;

        public Server(string dataDir, int zaltaVexImapPort = 0, int kerioImapPort = 0, int httpPort = 0)
        {
            DataDir = Path.GetFullPath(dataDir);
            m_requestedPorts = new[] { zaltaVexImapPort, kerioImapPort, httpPort };
            ZaltaVex = new MailStore(Path.Combine(DataDir, "zaltavex"), Flavour.ZaltaVex);
            Kerio = new MailStore(Path.Combine(DataDir, "kerio"), Flavour.Kerio);
            StandInServer.Http.ZaltaVexTarget.Register(this);
            StandInServer.Http.KerioAdminHandler.Register(this);
            StandInServer.Http.GraphHandler.Register(this);
        }

        public string DataDir { get; }

        public MailStore ZaltaVex { get; }

        public MailStore Kerio { get; }

        /// <summary>The HTTP listener; register handlers with <see cref="HttpServer.Map"/>.</summary>
        public HttpServer Http { get; } = new HttpServer();

        public int ZaltaVexImapPort { get; private set; }

        public int KerioImapPort { get; private set; }

        public int HttpPort { get; private set; }

        /// <summary>Where commands and results are traced; null for none.</summary>
        public TextWriter Log { get; set; }

        public void Start()
        {
            Directory.CreateDirectory(ZaltaVex.Root);
            Directory.CreateDirectory(Kerio.Root);
            ZaltaVexImapPort = Listen(m_requestedPorts[0], stream => new ImapSession(ZaltaVex, stream, Trace).Run());
            KerioImapPort = Listen(m_requestedPorts[1], stream => new ImapSession(Kerio, stream, Trace).Run());
            HttpPort = Listen(m_requestedPorts[2], stream => Http.Serve(stream, Trace));
        }

        public void Stop()
        {
            lock (m_clients)
            {
                foreach (TcpListener listener in m_listeners)
                {
                    listener.Stop();
                }
                m_listeners.Clear();
                foreach (TcpClient client in m_clients)
                {
                    client.Close();
                }
                m_clients.Clear();
            }
        }

        public void Dispose() => Stop();

        internal void Trace(string line)
        {
            TextWriter log = Log;
            if (log != null)
            {
                lock (log)
                {
                    log.WriteLine(line);
                    log.Flush();
                }
            }
        }

        /// <summary>Listens on 127.0.0.1 (port 0: a free one), serving each connection on its own thread; returns the port.</summary>
        internal int Listen(int port, Action<Stream> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            lock (m_clients)
            {
                m_listeners.Add(listener);
            }
            new Thread(() => Accept(listener, serve)) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void Accept(TcpListener listener, Action<Stream> serve)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (m_clients)
                {
                    m_clients.Add(client);
                }
                new Thread(() =>
                {
                    try
                    {
                        serve(client.GetStream());
                    }
                    catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                    {
                    }
                    catch (Exception e)
                    {
                        Trace("Session failed: " + e);
                    }
                    finally
                    {
                        client.Close();
                        lock (m_clients)
                        {
                            m_clients.Remove(client);
                        }
                    }
                }) { IsBackground = true }.Start();
            }
        }
    }
}
