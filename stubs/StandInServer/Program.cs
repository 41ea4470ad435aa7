// Stand-in for the ZaltaVex server and Kerio Connect: own code written from the callers in this repository; not the
// vendor's code. Start: mono StandInServer.exe --data DIR [--zaltavex-imap PORT] [--kerio-imap PORT] [--http PORT] [--https PORT --cert PFX] [--verbose]
using System;
using System.Threading;

namespace StandInServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string data = null;
            string cert = null;
            int zaltaVex = 0, kerio = 0, http = 0, https = 0;
            bool verbose = false;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--data": data = args[++i]; break;
                        case "--zaltavex-imap": zaltaVex = int.Parse(args[++i]); break;
                        case "--kerio-imap": kerio = int.Parse(args[++i]); break;
                        case "--http": http = int.Parse(args[++i]); break;
                        case "--https": https = int.Parse(args[++i]); break;
                        case "--cert": cert = args[++i]; break;
                        case "--verbose": verbose = true; break;
                        default: throw new ArgumentException(args[i]);
                    }
                }
                if (data == null)
                {
                    throw new ArgumentException("--data missing");
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                Console.Error.WriteLine("Usage: StandInServer.exe --data DIR [--zaltavex-imap PORT] [--kerio-imap PORT] [--http PORT] [--https PORT --cert PFX] [--verbose]  (port 0 or none: a free port)");
                return 2;
            }

            using (var server = new Server(data, zaltaVex, kerio, http))
            {
                if (verbose)
                {
                    server.Log = Console.Out;
                }
                server.Start();
                Console.WriteLine("data " + server.DataDir);
                Console.WriteLine("zaltavex-imap 127.0.0.1:" + server.ZaltaVexImapPort);
                Console.WriteLine("kerio-imap 127.0.0.1:" + server.KerioImapPort);
                Console.WriteLine("http 127.0.0.1:" + server.HttpPort);
                if (cert != null)
                {
                    Console.WriteLine("https 127.0.0.1:" + Http.GraphHandler.ListenHttps(server, https, cert));
                }
                Console.Out.Flush();
                Thread.Sleep(Timeout.Infinite); // until killed or Ctrl+C
            }
            return 0;
        }
    }
}
