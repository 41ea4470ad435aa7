using System.IO;

namespace Zaltavex.ExchangeMigratorConsole.Tools
{
    public static class Utils
    {
        /// <summary>
        /// Returns the stream of a resource embedded in the program
        /// </summary>
        public static Stream GetStream(string resourceName)
        {
            // Returns null when no resource has this name. The name is the default namespace plus
            // the resource folder and file name.
            return typeof(Utils).Assembly.GetManifestResourceStream(resourceName);
        }
    }
}
