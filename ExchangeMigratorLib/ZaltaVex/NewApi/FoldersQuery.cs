/*
 * Query holding only a uid attribute; it reports folders as its default namespace through IQuery.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi {
    public class FoldersQuery : IQuery {
        [XmlAttribute(AttributeName = "uid")]
        public string Uid {
            get; set;
        }
        public string GetDefaultNs() {
            return "folders";
        }
    }
}
