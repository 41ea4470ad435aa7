/*
 * Immutable pair of a folder path and its owner, both set once in the constructor and exposed
 * through ISubscribedFolder.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex {
    public class ZaltaVexSubscribedFolder : ISubscribedFolder {
        public string Path {
            get;
        }

        public string Owner {
            get;
        }

        public ZaltaVexSubscribedFolder(string path, string owner) {
            Path = path;
            Owner = owner;
        }
    }
}
