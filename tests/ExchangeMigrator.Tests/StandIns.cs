using System;
using System.IO;
using StandInServer;

namespace ExchangeMigrator.Tests
{
    /// <summary>
    /// Stand-in servers made from the samples in stubs/, for the tests that run a job against them.
    /// </summary>
    internal static class StandIns
    {
        /// <summary>
        /// A file or folder of the repository.
        /// </summary>
        internal static string RepositoryPath(params string[] parts)
        {
            // Tests must run from below the folder holding ExchangeMigrator.sln.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "ExchangeMigrator.sln")))
            {
                // TrimEnd is needed because GetDirectoryName of a path ending in a separator
                // returns that same folder, and the loop would not move up.
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(root, Path.Combine(parts));
        }

        /// <summary>
        /// Writes folder/settings.xml: the example settings with the ZaltaVex source's and, when given, the target's ports.
        /// </summary>
        internal static string WriteZaltaVexSettings(string folder, Server source, Server target)
        {
            // The example settings sit beside the test binaries. Matching ">port<" replaces whole
            // element values only.
            string settings = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.example.xml"))
                .Replace(">10143<", ">" + source.ZaltaVexImapPort + "<").Replace(">10080<", ">" + source.HttpPort + "<");
            // With no target given, the target ports stay as in the example.
            if (target != null)
            {
                settings = settings.Replace(">10243<", ">" + target.ZaltaVexImapPort + "<").Replace(">10280<", ">" + target.HttpPort + "<");
            }
            string file = Path.Combine(folder, "settings.xml");
            File.WriteAllText(file, settings);
            return file;
        }

        /// <summary>
        /// Copies the sample data folder stubs/StandInServer/Sample/&lt;sample&gt; into the folder (@DIR@ in its .txt files becomes the copy's path)
        /// and serves it on free ports.
        /// </summary>
        internal static Server Start(string sample, string folder)
        {
            string source = RepositoryPath("stubs", "StandInServer", "Sample", sample);
            string data = Path.Combine(folder, sample);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the sample folder.
                string copy = data + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
                if (file.EndsWith(".txt"))
                {
                    // Overwrites the plain copy just made.
                    File.WriteAllText(copy, File.ReadAllText(file).Replace("@DIR@", data));
                }
            }
            Server server = new Server(data);
            server.Start();
            return server;
        }
    }
}
