/*
 * Holds a found folder as a plain object, set once in the constructor and then only read.
 */
namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess.ProxyObjects
{
    public class ProxyFolder
    {
        private object m_foundFolder;

        public object FoundFolder
        {
            get { return m_foundFolder; }
        }

        public ProxyFolder(object foundFolder)
        {
            m_foundFolder = foundFolder;
        }
    }
}
