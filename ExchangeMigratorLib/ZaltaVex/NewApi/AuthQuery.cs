/*
 * Query whose whole XML content is the Value text; it reports auth as its default namespace
 * through IQuery.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi {
    public class AuthQuery : IQuery {
        [XmlText]
        public string Value {
            get; set;
        }

        public string GetDefaultNs() {
            return "auth";
        }
    }
}
